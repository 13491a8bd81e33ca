/*
 * Lets the user choose an audio source and prepares the outputs and drivers that source needs, all
 * through the MainWindow passed in, which holds the selected source, output, mic-mix state and
 * ASIO hosts. CheckSetup rebuilds every instruction, status text and button state from that window
 * state and from TapSetup, BroadcastOutput and VirtualCable queries. The picker handlers and
 * installers change state and then call CheckSetup again. The installing flag, together with
 * controls.SetupFeedRunning, blocks pickers and install buttons while an installer is awaited or a
 * feed runs. The refreshingDrivers and refreshingHosts flags keep selection events caused by
 * refilling the pickers from being treated as user choices.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace QuariVik.Desktop;

public partial class SetupView : UserControl
{
    /// <summary>
    /// SourcePicker's selected index is used directly as an index into this array, so its order
    /// must match the picker's items.
    /// </summary>
    private static readonly SourceKind[] SetupSources =
    [
        SourceKind.RecordingDevice,
        SourceKind.AsioTap,
        SourceKind.HardwareLoopback,
        SourceKind.TestTone
    ];

    private readonly MainWindow controls;
    /// <summary>
    /// True from the start of any installer until its finally block, and checked by every handler
    /// and button state below.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Set while HostPicker is refilled so HostChanged ignores the resulting selection events.
    /// </summary>
    private bool refreshingHosts;
    /// <summary>
    /// Set while DriverPicker is refilled so DriverChanged does not reselect a driver the refresh
    /// itself put there.
    /// </summary>
    private bool refreshingDrivers;
    internal SetupView(MainWindow controls)
    {
        this.controls = controls;
        InitializeComponent();
        // IndexOf returns -1 for a source not offered here, and Math.Max turns that into 0
        // (RecordingDevice); SourceChanged ignores this change because the control is not loaded
        // yet.
        SourcePicker.SelectedIndex = Math.Max(0, Array.IndexOf(SetupSources, controls.SelectedSource));
        // Mic-mix mode swaps the headings and share instructions for mix wording.
        if (controls.IsMicrophoneMix)
        {
            ShareHeading.Text = "Test your mix";
            OutputHeading.Text = "Mix output";
            ShareInstructions.Text = "Select Done and choose your microphone. Select Test guitar + mic, then speak and play. Select Stop sound check, choose your headphones under Listen on, and select Play sample.";
        }
        // The first check runs only once the control is loaded, and Done then gets keyboard focus.
        Loaded += (_, _) =>
        {
            CheckSetup();
            DoneButton.Focus();
        };
    }

    internal bool IsInstalling => installing;

    /// <summary>
    /// Skips the check while an installer or the setup feed runs, so the state those actions set on
    /// the buttons and pickers is kept.
    /// </summary>
    internal void RefreshIfIdle()
    {
        if (!installing && !controls.SetupFeedRunning) CheckSetup();
    }

    private void CheckSetup()
    {
        try
        {
            // The ASIO panels and the tap checks below apply only to the AsioTap source.
            var asioTap = controls.SelectedSource == SourceKind.AsioTap;
            AsioDriverPanel.Visibility = AsioHostPanel.Visibility =
                asioTap ? Visibility.Visible : Visibility.Collapsed;
            SourceInstructions.Text = controls.SelectedSource switch
            {
                SourceKind.RecordingDevice => "Plug your guitar into an instrument input. Select Done. Under Input, choose your interface as the Device, then choose the Guitar input channel.",
                SourceKind.HardwareLoopback => "In your interface software, turn on loopback and make it available as a Windows recording device. Select Done, then choose the loopback device under Input. Keep your call and computer audio out of the loopback mix.",
                SourceKind.AsioTap => "Close your amp sim or DAW. Choose your interface’s ASIO driver below, then install or update the ASIO Tap if prompted.",
                _ => "Use the built-in tone to test the output without playing guitar."
            };
            if (asioTap) CheckTapSetup();
            var outputs = AudioEngine.Devices(DataFlow.Render);
            bool mixing = controls.IsMicrophoneMix;
            if (mixing)
            {
                ShareTestInstructions.Text = controls.MicrophoneMixOutput is null
                    ? "When you’re ready for others to hear the mix, select Setup Virtual Cable first."
                    : $"Select Start Mic Mixing, then choose {controls.MixMicrophoneName} as the microphone in your call app. Ask someone to check your guitar and voice levels.";
            }
            // In mix mode the output is the mic-mix output, which may be null; otherwise it is the
            // render device whose Id matches the selected output, or BroadcastOutput.Preferred
            // when nothing matches or no output is selected.
            var output = mixing ? controls.MicrophoneMixOutput :
                outputs.FirstOrDefault(output => output.Id == controls.SelectedOutput?.Id)
                    ?? BroadcastOutput.Preferred(outputs);
            // The broadcast-output installer is offered only outside mix mode, when its package is
            // available and there is no output or the output is not a funnel device.
            bool showInstallOutput = !mixing && BroadcastDriverSetup.PackageAvailable &&
                (output is null || !BroadcastOutput.IsFunnelDevice(output));
            InstallOutputButton.Visibility = showInstallOutput
                ? Visibility.Visible : Visibility.Collapsed;
            InstallOutputButton.IsEnabled = !installing && !controls.SetupFeedRunning;
            bool cableReady = VirtualCable.NamesConfigured;
            CableButton.Visibility = cableReady ? Visibility.Collapsed : Visibility.Visible;
            CableButton.IsEnabled = !installing && !controls.SetupFeedRunning;
            CableSetupDescription.Text = cableReady
                ? (mixing
                    ? $"In your call app, choose {controls.MixMicrophoneName} as the microphone when the mix is running."
                    : "In Controls, choose QuariVik VC Input under Output to keep the broadcast out of your speakers.")
                : (mixing
                    ? "Install the virtual cable to make your guitar and voice available as one microphone. Sound Check works before you install it."
                    : "Install the virtual cable if you want the broadcast audio to stay out of your speakers and headphones.");
            OutputStatus.Text = output?.ToString() ?? (mixing
                ? "Select Setup Virtual Cable to send your mix to a call."
                : showInstallOutput
                    ? "Install the included broadcast output or choose a playback device in Controls."
                    : "Choose an Output in Controls, or select Setup Virtual Cable to keep the broadcast out of your speakers.");
            // Warns only about an output that is neither a funnel device nor a cable.
            OutputWarning.Visibility = output is not null &&
                !BroadcastOutput.IsFunnelDevice(output) && !BroadcastOutput.IsCable(output)
                    ? Visibility.Visible : Visibility.Collapsed;
            UpdateButtons();
        }
        catch (Exception exception)
        {
            // On any failure both install buttons are turned off and the exception message is
            // shown, so the user can retry with Check again.
            InstallButton.IsEnabled = false;
            InstallOutputButton.IsEnabled = false;
            UpdateButtons();
            ActionStatus.Text = "Setup check failed. " + exception.Message;
        }
    }

    private void CheckTapSetup()
    {
        var status = TapSetup.Check();
        var drivers = TapSetup.FindDrivers();
        var selectedDriver = TapSetup.SelectedDriver(drivers);
        bool hostRunning = TapSetup.HostRunning();
        // The finally block clears the flag even if assigning the items throws.
        refreshingDrivers = true;
        try
        {
            DriverPicker.ItemsSource = drivers;
            DriverPicker.SelectedItem = selectedDriver;
            // The driver can't be changed while no driver exists, an amp sim or DAW host is
            // running, an install is in progress or the feed runs.
            DriverPicker.IsEnabled = drivers.Length > 0 && !hostRunning && !installing &&
                !controls.SetupFeedRunning;
        }
        finally
        {
            refreshingDrivers = false;
        }
        // Arms are tried in order, so an earlier condition hides later states: for example an
        // Installed tap with a running host shows the close-app message rather than the driver
        // name, and Conflict wins over everything.
        DriverStatus.Text = status.Tap switch
        {
            TapSetup.State.Conflict => "QuariVik couldn’t verify the installed ASIO Tap.",
            _ when drivers.Length == 0 =>
                "Install the 64-bit Windows ASIO driver from your interface manufacturer, then select Check again.",
            _ when hostRunning => "Close your amp sim or DAW before changing the interface driver or installing the tap.",
            _ when selectedDriver is null => "Choose the ASIO driver for your interface.",
            TapSetup.State.Installed => $"The tap will use {selectedDriver.Name}.",
            _ when !status.Payload =>
                "This copy is missing the ASIO Tap. Extract the full Windows x64 ZIP and open QuariVik from that folder.",
            TapSetup.State.UpdateAvailable =>
                "Update the tap before using the selected interface driver.",
            _ => "Install the QuariVik ASIO Tap to share processed audio from your amp sim or DAW."
        };
        // Install shows only with a driver chosen, the tap payload present, and the tap Missing or
        // UpdateAvailable.
        InstallButton.Visibility = selectedDriver is not null && status.Payload &&
            status.Tap is TapSetup.State.Missing or TapSetup.State.UpdateAvailable
                ? Visibility.Visible : Visibility.Collapsed;
        // The style (update or install) follows the tap state even when the button is hidden.
        InstallButton.Style = (Style)FindResource(
            status.Tap == TapSetup.State.UpdateAvailable ? "PressUpdateAsioTap" : "PressInstallAsioTap");
        InstallButton.IsEnabled = !hostRunning && !installing && !controls.SetupFeedRunning;
        // RefreshAsioHosts returns the chosen host and an optional message; controls.AsioHosts is
        // read afterwards for the list.
        var (host, hostMessage) = controls.RefreshAsioHosts();
        refreshingHosts = true;
        try
        {
            HostPicker.ItemsSource = controls.AsioHosts.ToArray();
            HostPicker.SelectedItem = host;
            // With one host or none there is nothing to choose, so the picker is hidden.
            HostPicker.Visibility = HostPicker.Items.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        finally
        {
            refreshingHosts = false;
        }
        // With several hosts and none chosen the user is asked to choose; otherwise the host
        // message is shown, or the found host is named when there is no message.
        AmpStatus.Text = HostPicker.Items.Count > 1 && host is null
            ? "Choose the app you want to share."
            : hostMessage ?? $"Found {host!.Name}. Select Done, then check the meters while you play.";
    }

    private void DriverChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by CheckTapSetup's refresh and any change during an install or
        // feed.
        if (refreshingDrivers || installing || controls.SetupFeedRunning) return;
        if (DriverPicker.SelectedItem is not TapSetup.Driver driver) return;
        try
        {
            TapSetup.SelectDriver(driver);
            ActionStatus.Text = $"Selected {driver.Name}. Open your amp sim or DAW to use it through the tap.";
        }
        catch (Exception exception)
        {
            // A failed selection is reported, and CheckSetup still runs so the picker and status
            // show the driver TapSetup actually has.
            ActionStatus.Text = exception.Message;
        }
        CheckSetup();
    }

    /// <summary>
    /// All three install buttons are disabled before awaiting, so a second installer can't start
    /// while the elevation prompt is open.
    /// </summary>
    private async void InstallTap(object sender, RoutedEventArgs e)
    {
        installing = true;
        InstallButton.IsEnabled = false;
        InstallOutputButton.IsEnabled = false;
        CableButton.IsEnabled = false;
        UpdateButtons();
        ActionStatus.Text = "If Windows asks, approve the QuariVik ASIO Tap installer.";
        try
        {
            // Result 0 means installed, null means the prompt was cancelled, and any other code is
            // reported as a failure.
            ActionStatus.Text = await TapSetup.RequestInstallAsync(TapSetup.InstallArgument) switch
            {
                0 => "ASIO Tap is ready. Open your amp sim or DAW and choose QuariVik ASIO Tap as the driver.",
                null => "ASIO Tap setup was cancelled.",
                _ => "Couldn’t install the ASIO Tap. Close your amp sim or DAW and try again."
            };
        }
        catch (Exception exception)
        {
            ActionStatus.Text = "Tap setup failed. " + exception.Message;
        }
        finally
        {
            // Cleared before CheckSetup so the recheck enables the controls again.
            installing = false;
            CheckSetup();
        }
    }

    private async void InstallOutput(object sender, RoutedEventArgs e)
    {
        installing = true;
        InstallButton.IsEnabled = false;
        InstallOutputButton.IsEnabled = false;
        CableButton.IsEnabled = false;
        UpdateButtons();
        ActionStatus.Text = "Approve the Windows prompt to install the QuariVik Broadcast output.";
        try
        {
            // Uses the same elevated installer request as the tap, but with the broadcast
            // argument; 3010 asks for a restart, and any other result, including null, is reported
            // as cancelled or incomplete.
            ActionStatus.Text = await TapSetup.RequestInstallAsync(BroadcastDriverSetup.InstallArgument) switch
            {
                0 => "Broadcast output installed. Check again if Windows is still discovering the device.",
                3010 => "Restart Windows to finish installing the broadcast output.",
                _ => "Broadcast output setup was cancelled or did not complete."
            };
        }
        catch (Exception exception)
        {
            ActionStatus.Text = "Broadcast output setup failed. " + exception.Message;
        }
        finally
        {
            installing = false;
            CheckSetup();
        }
    }

    /// <summary>
    /// Refresh and Done are blocked only by an install; the pickers also by a running feed.
    /// DriverPicker is only forced off here, and its enabled state is otherwise set in
    /// CheckTapSetup.
    /// </summary>
    private void UpdateButtons()
    {
        RefreshButton.IsEnabled = !installing;
        DoneButton.IsEnabled = !installing;
        SourcePicker.IsEnabled = !installing && !controls.SetupFeedRunning;
        HostPicker.IsEnabled = !installing && !controls.SetupFeedRunning;
        if (installing) DriverPicker.IsEnabled = false;
    }

    private void SourceChanged(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded check ignores the constructor's initial selection; a negative index means
        // nothing is selected.
        if (!IsLoaded || installing || controls.SetupFeedRunning || SourcePicker.SelectedIndex < 0) return;
        controls.SelectSource(SetupSources[SourcePicker.SelectedIndex]);
        CheckSetup();
    }

    private void HostChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection events raised while CheckTapSetup refills the list.
        if (refreshingHosts || HostPicker.SelectedItem is not AsioTapHost host) return;
        controls.SelectAsioHost(host);
        CheckSetup();
    }

    private void Refresh(object sender, RoutedEventArgs e) => CheckSetup();
    private void Done(object sender, RoutedEventArgs e) => controls.CloseSetup(this);

    private void NavigateBack(object sender, KeyEventArgs e)
    {
        // Escape first closes an open dropdown without leaving setup; only a second Escape with
        // every dropdown closed returns.
        if (e.Key != Key.Escape || HostPicker.IsDropDownOpen || SourcePicker.IsDropDownOpen || DriverPicker.IsDropDownOpen) return;
        controls.CloseSetup(this);
        e.Handled = true;
    }

    private async void InstallCable(object sender, RoutedEventArgs e)
    {
        installing = true;
        InstallButton.IsEnabled = InstallOutputButton.IsEnabled = CableButton.IsEnabled = false;
        UpdateButtons();
        try
        {
            // Progress messages from the cable setup go to the cable section's own status text.
            await controls.SetupVirtualCableAsync(message => CableActionStatus.Text = message);
        }
        finally
        {
            installing = false;
            CheckSetup();
        }
    }
}
