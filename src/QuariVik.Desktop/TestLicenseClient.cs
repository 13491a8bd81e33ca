using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace QuariVik.Desktop;

/// <summary>
/// Asks QuariVik's licence server, over HTTPS with JSON, to activate a beta or test key for this
/// device and to confirm that an activation is still good. A refusal (403) throws
/// TestLicenseRejectedException; a failed request or another status throws HttpRequestException,
/// a time-out TaskCanceledException and an unreadable reply JsonException.
/// </summary>
internal sealed class TestLicenseClient(Uri server, bool beta)
{
    internal const string ServerAddress = "https://licensing.quarivik.example/v1/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    internal TestLicenseClient(bool beta) : this(new Uri(ServerAddress), beta) { }

    /// <summary>
    /// How long the server wants the app to wait before the next check, from the last reply.
    /// </summary>
    internal long? RemainingMilliseconds { get; private set; }

    internal async Task<TestLicenseState> ActivateAsync(TestLicenseState state, string key)
    {
        var reply = await SendAsync("activate", new LicenseRequest(key, state.DeviceSecret, null));
        return state with
        {
            Key = key,
            InstanceId = reply.InstanceId ?? throw new JsonException("The licence server's reply has no activation.")
        };
    }

    internal async Task ValidateAsync(TestLicenseState state) =>
        await SendAsync("validate", new LicenseRequest(state.Key, state.DeviceSecret, state.InstanceId));

    private async Task<LicenseReply> SendAsync(string action, LicenseRequest request)
    {
        using var response = await Http.PostAsJsonAsync(new Uri(server, $"{(beta ? "beta" : "test")}/{action}"), request);
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new TestLicenseRejectedException();
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<LicenseReply>()
            ?? throw new JsonException("The licence server sent an empty reply.");
        RemainingMilliseconds = reply.RemainingMilliseconds;
        return reply;
    }

    private sealed record LicenseRequest(string? Key, string Device, string? InstanceId);

    private sealed record LicenseReply(string? InstanceId, long? RemainingMilliseconds);
}
