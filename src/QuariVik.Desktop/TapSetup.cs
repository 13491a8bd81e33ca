/*
 * Detects, installs and updates a 64-bit ASIO driver DLL registered as a machine-wide COM
 * in-process server, and stores the user's pick among the other ASIO drivers found in the
 * registry. Check compares the machine keys, any per-user copies and the installed DLL against the
 * copy bundled beside the app, yielding a Status. Install requires an elevated 64-bit process and,
 * under a global mutex, re-runs Check before copying the file and writing the CLSID and ASIO keys,
 * rolling back on failure. Every registry access here opens the 64-bit view explicitly.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Reflection;
using Microsoft.Win32;

namespace QuariVik.Desktop;

[SupportedOSPlatform("windows")]
internal static class TapSetup
{
    /// <summary>
    /// Conflict covers any registration that differs from what InstallUnderLock writes, including
    /// per-user copies of its keys.
    /// </summary>
    internal enum State { Missing, Installed, UpdateAvailable, Conflict }
    internal record Status(bool Payload, State Tap);
    internal record Driver(string Name, Guid ClassId) { public override string ToString() => Name; }
    internal const string InstallArgument = "--install-quarivik-asio-tap";
    internal const string DriverName = "QuariVik ASIO Tap";
    private const string ClassId = "{4F154036-38AC-46A3-9513-63E2FE734317}";
    private const string FocusriteId = "{AC4D0455-50D7-4498-B3CD-9A41D130B759}";
    private const string DriverFile = "QuariVikAsioTap.dll";
    private const string AsioKey = @"SOFTWARE\ASIO\" + DriverName;
    private const string ClassKey = @"SOFTWARE\Classes\CLSID\" + ClassId;
    private const string ServerKey = ClassKey + @"\InprocServer32";
    private const string DriverPreferences = @"SOFTWARE\QuariVik\ASIO Tap";
    private static string InstallDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ProgramFiles), "QuariVik ASIO Tap Prototype");
    private static string InstalledFile => Path.Combine(InstallDirectory, DriverFile);
    /// <summary>
    /// The bundled copy is looked for in an asio-tap folder under the app's base directory; Check
    /// reports its presence as Payload.
    /// </summary>
    private static string PackageFile => Path.Combine(AppContext.BaseDirectory, "asio-tap", DriverFile);

    // Lists other registered ASIO drivers whose server DLL exists on disk.
    internal static Driver[] FindDrivers()
    {
        // Opening the 64-bit view explicitly means the lookup reads the same keys the installer
        // writes, even from a 32-bit process.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var asio = hklm.OpenSubKey(@"SOFTWARE\ASIO");
        if (asio is null) return [];
        var drivers = new List<Driver>();
        foreach (var name in asio.GetSubKeyNames())
        {
            // Entries without a parseable CLSID, with the empty GUID, or pointing at this tap's
            // own class are skipped.
            if (!Guid.TryParse(Value(asio, name, "CLSID"), out var id)
                || id == Guid.Parse(ClassId) || id == Guid.Empty) continue;
            // The B format gives the braced form used in CLSID key names; the InprocServer32
            // default value holds the DLL path, possibly quoted, so quotes are trimmed before the
            // existence check.
            string root = @"SOFTWARE\Classes\CLSID\" + id.ToString("B") + @"\InprocServer32";
            var path = Value(hklm, root, "");
            if (path is null || !File.Exists(path.Trim('"'))) continue;
            drivers.Add(new(name, id));
        }
        return drivers.OrderBy(driver => driver.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Matches the saved name case-insensitively; if a name is saved but that driver is gone, the
    /// result is null rather than the default fallback.
    /// </summary>
    internal static Driver? SelectedDriver(IReadOnlyList<Driver> drivers)
    {
        using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        var saved = Value(hkcu, DriverPreferences, "Driver");
        // When no user choice exists, prefer the Focusrite driver.
        return saved is null
            ? drivers.FirstOrDefault(driver => driver.ClassId == Guid.Parse(FocusriteId))
            : drivers.FirstOrDefault(driver => Matches(driver.Name, saved));
    }

    internal static void SelectDriver(Driver driver)
    {
        if (HostRunning())
            throw new InvalidOperationException("Close your amp sim or DAW before changing its interface driver.");
        // The list is re-read, and record equality needs both Name and ClassId to match, so a
        // driver renamed or re-registered since it was shown is refused.
        if (!FindDrivers().Contains(driver))
            throw new InvalidOperationException("This ASIO driver is no longer registered. Select Check Again.");
        using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var key = hkcu.CreateSubKey(DriverPreferences);
        key.SetValue("Driver", driver.Name, RegistryValueKind.String);
    }

    internal static Status Check()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        bool packaged = File.Exists(PackageFile);
        using var asio = hklm.OpenSubKey(AsioKey);
        using var clsid = hklm.OpenSubKey(ClassKey);
        using var userClsid = hkcu.OpenSubKey(ClassKey);
        using var userAsio = hkcu.OpenSubKey(AsioKey);
        // Any per-user copy of either key counts as a conflict, since per-user classes shadow
        // machine ones in the merged classes view.
        if (userClsid is not null || userAsio is not null) return new(packaged, State.Conflict);
        // Missing needs all three traces absent; a leftover directory alone falls through to the
        // checks below and ends as Conflict because the null CLSID never matches.
        if (asio is null && clsid is null && !Directory.Exists(InstallDirectory)) return new(packaged, State.Missing);
        // Each value must equal what InstallUnderLock writes, compared case-insensitively, and the
        // DLL must exist on disk.
        if (!Matches(asio?.GetValue("CLSID") as string, ClassId)
            || !Matches(Value(hklm, ServerKey, ""), InstalledFile)
            || !Matches(Value(hklm, ServerKey, "ThreadingModel"), "Apartment")
            || !File.Exists(InstalledFile)) return new(packaged, State.Conflict);
        // Example: installed 4096 bytes, bundled 4100 bytes, so SameBytes is false and the result
        // is UpdateAvailable; without a bundled copy a valid install is reported as Installed.
        return new(packaged, packaged && !SameBytes(InstalledFile, PackageFile)
            ? State.UpdateAvailable : State.Installed);
    }

    internal static bool HostRunning()
    {
        if (AsioTapCapture.FindHosts().Length > 0) return true;
        foreach (var name in new[] { "AmpliTube 5", "Guitar Rig 7" })
        {
            var hosts = Process.GetProcessesByName(name);
            // Each returned Process holds a handle, so all are disposed before only the count is
            // used.
            foreach (var host in hosts) host.Dispose();
            if (hosts.Length is not 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Relaunches the current executable elevated with the given argument and waits; returns its
    /// exit code, or null when the user declines.
    /// </summary>
    internal static async Task<int?> RequestInstallAsync(string argument)
    {
        // UseShellExecute with runas displays the UAC prompt.
        var startInfo = new ProcessStartInfo(Environment.ProcessPath
            ?? throw new InvalidOperationException("QuariVik's executable was not found."))
        {
            UseShellExecute = true,
            Verb = "runas"
        };
        startInfo.ArgumentList.Add(argument);
        try
        {
            using var installer = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Could not start the setup process.");
            await installer.WaitForExitAsync();
            return installer.ExitCode;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode is 1223)
        {
            // Windows reports a declined UAC request as this cancellation.
            return null;
        }
    }

    internal static void Install()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // The registration targets the 64-bit registry and Program Files, so both a 64-bit process
        // and administrator membership are required.
        if (!Environment.Is64BitProcess || !new WindowsPrincipal(identity)
            .IsInRole(WindowsBuiltInRole.Administrator))
            throw new InvalidOperationException("Administrator approval is required to register the 64-bit ASIO tap.");
        using var machine = new Mutex(false, @"Global\QuariVik.AsioTap.Setup");
        // WaitOne(0) does not block, so a second concurrent installer fails at once instead of
        // queueing; the Global prefix shares the mutex across sessions.
        if (!machine.WaitOne(0))
            throw new InvalidOperationException("Another QuariVik ASIO tap installation is in progress.");
        try { InstallUnderLock(); }
        finally { machine.ReleaseMutex(); }
    }

    private static void InstallUnderLock()
    {
        // Do not change the registration while an ASIO host is running.
        if (HostRunning())
            throw new InvalidOperationException("Save your work and close your ASIO host before installing or updating the tap.");
        // Status is re-read under the lock so the decision reflects whatever another run may have
        // left.
        var status = Check();
        if (!status.Payload || status.Tap == State.Conflict)
            throw new InvalidOperationException("Setup needs the bundled tap and an available registration.");
        // Installed needs no work, and an update replaces only the file because the registration
        // already matches.
        if (status.Tap == State.Installed) return;
        if (status.Tap == State.UpdateAvailable) { UpdateFile(); return; }
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Each flag is set right after its step starts to take effect, so the catch block can undo
        // the steps in reverse order.
        bool createdDirectory = false, createdFile = false, createdClsid = false, createdAsio = false;
        try
        {
            Directory.CreateDirectory(InstallDirectory); createdDirectory = true;
            // CreateNew throws if a file is already there, so an existing DLL is never overwritten
            // on this path.
            using (var destination = new FileStream(InstalledFile, FileMode.CreateNew, FileAccess.Write))
            {
                createdFile = true;
                using var source = File.OpenRead(PackageFile);
                source.CopyTo(destination);
            }
            using (var clsid = hklm.CreateSubKey(ClassKey))
            {
                createdClsid = true;
                clsid.SetValue("", DriverName);
                using var inproc = clsid.CreateSubKey("InprocServer32");
                inproc.SetValue("", InstalledFile);
                inproc.SetValue("ThreadingModel", "Apartment");
            }
            using (var asio = hklm.CreateSubKey(AsioKey))
            {
                createdAsio = true;
                asio.SetValue("CLSID", ClassId);
                asio.SetValue("Description", DriverName);
            }
        }
        catch
        {
            if (createdAsio) hklm.DeleteSubKey(AsioKey, false);
            // ServerKey goes before ClassKey because DeleteSubKey refuses a key that still has
            // subkeys.
            if (createdClsid) { hklm.DeleteSubKey(ServerKey, false); hklm.DeleteSubKey(ClassKey, false); }
            if (createdFile) File.Delete(InstalledFile);
            if (createdDirectory) Directory.Delete(InstallDirectory);
            throw;
        }
    }

    private static void UpdateFile()
    {
        // Stage the new file beside the installed one, then swap it in place.
        string staged = Path.Combine(InstallDirectory, $"{Guid.NewGuid():N}.staged");
        // File.Replace swaps the staged file into place; the finally removes the staged copy if
        // Copy or Replace failed, and File.Delete does nothing once Replace has consumed it.
        try { File.Copy(PackageFile, staged); File.Replace(staged, InstalledFile, null); }
        finally { File.Delete(staged); }
    }

    /// <summary>
    /// Ordinal and case-insensitive; a null value never equals a non-null expected string.
    /// </summary>
    private static bool Matches(string? value, string expected)
        => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when the key is missing or the value is absent or not a string; the empty name
    /// reads the key's default value.
    /// </summary>
    private static string? Value(RegistryKey root, string path, string name)
    {
        using var key = root.OpenSubKey(path);
        return key?.GetValue(name) as string;
    }

    private static bool SameBytes(string first, string second)
    {
        using var left = File.OpenRead(first);
        using var right = File.OpenRead(second);
        // Lengths are compared first so differing sizes skip hashing; equal sizes compare SHA-256
        // digests of both streams.
        return left.Length == right.Length && SHA256.HashData(left).AsSpan().SequenceEqual(SHA256.HashData(right).AsSpan());
    }
}
