/*
 * Installs the bundled broadcast driver, picks a broadcast playback endpoint, and keeps overlay
 * windows out of screen capture. Install checks the platform, administrator rights and package
 * files, then holds a global named mutex while RegisterAndInstall finds or creates a device with
 * the broadcast hardware ID and installs the INF for it. If a later step fails, the device is
 * removed again only when this call created it. BroadcastOutput ranks endpoints by name and form
 * factor, and BroadcastOverlay applies capture exclusion and screen placement to WPF windows
 * through their handles.
 */
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using NAudio.CoreAudioApi;

namespace QuariVik.Desktop;

// Installs the bundled broadcast audio driver and registers its playback device.
internal static class BroadcastDriverSetup {
    internal const string InstallArgument = "--install-quarivik-broadcast-output";
    private static readonly Guid MediaClass = new("4d36e96c-e325-11ce-bfc1-08002be10318");
    private const string HardwareId = @"Root\QuariVikBroadcast";
    private const string BaseName = "QuariVikBroadcast";
    private const uint RegisterDevice = 0x19;
    private const uint RemoveDevice = 0x05;
    private const uint GenerateId = 1, HardwareIdProperty = 1;
    private const int NoMoreItems = 259, InsufficientBuffer = 122, InvalidData = 13;
    /// <summary>
    /// The driver files are looked up in a broadcast-driver folder beside the executable, and
    /// PackageAvailable needs all three of the .inf, .sys and .cat files there.
    /// </summary>
    private static string DriverDirectory => Path.Combine(AppContext.BaseDirectory, "broadcast-driver");
    internal static bool PackageAvailable =>
        File.Exists(Path.Combine(DriverDirectory, BaseName + ".inf")) &&
        File.Exists(Path.Combine(DriverDirectory, BaseName + ".sys")) &&
        File.Exists(Path.Combine(DriverDirectory, BaseName + ".cat"));
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern DeviceSet SetupDiGetClassDevsW(in Guid cls, string? enumerator, nint parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern DeviceSet SetupDiCreateDeviceInfoList(in Guid cls, nint parent);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(DeviceSet set, uint index, ref DeviceInfo device);
    [DllImport("setupapi.dll", EntryPoint = "SetupDiCreateDeviceInfoW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiCreateDeviceInfoW(DeviceSet set, string name, in Guid cls, string? description, nint parent, uint flags, ref DeviceInfo device);
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(DeviceSet set, ref DeviceInfo device, uint property, out uint type, [Out] byte[]? bytes, uint size, out uint required);
    [DllImport("setupapi.dll", EntryPoint = "SetupDiSetDeviceRegistryPropertyW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiSetDeviceRegistryPropertyW(DeviceSet set, ref DeviceInfo device, uint property, byte[] bytes, uint size);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint operation, DeviceSet set, ref DeviceInfo device);
    [DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(nint set);
    [DllImport("newdev.dll", EntryPoint = "UpdateDriverForPlugAndPlayDevicesW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UpdateDriverForPlugAndPlayDevicesW(nint parent, string hardwareId, string inf, uint flags, [MarshalAs(UnmanagedType.Bool)] out bool reboot);
    /// <summary>
    /// Returns whether Windows asked for a restart after the driver update. Every precondition
    /// failure throws InvalidOperationException before any device work starts.
    /// </summary>
    internal static bool Install() {
        if (!Environment.Is64BitProcess || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621)) {
            throw new InvalidOperationException("QuariVik Broadcast requires 64-bit Windows 11 version 22H2 or newer.");
        }
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) {
            throw new InvalidOperationException("Administrator approval is required to install the broadcast output.");
        }
        if (!PackageAvailable) {
            throw new InvalidOperationException("This package does not contain the broadcast output driver.");
        }
        // WaitOne(0) does not wait, so a second concurrent installer fails at once instead of
        // queuing. Because of the Global prefix, this holds across sessions. The mutex is released
        // in finally so a failed install does not leave it held.
        using var lockMutex = new Mutex(false, @"Global\QuariVik.BroadcastOutput.Setup");
        if (!lockMutex.WaitOne(0)) {
            throw new InvalidOperationException("Another QuariVik broadcast output installation is in progress.");
        }
        try {
            return RegisterAndInstall();
        } finally {
            lockMutex.ReleaseMutex();
        }
    }
    private static bool RegisterAndInstall() {
        var device = NewDeviceInfo();
        // FindDevice walks the media class with one reused DeviceInfo. When it finds the hardware
        // ID, device is left describing that device.
        using var devices = SetupDiGetClassDevsW(in MediaClass, null, 0, 0);
        Require(!devices.IsInvalid, "Could not inspect Windows audio devices");
        var alreadyRegistered = FindDevice(devices, ref device);
        // The empty list is created up front so that the catch block can remove a device
        // registered into it.
        using var created = SetupDiCreateDeviceInfoList(in MediaClass, 0);
        var registered = false;
        try {
            if (!alreadyRegistered) {
                Require(!created.IsInvalid, "Could not create the audio device list");
                // FindDevice has overwritten device, so a fresh struct with Size set is needed
                // before the new device is created.
                device = NewDeviceInfo();
                Require(SetupDiCreateDeviceInfoW(created, "MEDIA", in MediaClass, "QuariVik Broadcast", 0, GenerateId, ref device),
                    "Could not create the QuariVik playback device");
                // The hardware ID property is a multi-string: UTF-16 text ending in two nulls, one
                // ending the string and one ending the list.
                var ids = Encoding.Unicode.GetBytes(HardwareId + "\0\0");
                Require(SetupDiSetDeviceRegistryPropertyW(created, ref device, HardwareIdProperty, ids, (uint)ids.Length),
                    "Could not set the playback device hardware ID");
                Require(SetupDiCallClassInstaller(RegisterDevice, created, ref device), "Could not register the playback device");
                registered = true;
            }

            var inf = Path.Combine(DriverDirectory, BaseName + ".inf");
            // This runs for both new and existing devices, so a repeat install also reapplies the
            // driver package. For an already registered device, a NoMoreItems error is tolerated
            // and the method returns normally. Any other error, or any failure for a new device,
            // throws.
            if (!UpdateDriverForPlugAndPlayDevicesW(0, HardwareId, inf, 0, out var reboot)) {
                var error = Marshal.GetLastPInvokeError();
                if (!alreadyRegistered || error != NoMoreItems) {
                    throw new Win32Exception(error, $"Windows rejected the broadcast driver package (0x{error:X8}).");
                }
            }
            return reboot;
        } catch {
            // Only a device registered in this call is removed. An existing device found by
            // FindDevice is left alone.
            if (registered) {
                SetupDiCallClassInstaller(RemoveDevice, created, ref device);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns true at the first device whose hardware IDs contain HardwareId, ignoring case, and
    /// false when enumeration reports NoMoreItems. Each property is first read with no buffer,
    /// which is expected to fail with InsufficientBuffer and report the size, then read again into
    /// a buffer of that size. InvalidData is skipped as a device without the property.
    /// </summary>
    private static bool FindDevice(DeviceSet devices, ref DeviceInfo device) {
        for (uint index = 0;; index++) {
            if (!SetupDiEnumDeviceInfo(devices, index, ref device)) {
                var error = Marshal.GetLastPInvokeError();
                if (error == NoMoreItems) {
                    return false;
                }
                throw new Win32Exception(error, "Could not enumerate Windows audio devices.");
            }
            if (!SetupDiGetDeviceRegistryPropertyW(devices, ref device, HardwareIdProperty, out var type, null, 0, out var size)) {
                var error = Marshal.GetLastPInvokeError();
                if (error == InsufficientBuffer) {
                    var ids = new byte[(int)size];
                    Require(SetupDiGetDeviceRegistryPropertyW(devices, ref device, HardwareIdProperty, out type, ids, size, out _),
                        "Could not read a Windows audio device ID");
                    var values = Encoding.Unicode.GetString(ids).Split('\0');
                    if (values.Contains(HardwareId, StringComparer.OrdinalIgnoreCase)) {
                        return true;
                    }
                } else if (error != InvalidData) {
                    throw new Win32Exception(error, "Could not read a Windows audio device ID.");
                }
            }
        }
    }

    private static DeviceInfo NewDeviceInfo() => new() { Size = (uint)Marshal.SizeOf<DeviceInfo>() };
    /// <summary>
    /// Throws a Win32Exception carrying the last P/Invoke error, so the code reported is the one
    /// from the call that just failed.
    /// </summary>
    private static void Require(bool success, string message) {
        if (!success) {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), message);
        }
    }

    /// <summary>
    /// Owns a device information list. A handle of -1 marks it invalid, and disposal destroys the
    /// list.
    /// </summary>
    private sealed class DeviceSet() : SafeHandleMinusOneIsInvalid(true) {
        protected override bool ReleaseHandle() => SetupDiDestroyDeviceInfoList(handle);
    }
    private struct DeviceInfo {
        public uint Size;
        public Guid Class;
        public uint Instance;
        public nuint Reserved;
    }
}

// Interprets Windows audio endpoints for the broadcast feature.
internal static class BroadcastOutput {
    internal const string FunnelDeviceName = "QuariVik Broadcast";
    internal static bool IsFunnelDevice(AudioDevice device) =>
        string.Equals(device.AdapterName, FunnelDeviceName, StringComparison.OrdinalIgnoreCase) ||
        device.Name.Equals(FunnelDeviceName, StringComparison.OrdinalIgnoreCase);
    internal static bool IsCable(AudioDevice device) => VirtualCable.IsPlayback(device) ||
        device.Name.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The order of preference is the broadcast device, then VirtualCable's playback pick, then any
    /// device VirtualCable.IsPlayback accepts or whose name contains CABLE Input. It returns null
    /// when nothing matches.
    /// </summary>
    internal static AudioDevice? Preferred(IEnumerable<AudioDevice> devices) =>
        devices.FirstOrDefault(IsFunnelDevice) ?? VirtualCable.FindPlayback(devices) ?? devices.FirstOrDefault(IsCable);

    // Finds an active S/PDIF or HDMI output that is not a Windows default playback device.
    internal static AudioDevice? FindSpareDigitalOutput(IEnumerable<AudioDevice> devices) {
        // The default render endpoints for the Console and Multimedia roles are collected by ID
        // first, and any candidate among them is skipped, so a current default output is not
        // returned.
        using var enumerator = new MMDeviceEnumerator();
        var defaults = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var role in new[] { Role.Console, Role.Multimedia }) {
            if (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, role)) {
                using var @default = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, role);
                defaults.Add(@default.ID);
            }
        }
        foreach (var candidate in devices) {
            if (defaults.Contains(candidate.Id)) {
                continue;
            }
            try {
                using var endpoint = enumerator.GetDevice(candidate.Id);
                // Only active endpoints whose form factor reads as 8 or 9 qualify. The first such
                // device in input order wins.
                var form = endpoint.Properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor]?.Value;
                if (endpoint.State == DeviceState.Active && form is uint value && (value == 8 || value == 9)) {
                    return candidate;
                }
            } catch (System.Runtime.InteropServices.COMException) {
                // A device may disappear while Windows is enumerating audio endpoints.
            }
        }
        return null;
    }
}

// Excludes the app's overlay windows from Windows display capture.
internal static class BroadcastOverlay {
    /// <summary>
    /// Capture exclusion needs build 19041 or later. EnsureHandle creates the native window if
    /// needed, so exclusion can be applied before the window is first shown.
    /// </summary>
    internal static bool TryExclude(System.Windows.Window window) {
        return OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) &&
            TryExclude(new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle());
    }
    internal static bool TryExclude(nint handle) => handle != 0 &&
        Windows.Win32.PInvoke.SetWindowDisplayAffinity((Windows.Win32.Foundation.HWND)handle,
            Windows.Win32.UI.WindowsAndMessaging.WINDOW_DISPLAY_AFFINITY.WDA_EXCLUDEFROMCAPTURE);

    /// <summary>
    /// Converts the rectangle's corners from surface coordinates to screen pixels and sizes the
    /// window from their difference, rounded to whole pixels. The window is not activated and its
    /// z-order is unchanged.
    /// </summary>
    internal static void Position(System.Windows.Window window, System.Windows.FrameworkElement surface, System.Windows.Rect bounds) {
        var handle = (Windows.Win32.Foundation.HWND)new System.Windows.Interop.WindowInteropHelper(window).Handle;
        var topLeft = surface.PointToScreen(bounds.TopLeft);
        var bottomRight = surface.PointToScreen(bounds.BottomRight);
        Windows.Win32.PInvoke.SetWindowPos(
            handle,
            default,
            (int)Math.Round(topLeft.X),
            (int)Math.Round(topLeft.Y),
            (int)Math.Round(bottomRight.X - topLeft.X),
            (int)Math.Round(bottomRight.Y - topLeft.Y),
            Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE |
            Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS.SWP_NOZORDER);
    }
}
