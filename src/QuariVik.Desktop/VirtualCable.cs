using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using Windows.Win32;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuariVik.Desktop;

/// <summary>
/// The VB-Audio virtual cable that carries the mic mix: its playback end is where the mix plays,
/// its recording end is the microphone a call app picks. QuariVik renames both ends.
/// </summary>
internal static class VirtualCable
{
    internal const string PlaybackName = "QuariVik VC Input";
    internal const string RecordingName = "QuariVik Mic Mix";
    private const string StockPlaybackName = "CABLE Input";
    private const string StockRecordingName = "CABLE Output";
    private const string AdapterName = "VB-Audio Virtual Cable";
    private const string InstallerName = "VBCABLE_Setup_x64.exe";
    private const int RestartRequired = 3010;
    private const int RemoteSession = 2;

    internal static bool IsPlayback(AudioDevice device) =>
        OnCable(device) && (Named(device.Name, StockPlaybackName) || Named(device.Name, PlaybackName));

    internal static bool IsRecording(AudioDevice device) =>
        OnCable(device) && (Named(device.Name, StockRecordingName) || Named(device.Name, RecordingName));

    internal static AudioDevice? FindPlayback(IEnumerable<AudioDevice> devices) => devices.FirstOrDefault(IsPlayback);

    internal static AudioDevice? FindRecording(IEnumerable<AudioDevice> devices) => devices.FirstOrDefault(IsRecording);

    internal static bool HasRecordingName(AudioDevice device) => IsRecording(device) && Named(device.Name, RecordingName);

    /// <summary>
    /// Both ends are present and carry QuariVik's names.
    /// </summary>
    internal static bool NamesConfigured => FindEnds() is ({ } playback, { } recording)
        && Named(playback.Name, PlaybackName) && HasRecordingName(recording);

    /// <summary>
    /// The name with its adapter in brackets, as Windows lists endpoints.
    /// </summary>
    internal static string DisplayName(AudioDevice device) =>
        string.IsNullOrEmpty(device.AdapterName) ? device.Name : $"{device.Name} ({device.AdapterName})";

    /// <summary>
    /// Runs in the elevated copy: installs the bundled VB-CABLE when its ends are missing, then
    /// renames both ends. Returns 0 when done, 3010 when Windows must restart first, 2 when the
    /// ends are hidden by a remote session, 1 when the installer failed.
    /// </summary>
    internal static async Task<int> SetupAsync()
    {
        var (playback, recording) = FindEnds();
        var installed = false;
        if (playback is null || recording is null)
        {
            // Remote Desktop and Hyper-V enhanced sessions hide the local endpoints of an
            // installed cable, so installing again would not bring them back.
            if (PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_REMOTESESSION) != 0 && DriverPresent()) return RemoteSession;
            var installer = Path.Combine(AppContext.BaseDirectory, "vb-cable", InstallerName);
            if (!File.Exists(installer))
                throw new InvalidOperationException("This copy is missing the VB-CABLE installer. Extract the full Windows x64 ZIP and open QuariVik from that folder.");
            using (var setup = Process.Start(new ProcessStartInfo(installer, "-i -h") { UseShellExecute = false })
                ?? throw new InvalidOperationException("Could not start the VB-CABLE installer."))
            {
                await setup.WaitForExitAsync();
                if (setup.ExitCode is not (0 or RestartRequired)) return 1;
            }
            installed = true;
            // Windows may take a moment to list the new endpoints.
            for (var attempt = 0; attempt < 10 && (playback is null || recording is null); attempt++)
            {
                await Task.Delay(1000);
                (playback, recording) = FindEnds();
            }
            if (playback is null || recording is null) return RestartRequired;
        }
        AudioEndpointNames.Rename(playback, PlaybackName);
        AudioEndpointNames.Rename(recording, RecordingName);
        // A freshly installed driver works under its new names only after a restart.
        return installed ? RestartRequired : 0;
    }

    private static (AudioDevice? Playback, AudioDevice? Recording) FindEnds() =>
        (FindPlayback(AudioEngine.Devices(DataFlow.Render)), FindRecording(AudioEngine.Devices(DataFlow.Capture)));

    private static bool DriverPresent()
    {
        using var enumerator = new MMDeviceEnumerator();
        foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.All))
        {
            using (endpoint)
            {
                try
                {
                    if (Named(endpoint.Properties[PropertyKeys.PKEY_DeviceInterface_FriendlyName]?.Value as string, AdapterName)) return true;
                }
                catch (COMException)
                {
                    // An endpoint whose driver is gone may refuse to open its properties.
                }
            }
        }
        return false;
    }

    private static bool OnCable(AudioDevice device) => Named(device.AdapterName, AdapterName);

    private static bool Named(string? name, string expected) => string.Equals(name, expected, StringComparison.OrdinalIgnoreCase);
}
