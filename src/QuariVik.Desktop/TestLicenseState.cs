/*
 * Keeps a per-user test or beta license state in a file under local application data, encrypted
 * with Windows DPAPI for the current user. Load creates and saves a fresh state with a random
 * device secret when no file exists, otherwise decrypts and validates it; Save writes through a
 * temporary file and wipes the plaintext afterwards.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuariVik.Desktop;

internal sealed record TestLicenseState(
    string DeviceSecret,
    string? Key = null,
    string? InstanceId = null)
{
    /// <summary>
    /// Derived from the two optional fields and excluded from the JSON, so it is recomputed after
    /// loading.
    /// </summary>
    [JsonIgnore]
    internal bool HasActivation => Key is not null && InstanceId is not null;
}

internal sealed class TestLicenseStore(bool beta)
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuariVik",
        FileName(beta));

    /// <summary>
    /// A state with a new device secret: 32 random bytes as lowercase hex.
    /// </summary>
    internal static TestLicenseState NewState() => new(
        Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator
            .GetBytes(32)));

    private static string FileName(bool beta) => beta ? "beta-license.dat" : "test-license.dat";

    internal TestLicenseState Load()
    {
        if (!File.Exists(_path))
        {
            var created = NewState();
            Save(created);
            return created;
        }

        // Unprotect throws for data protected under another user or corrupted bytes; that
        // exception is not caught here.
        byte[] unprotected = System.Security.Cryptography.ProtectedData.Unprotect(
            File.ReadAllBytes(_path), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try
        {
            var state = JsonSerializer.Deserialize<TestLicenseState>(unprotected);
            // 32 random bytes encode to 64 hex characters, so any other length, or a null state or
            // secret, is rejected.
            if (state?.DeviceSecret is not { Length: 64 })
                throw new InvalidDataException("The saved test license could not be read.");
            return state;
        }
        finally
        {
            // The decrypted JSON is wiped whether or not parsing succeeded.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(unprotected);
        }
    }

    internal void Save(TestLicenseState state)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(state);
        try
        {
            byte[] protectedPayload = System.Security.Cryptography.ProtectedData.Protect(
                payload, null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a unique temporary name and then moving it over the target leaves the old
            // file intact if the write fails; the finally removes the temporary only when the move
            // did not happen.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, protectedPayload);
                File.Move(temporary, _path, overwrite: true);
            }
            finally
            {
                File.Delete(temporary);
            }
        }
        finally
        {
            // The serialized plaintext, which includes the device secret, is cleared even when
            // protection or writing throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }
}

internal sealed class TestLicenseRejectedException : Exception;
