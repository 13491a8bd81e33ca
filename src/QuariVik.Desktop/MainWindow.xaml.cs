/*
 * Runs the main controls window of a WPF audio app. It sets up one AudioEngine in two modes:
 * broadcast, which sends a guitar source to a playback device and opens a BroadcastWindow, and
 * microphone mix, which sends guitar plus mic to a virtual cable and can record a sound-check
 * sample for playback. Fields such as engine, broadcast, localControls, cameraSession,
 * soundCheckRunning and previewPlayback are shared by the handlers, and most UI changes end in
 * UpdateBroadcastAvailability so the start buttons match the current state. The camera preview
 * runs on a background task and hands each frame to this window and to the broadcast window.
 * Velopack update checks and a JSON settings file are handled here as well.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuariVik.Core;
using NAudio.CoreAudioApi;
using System.Windows;
using System.Windows.Automation;
using Velopack;

namespace QuariVik.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The overlay that holds ControlsSurface in single-window mode. When it is non-null,
    /// ControlsSurface has been moved into it and this window is hidden; RestoreMainControls
    /// reverses both.
    /// </summary>
    private BroadcastControlsOverlay? localControls;
    /// <summary>
    /// Set in the Closing handler. It stops the broadcast window's Closed handler from calling
    /// StopFeed, and it stops RestoreMainControls from showing this window again while the app
    /// shuts down.
    /// </summary>
    private bool closingControls;
    private const string CameraBusyMessage = "Camera in use. Close the other app’s camera preview, then click Refresh, or select another camera.";
    /// <summary>
    /// Camera IDs whose capture ended without a cancellation, matched without regard to case. The
    /// set is cleared only after a device search succeeds, so a busy camera stays blocked until the
    /// user selects Refresh.
    /// </summary>
    private readonly HashSet<string> busyCameras = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Non-null while a preview session runs. Start, refresh and selection handlers check it so two
    /// sessions never overlap.
    /// </summary>
    private CancellationTokenSource? cameraSession;
    private const string MissingMixCable = "Open Set Up Help and select Setup Virtual Cable.";
    /// <summary>
    /// Tells a sound check apart from a microphone mix, since both run the same engine.
    /// TryStartFeed sets it and StopFeed clears it.
    /// </summary>
    private bool soundCheckRunning;
    /// <summary>
    /// Set only when a virtual-cable recording endpoint was also found; see
    /// RefreshMicrophoneDevices.
    /// </summary>
    private AudioDevice? mixOutput;
    private AudioDevice? mixRecordingEndpoint;
    /// <summary>
    /// Checked once when the window is built; the suppression switch and each AudioRequest rely on
    /// this value.
    /// </summary>
    private readonly bool microphoneSuppressionAvailable = MicrophoneNoiseSuppression.IsAvailable();
    private SoundCheckPlayback? previewPlayback;
    /// <summary>
    /// Filled by FinishSoundCheck when a sound check stops. An empty array means there is no sample
    /// to play.
    /// </summary>
    private float[] soundCheckSample = [];
    private UpdateManager? updates;
    private UpdateInfo? availableUpdate;
    /// <summary>
    /// When set, the update button restarts and applies this asset instead of downloading.
    /// </summary>
    private VelopackAsset? downloadedUpdate;
    private bool updateBusy;
    private bool UseSeparateBroadcastWindow => NewBroadcastWindowSwitch.IsChecked == true;
    private void ReturnToBroadcast(object sender, RoutedEventArgs e)
    {
        // Does nothing when no broadcast window is open.
        if (broadcast is not { } window) return;
        window.HideLocalControls();
        ApplyRequestedFullScreen(window);
    }

    /// <summary>
    /// Acts only when the window passed in is still the current broadcast window and its feed is
    /// active. This way, Activated callbacks queued for a window that has since closed do nothing.
    /// </summary>
    private void ApplyRequestedFullScreen(BroadcastWindow window)
    {
        if (broadcast == window && window.IsFeedActive) window.SetFullScreen(FullScreenSwitch.IsChecked == true);
    }

    /// <summary>
    /// Opens the broadcast window once per feed. The Closed handler clears the reference, moves the
    /// controls back, and stops the feed unless the app itself is closing. That makes closing the
    /// window the usual way a broadcast ends.
    /// </summary>
    private void OpenBroadcast()
    {
        if (broadcast is not null) return;

        var window = new BroadcastWindow { ControlsWindow = this };
        // The demo watermark follows the mode passed to the constructor.
        window.DemoWatermark.Visibility = demoMode ? Visibility.Visible : Visibility.Collapsed;
        broadcast = window;
        window.ControlsRequested += (_, _) => ShowBroadcastControls();
        window.FullScreenChanged += (_, _) => FullScreenSwitch.IsChecked = window.IsFullScreen;
        window.Closed += (_, _) =>
        {
            broadcast = null;
            RestoreMainControls();
            if (!closingControls) StopFeed();
        };
        // A preview that is already running shows its current frame at once, without waiting for
        // the next captured frame.
        var camera = CameraMonitor.ImageSource;
        if (camera is not null) window.ShowCameraFrame(camera);
        window.Show();
        // Single-window mode is tried only when the separate-window switch is off. If Set Up Help
        // is open, the overlay is shown so setup stays visible over the share.
        if (!UseSeparateBroadcastWindow && TryEnterSingleWindow(window)
            && SetupHost.Content is not null) window.ShowLocalControls();
        // Queued through the dispatcher so it runs after the activation event has finished, not
        // inside it.
        window.Activated += (_, _) =>
            Dispatcher.InvokeAsync(() => ApplyRequestedFullScreen(window));
        ApplyRequestedFullScreen(window);
        UpdateMeters();
    }

    /// <summary>
    /// Closing the window runs its Closed handler, which calls StopFeed. Both branches therefore
    /// end with the feed stopped and the UI reset.
    /// </summary>
    private void StopBroadcast()
    {
        if (broadcast is { } window) window.Close();
        else StopFeed();
    }

    /// <summary>
    /// Tries to put the controls in an overlay attached to the broadcast window. If attaching
    /// fails, it closes the overlay, switches to separate-window mode and returns false. If it
    /// works, the broadcast window is placed over this window, starting 42 pixels lower and 42
    /// pixels shorter. ControlsSurface is then moved into the overlay and this window is hidden.
    /// </summary>
    private bool TryEnterSingleWindow(BroadcastWindow window)
    {
        var overlay = new BroadcastControlsOverlay(window)
        {
            Width = ControlsSurface.ActualWidth,
            Height = ControlsSurface.ActualHeight
        };
        if (!window.TryAttachControls(overlay))
        {
            overlay.Close();
            NewBroadcastWindowSwitch.IsChecked = true;
            Status.Text = "Opened a separate Broadcast window to keep your controls off the share.";
            return false;
        }
        window.Left = Left;
        window.Top = Top + 42;
        window.Width = ActualWidth;
        window.Height = ActualHeight - 42;
        // A WPF element can have only one logical parent, so ControlsSurface must leave
        // ControlsHost before it becomes the overlay's content.
        ControlsHost.Children.Remove(ControlsSurface);
        overlay.ControlsPanel.Content = ControlsSurface;
        // Activating the overlay refreshes setup or ASIO hosts, just as activating this window
        // does.
        overlay.Activated += (_, _) => RefreshAfterActivation();
        localControls = overlay;
        ReturnToBroadcastButton.Visibility = Visibility.Visible;
        Hide();
        return true;
    }

    /// <summary>
    /// In single-window mode it shows the overlay on the broadcast window. Otherwise it restores
    /// and focuses this window.
    /// </summary>
    private void ShowBroadcastControls()
    {
        if (localControls is not null) broadcast?.ShowLocalControls();
        else
        {
            if (WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(this);
            Activate();
        }
    }

    private void BroadcastLayoutChanged(object sender, RoutedEventArgs e)
    {
        // Only a switch to a separate window while the overlay is active needs action; the other
        // direction takes effect the next time a broadcast window opens.
        if (localControls is not null && UseSeparateBroadcastWindow)
        {
            broadcast?.DetachControls();
            RestoreMainControls(closeOverlay: true);
        }
    }

    /// <summary>
    /// Reverses TryEnterSingleWindow. It returns early when no overlay is active, so calling it
    /// twice is harmless. The overlay's content is cleared before ControlsSurface is added back,
    /// which keeps the element from having two parents.
    /// </summary>
    private void RestoreMainControls(bool closeOverlay = false)
    {
        if (localControls is not { } overlay) return;
        localControls = null;
        ReturnToBroadcastButton.Visibility = Visibility.Collapsed;
        overlay.ControlsPanel.Content = null;
        ControlsHost.Children.Add(ControlsSurface);
        if (closeOverlay) overlay.Close();
        // During app shutdown the controls are put back but the hidden window stays hidden.
        if (closingControls) return;
        Show();
        Activate();
    }

    /// <summary>
    /// Searches for cameras on a thread pool thread while the refresh and start buttons are
    /// disabled. It keeps the earlier selection when its Id is still found, otherwise it picks the
    /// first camera. A failed search clears the list, and the finally block always turns the
    /// buttons back on.
    /// </summary>
    private async void RefreshCameras(object sender, RoutedEventArgs e)
    {
        if (cameraSession is not null || !RefreshCamerasButton.IsEnabled) return;
        RefreshCamerasButton.IsEnabled = false;
        StartCameraButton.IsEnabled = false;
        var selected = CameraBox.SelectedItem as CameraDevice;
        try
        {
            var devices = await Task.Run(CameraCapture.FindDevices);
            // A fresh list gives every camera a new chance, so earlier busy marks are dropped.
            busyCameras.Clear();
            CameraBox.ItemsSource = devices;
            CameraBox.SelectedItem = devices.FirstOrDefault(camera => camera.Id == selected?.Id)
                ?? devices.FirstOrDefault();
            CameraStatus.Text = devices.Length == 0
                ? "No camera found. Connect one, then select Refresh."
                : "Camera is off.";
        }
        catch (Exception error)
        {
            CameraBox.ItemsSource = null;
            CameraStatus.Text = "Couldn’t find a camera. Check the connection and select Refresh. "
                + error.Message;
        }
        finally
        {
            RefreshCamerasButton.IsEnabled = true;
            UpdateCameraStartButton();
        }
    }

    private void CameraSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while the named controls are not yet connected, while a session runs, and during
        // a refresh, so status text set by those flows is not overwritten.
        if (StartCameraButton is null || cameraSession is not null || !RefreshCamerasButton.IsEnabled) return;
        CameraStatus.Text = "Camera is off.";
        UpdateCameraStartButton();
    }

    /// <summary>
    /// Start stays disabled when no camera is selected or the selected one is marked busy. In the
    /// busy case the status text explains why.
    /// </summary>
    private void UpdateCameraStartButton()
    {
        StartCameraButton.IsEnabled = false;
        if (CameraBox.SelectedItem is not CameraDevice camera) return;
        if (busyCameras.Contains(camera.Id)) CameraStatus.Text = CameraBusyMessage;
        else StartCameraButton.IsEnabled = true;
    }

    private async void StartCamera(object sender, RoutedEventArgs e) => await StartCameraPreviewAsync();

    /// <summary>
    /// Lets other code use one toggle: it stops when Stop is enabled and starts otherwise.
    /// </summary>
    internal async Task ToggleCameraPreviewAsync()
    {
        if (StopCameraButton.IsEnabled) StopCameraPreview();
        else await StartCameraPreviewAsync();
    }

    /// <summary>
    /// Runs one preview session from start to stop. CameraCapture.TryRun runs on the thread pool
    /// until the session token is cancelled or capture ends. Each frame passes through the show
    /// callback. Every way out, whether a normal end, a cancellation or an error, goes through the
    /// finally block, which clears the preview, releases cameraSession and turns the controls back
    /// on.
    /// </summary>
    private async Task StartCameraPreviewAsync()
    {
        if (!StartCameraButton.IsEnabled || cameraSession is not null
            || CameraBox.SelectedItem is not CameraDevice camera
            || busyCameras.Contains(camera.Id)) return;
        using var session = new CancellationTokenSource();
        try
        {
            cameraSession = session;
            CameraBox.IsEnabled = StartCameraButton.IsEnabled = RefreshCamerasButton.IsEnabled = false;
            StopCameraButton.IsEnabled = true;
            CameraStatus.Text = "Starting camera…";
            // Called on the capture thread. It queues the frame to the UI at Background priority
            // and blocks until the frame is drawn, so capture cannot run ahead of the UI. Waiting
            // with SuppressThrowing ignores a canceled dispatcher operation, while a real drawing
            // error is thrown again on the capture thread.
            Action<byte[], int, int> show = (pixels, width, height) =>
            {
                if (session.IsCancellationRequested) return;
                var update = Dispatcher.InvokeAsync(() =>
                {
                    if (session.IsCancellationRequested) return;
                    ShowCameraPreviewFrame(pixels, width, height);
                }, DispatcherPriority.Background).Task;
                update.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing).GetAwaiter().GetResult();
                if (update.IsFaulted) update.GetAwaiter().GetResult();
            };
            // A false result that was not caused by Stop is taken to mean another app holds the
            // camera, so the camera is marked busy and Start stays disabled.
            if (!await Task.Run(() => CameraCapture.TryRun(camera, show, session.Token))
                && !session.IsCancellationRequested) busyCameras.Add(camera.Id);
            CameraStatus.Text = "Camera is off.";
        }
        catch (Exception)
        when (session.IsCancellationRequested)
        {
            CameraStatus.Text = "Camera is off.";
        }
        catch (UnauthorizedAccessException)
        {
            CameraStatus.Text = "Windows blocked camera access. In Settings, open "
                + "Privacy & security > Camera and allow desktop apps to use it.";
        }
        catch (Exception error)
        {
            CameraStatus.Text = "Couldn’t start the camera. Check the connection or close other apps "
                + "using it, then try again. " + error.Message;
        }
        finally
        {
            ClearCameraPreview();
            // Cleared before the buttons are updated, so UpdateCameraStartButton and the selection
            // handler see that no session is running.
            cameraSession = null;
            CameraBox.IsEnabled = RefreshCamerasButton.IsEnabled = true;
            StopCameraButton.IsEnabled = false;
            UpdateCameraStartButton();
        }
    }

    /// <summary>
    /// Draws a BGR32 frame into a WriteableBitmap and reuses the bitmap while the size stays the
    /// same. A 1280-pixel-wide frame uses a stride of 1280 × 4 = 5120 bytes. The same bitmap goes
    /// to the broadcast window. ClearCameraPreview sets ImageSource to null, so the first frame of
    /// each session is detected here, and that frame alone hides the placeholder and updates the
    /// status.
    /// </summary>
    private void ShowCameraPreviewFrame(byte[] pixels, int width, int height)
    {
        var firstFrame = CameraMonitor.ImageSource is null;
        if (CameraMonitor.ImageSource is not WriteableBitmap bitmap
            || bitmap.PixelWidth != width
            || bitmap.PixelHeight != height)
        {
            bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
            CameraMonitor.ImageSource = bitmap;
        }
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        broadcast?.ShowCameraFrame(bitmap);
        if (!firstFrame) return;
        CameraPlaceholder.Visibility = Visibility.Collapsed;
        CameraStatus.Text = "Camera preview is on.";
    }

    private void StopCamera(object sender, RoutedEventArgs e) => StopCameraPreview();

    /// <summary>
    /// Only asks the session to stop. The finally block in StartCameraPreviewAsync resets
    /// cameraSession and the buttons once capture returns, so the status reads "Stopping" until
    /// then.
    /// </summary>
    private void StopCameraPreview()
    {
        if (cameraSession is null) return;
        cameraSession.Cancel();
        ClearCameraPreview();
        StopCameraButton.IsEnabled = false;
        CameraStatus.Text = "Stopping camera…";
    }

    private void ClearCameraPreview()
    {
        broadcast?.HideCamera();
        CameraMonitor.ImageSource = null;
        CameraPlaceholder.Visibility = Visibility.Visible;
    }

    internal bool IsMicrophoneMix => MicrophoneModeButton?.IsChecked == true;

    internal AudioDevice? MicrophoneMixOutput => mixOutput;

    /// <summary>
    /// Returns one of two fixed names for the cable recording endpoint, depending on whether
    /// VirtualCable recognizes its recording name.
    /// </summary>
    internal string MixMicrophoneName => mixRecordingEndpoint is { } recording
        && VirtualCable.HasRecordingName(recording) ? "QuariVik Mic Mix" : "CABLE Output";

    /// <summary>
    /// Switching to microphone mix stops the camera. Switching back to broadcast drops the
    /// sound-check sample. Each mode's controls are shown or hidden together. The spare-output hint
    /// appears only in broadcast mode when a spare device is known and no output is selected.
    /// </summary>
    private void ModeChanged(object sender, RoutedEventArgs e)
    {
        var microphoneMix = IsMicrophoneMix;
        if (microphoneMix) StopCameraPreview();
        else ClearSoundCheckPreview();
        var broadcastVisibility = microphoneMix ? Visibility.Collapsed : Visibility.Visible;
        var microphoneMixVisibility = microphoneMix ? Visibility.Visible : Visibility.Collapsed;
        BroadcastButton.Visibility = OutputBox.Visibility = ShareFeedPanel.Visibility
            = CameraPanel.Visibility = broadcastVisibility;
        MicrophoneOptions.Visibility = MixOutputBox.Visibility = MixMicrophoneHint.Visibility
            = MixButton.Visibility = microphoneMixVisibility;
        SpareOutputPanel.Visibility = !microphoneMix && spareOutput is not null
            && OutputBox.SelectedItem is null ? Visibility.Visible : Visibility.Collapsed;
        Status.Text = microphoneMix
            ? "Choose a mic and run Sound Check."
            : "Choose your guitar source and output, then select Start Broadcast.";
        UpdateOutputWarning();
        UpdateBroadcastAvailability();
    }

    /// <summary>
    /// Rebuilds the microphone and preview lists from a device list that is already loaded. Cable
    /// recording endpoints are left out of the microphone list. The mix output is looked up only
    /// when a cable recording endpoint exists. Funnel devices, cables and known virtual playback
    /// devices are left out of the preview list, so a sample plays on a real device. A selection is
    /// kept by Id; when that Id is gone the selection becomes null instead of a default.
    /// </summary>
    private void RefreshMicrophoneDevices(AudioDevice[] inputs, AudioDevice[] outputs)
    {
        var microphoneId = (MicrophoneBox.SelectedItem as AudioDevice)?.Id;
        var microphones = inputs.Where(device => !IsCableRecording(device)).ToArray();
        mixRecordingEndpoint = VirtualCable.FindRecording(inputs);
        mixOutput = mixRecordingEndpoint is not null ? VirtualCable.FindPlayback(outputs) : null;
        MicrophoneBox.ItemsSource = microphones;
        MicrophoneBox.SelectedItem = microphones.FirstOrDefault(device => device.Id == microphoneId);
        MixOutputItem.Content = mixOutput?.ToString() ?? "Virtual cable needed";
        MixOutputBox.ToolTip = mixOutput is null ? MissingMixCable : null;
        MixMicrophoneHint.Text = mixOutput is null
            ? MissingMixCable : "Call app microphone: " + MixMicrophoneName;
        var previewOutputId = (PreviewOutputBox.SelectedItem as AudioDevice)?.Id;
        var previewOutputs = outputs.Where(device => !BroadcastOutput.IsFunnelDevice(device)
            && !BroadcastOutput.IsCable(device) && !IsKnownVirtualPlayback(device)).ToArray();
        PreviewOutputBox.ItemsSource = previewOutputs;
        PreviewOutputBox.SelectedItem = previewOutputs.FirstOrDefault(device => device.Id == previewOutputId);
        UpdateBroadcastAvailability();
    }

    /// <summary>
    /// Matches by substring of the adapter name, ignoring case. A device with no adapter name never
    /// matches.
    /// </summary>
    private static bool IsKnownVirtualPlayback(AudioDevice device) =>
        device.AdapterName?.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase) == true
        || device.AdapterName?.Contains("ASIOVAD", StringComparison.OrdinalIgnoreCase) == true
        || device.AdapterName?.Contains("Virtual Audio", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// A device counts as a cable recording if VirtualCable says so or if its name or adapter name
    /// contains the fixed cable text.
    /// </summary>
    private static bool IsCableRecording(AudioDevice device) => VirtualCable.IsRecording(device)
        || device.Name.StartsWith("CABLE Output", StringComparison.OrdinalIgnoreCase)
        || device.AdapterName?.Contains("VB-Audio Virtual Cable", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// A microphone is required. When the guitar source is a recording endpoint, it must not be the
    /// same device as the microphone. Guitar-source issues are listed first, for example "Choose
    /// your interface under Device." followed by "Select a microphone." on a new line.
    /// </summary>
    private string? GetSoundCheckIssue()
    {
        var microphoneIssue = MicrophoneBox.SelectedItem is not AudioDevice microphone ? "Select a microphone."
            : UsesRecordingEndpoint && InputBox.SelectedItem is AudioDevice guitar && guitar.Id == microphone.Id
                ? "Choose different devices for the guitar and microphone." : null;
        return CombineIssues(GetGuitarSourceIssue(), microphoneIssue);
    }

    /// <summary>
    /// Adds the mix-only rules to the sound-check rules: the cable must exist, and the guitar input
    /// must not be the mix's own recording endpoint. A mix therefore needs everything a sound check
    /// needs.
    /// </summary>
    private string? GetMixStartIssue()
    {
        var issue = mixOutput is null ? MissingMixCable
            : UsesRecordingEndpoint && InputBox.SelectedItem is AudioDevice guitar
                && guitar.Id == mixRecordingEndpoint?.Id
            ? "Select a different guitar input. Using " + MixMicrophoneName
                + " here would feed the mix back into itself." : null;
        return CombineIssues(GetSoundCheckIssue(), issue);
    }

    /// <summary>
    /// While the engine runs, the button that can stop the current activity gets a null reason and
    /// the other button gets a reason. While the engine is stopped, each button shows its start
    /// issue. Sample playback blocks both buttons.
    /// </summary>
    private void UpdateMicrophoneMixAvailability()
    {
        PressRoutingToolTip.SetStartAvailability(MixButton,
            previewPlayback is not null ? "Select Stop sample before starting."
            : engine.Running ? soundCheckRunning ? "Stop the sound check before starting the mix." : null
            : GetMixStartIssue());
        PressRoutingToolTip.SetStartAvailability(SoundCheckButton,
            previewPlayback is not null ? "Select Stop sample before starting."
            : engine.Running ? soundCheckRunning ? null
                : "Select Stop Mic Mixing before running Sound Check. You can still watch the meters." : GetSoundCheckIssue());
    }

    private void ToggleMicrophoneMix(object sender, RoutedEventArgs e)
    {
        // While a sound check runs, this button does nothing; the sound check has its own stop.
        if (engine.Running)
        {
            if (!soundCheckRunning) StopFeed();
            return;
        }
        if (GetMixStartIssue() is { } issue)
        {
            Status.Text = issue;
            return;
        }
        // GetMixStartIssue returns MissingMixCable when mixOutput is null, so mixOutput is set by
        // this point.
        TryStartFeed(mixOutput!);
    }

    private void ToggleSoundCheck(object sender, RoutedEventArgs e)
    {
        if (engine.Running)
        {
            if (soundCheckRunning)
            {
                // The sample is collected while the engine is still running, and only then is the
                // feed stopped.
                soundCheckSample = engine.FinishSoundCheck();
                StopFeed();
                UpdatePreviewPlaybackAvailability();
            }
            return;
        }
        if (GetSoundCheckIssue() is { } issue)
        {
            Status.Text = issue;
            return;
        }
        ClearSoundCheckPreview();
        // A sound check has no output device: the null destination becomes a null output Id in the
        // AudioRequest.
        TryStartFeed(null!, checkOnly: true);
    }

    private void MicrophoneGateToggled(object sender, RoutedEventArgs e) => UpdateMicrophoneGate();

    private void GateThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => UpdateMicrophoneGate();

    /// <summary>
    /// Converts the slider's dBFS value to a linear amplitude for the engine; 0 turns the gate off.
    /// Examples: −20 gives 0.1, −45 gives about 0.0056 and −70 gives about 0.00032. The null guards
    /// cover events raised before the slider and its label exist.
    /// </summary>
    private void UpdateMicrophoneGate()
    {
        if (GateThresholdSlider is null || GateThresholdText is null) return;
        var enabled = MicrophoneGateSwitch.IsChecked == true;
        GateThresholdSlider.IsEnabled = enabled;
        var decibels = GateThresholdSlider.Value;
        GateThresholdText.Text = $"{decibels:F0} dBFS";
        engine.MicrophoneGateThreshold = enabled ? (float)Math.Pow(10.0, decibels / 20.0) : 0;
    }

    private void PreviewOutputChanged(object sender, SelectionChangedEventArgs e)
        => UpdatePreviewPlaybackAvailability();

    /// <summary>
    /// The button stays enabled while playing so it can stop playback. Otherwise it needs an idle
    /// engine, a recorded sample and a chosen output. The status text uses the first case that
    /// applies: playing, sound check running, no sample, no output, then ready.
    /// </summary>
    private void UpdatePreviewPlaybackAvailability()
    {
        if (PreviewPlaybackButton is null || PreviewPlaybackStatus is null) return;
        var playing = previewPlayback is not null;
        var output = PreviewOutputBox.SelectedItem as AudioDevice;
        PreviewPlaybackButton.Content = playing ? "Stop sample" : "Play sample";
        PreviewPlaybackButton.IsEnabled = playing || (!engine.Running && soundCheckSample.Length > 0
            && output is not null);
        PreviewOutputBox.IsEnabled = !engine.Running && !playing;
        PreviewPlaybackStatus.Text = playing ? "Playing the sample."
            : soundCheckRunning ? "Select Stop sound check when ready."
            : soundCheckSample.Length == 0 ? "Select Test guitar + mic."
            : output is null ? "Choose headphones under Listen on."
            : "Select Play sample to hear your mix.";
    }

    /// <summary>
    /// Stops the current sample if one is playing. Otherwise it starts the sound-check sample on
    /// the chosen output, but only when the engine is idle.
    /// </summary>
    private void TogglePreviewPlayback(object sender, RoutedEventArgs e)
    {
        if (previewPlayback is { } playing)
        {
            FinishPreviewPlayback(playing);
            return;
        }
        if (engine.Running || soundCheckSample.Length == 0
            || PreviewOutputBox.SelectedItem is not AudioDevice output) return;
        try
        {
            var playback = new SoundCheckPlayback(output.Id, soundCheckSample);
            previewPlayback = playback;
            // Stopped may be raised off the UI thread, so it is sent back through the dispatcher.
            // FinishPreviewPlayback ignores a playback that is no longer current.
            playback.Stopped += error => Dispatcher.BeginInvoke(() => FinishPreviewPlayback(playback, error));
            playback.Play();
            SaveSettings();
            UpdatePreviewPlaybackAvailability();
            UpdateBroadcastAvailability();
        }
        catch (Exception error)
        {
            // If previewPlayback is already set, the failure came from Play or a later step, so
            // that playback is finished and disposed. Otherwise construction failed and only the
            // message is shown.
            if (previewPlayback is { } active)
                FinishPreviewPlayback(active, error);
            else PreviewPlaybackStatus.Text = "Couldn’t play the sample. Check your selected device and try again. " + error.Message;
        }
    }

    /// <summary>
    /// The identity check makes it safe when both a user stop and the Stopped event arrive:
    /// whichever comes second finds a different or null playback and returns.
    /// </summary>
    private void FinishPreviewPlayback(SoundCheckPlayback playback, Exception? error = null)
    {
        if (previewPlayback != playback) return;
        previewPlayback = null;
        playback.Dispose();
        UpdatePreviewPlaybackAvailability();
        UpdateBroadcastAvailability();
        if (error is not null) PreviewPlaybackStatus.Text = "Couldn’t play the sample. Check your selected device and try again. " + error.Message;
    }

    /// <summary>
    /// Drops the recorded sample and any playback of it, so an old sample can't be played after a
    /// mode change or a new sound check.
    /// </summary>
    private void ClearSoundCheckPreview()
    {
        soundCheckSample = [];
        if (previewPlayback is { } playback) FinishPreviewPlayback(playback);
        UpdatePreviewPlaybackAvailability();
    }

    private void MicrophoneSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ShowMicrophoneError(null);
        UpdateBroadcastAvailability();
    }

    private void MicrophoneGainChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        engine.MicrophoneGain = (float)e.NewValue;
        // P0 formatting shows the gain as a percentage, for example 0.75 as "75 %" (spacing
        // depends on the culture). The null check covers events raised before the label exists.
        if (MicrophoneGainText is not null) MicrophoneGainText.Text = $"{e.NewValue:P0}";
    }

    private void GuitarGainChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The guitar gain is saved and loaded in the range 0 to 2, so it can read up to 200 %.
        engine.GuitarGain = (float)e.NewValue;
        if (GuitarGainText is not null) GuitarGainText.Text = $"{e.NewValue:P0}";
    }

    private void ToggleMicrophoneMute(object sender, RoutedEventArgs e)
    {
        engine.MicrophoneMuted = !engine.MicrophoneMuted;
        MicrophoneMuteButton.Content = engine.MicrophoneMuted ? "Unmute" : "Mute";
        // The screen-reader name changes with the label so it describes the action the button will
        // take.
        AutomationProperties.SetName(MicrophoneMuteButton,
            engine.MicrophoneMuted ? "Unmute microphone" : "Mute microphone");
    }

    private void ShowMicrophoneError(string? error)
    {
        if (MicrophoneError is null) return;
        MicrophoneError.Text = error ?? "";
        MicrophoneError.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Runs once, after the first render; it unsubscribes itself at once. It shows the assembly
    /// version without its metadata, so "1.4.0+abc" becomes "v1.4.0". A local test feed is used
    /// only in non-beta builds when the environment variable holds a fully qualified path;
    /// otherwise the web feed is used. A copy that is not installed offers no updates. An update
    /// already waiting for a restart is offered instead of a new check.
    /// </summary>
    private async void InitializeUpdates(object? sender, EventArgs e)
    {
        ContentRendered -= InitializeUpdates;
        var informationalVersion = typeof(MainWindow).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(MainWindow).Assembly.GetName().Version?.ToString();
        InstalledVersionLabel.Text = "v" + informationalVersion?.Split('+', 2)[0];
        var testFeed = Environment.GetEnvironmentVariable("QUARIVIK_TEST_UPDATE_FEED");
        var manager = new UpdateManager(BuildEdition.IsBeta || !Path.IsPathFullyQualified(testFeed ?? "")
            ? new Velopack.Sources.SimpleWebSource(BuildEdition.UpdateFeed)
            : new Velopack.Sources.SimpleFileSource(new DirectoryInfo(testFeed!)));
        if (!manager.IsInstalled) return;
        updates = manager;
        InstalledVersionLabel.Text = $"v{manager.CurrentVersion}";
        CheckUpdateLink.Visibility = Visibility.Visible;
        CheckUpdateHelp.Content = "Look for a newer QuariVik build.";
        downloadedUpdate = manager.UpdatePendingRestart;
        if (downloadedUpdate is not null)
        {
            ShowRestartAction(downloadedUpdate);
            return;
        }
        await CheckForUpdatesAsync(manager, manual: false);
    }

    /// <summary>
    /// The button's job depends on progress: restart if an update is downloaded, download if one
    /// was found, and nothing while busy.
    /// </summary>
    private async void UpdateClicked(object sender, RoutedEventArgs e)
    {
        if (updateBusy || updates is not { } manager) return;
        if (downloadedUpdate is { } ready) RestartForUpdate(manager, ready);
        else if (availableUpdate is { } available) await DownloadUpdateAsync(manager, available);
    }

    private async void CheckUpdateClicked(object sender, RoutedEventArgs e)
    {
        // If an update is already downloaded, no new check is made; the restart action is shown
        // again.
        if (updateBusy || updates is not { } manager) return;
        if (downloadedUpdate is { } ready)
        {
            ShowCheckStatus("Update ready");
            ShowRestartAction(ready);
        }
        else await CheckForUpdatesAsync(manager, manual: true);
    }

    /// <summary>
    /// The automatic check at startup shows no status text and stays quiet when there is nothing
    /// new; only a manual check reports "Up to date" or "Check failed". Both buttons stay disabled
    /// until it finishes.
    /// </summary>
    private async Task CheckForUpdatesAsync(UpdateManager manager, bool manual)
    {
        SetUpdateBusy(true);
        if (manual) ShowCheckStatus("Checking…");
        try
        {
            availableUpdate = await manager.CheckForUpdatesAsync();
            if (availableUpdate is { } update)
            {
                ShowCheckStatus("");
                SetUpdateAction("Update available",
                    $"Select to download QuariVik {update.TargetFullRelease.Version}.");
            }
            else
            {
                UpdateNotice.Visibility = Visibility.Collapsed;
                ShowCheckStatus(manual ? "Up to date" : "");
            }
        }
        catch (Exception)
        {
            CheckUpdateHelp.Content = "Couldn’t reach the update feed. Try again when you’re online.";
            if (manual) ShowCheckStatus("Check failed");
        }
        finally { SetUpdateBusy(false); }
    }

    /// <summary>
    /// On success it keeps the downloaded asset so the next click restarts. On failure it clears
    /// availableUpdate, so the user has to run a new check before downloading again.
    /// </summary>
    private async Task DownloadUpdateAsync(UpdateManager manager, UpdateInfo update)
    {
        SetUpdateBusy(true);
        ShowCheckStatus("");
        SetUpdateAction("Downloading…", $"Downloading QuariVik {update.TargetFullRelease.Version}.");
        try
        {
            await manager.DownloadUpdatesAsync(update);
            downloadedUpdate = update.TargetFullRelease;
            ShowRestartAction(downloadedUpdate);
        }
        catch (Exception)
        {
            availableUpdate = null;
            UpdateNotice.Visibility = Visibility.Collapsed;
            CheckUpdateHelp.Content = "The download didn’t finish. Check for updates to try again.";
            ShowCheckStatus("Download failed");
        }
        finally { SetUpdateBusy(false); }
    }

    /// <summary>
    /// Refuses to restart while audio runs or setup is installing, and while another process with
    /// this executable's name is running. It forwards the command-line arguments except Velopack's
    /// own --veloapp- arguments, asks Velopack to apply the update after this process exits, and
    /// then closes the window.
    /// </summary>
    private void RestartForUpdate(UpdateManager manager, VelopackAsset update)
    {
        if (engine.Running || SetupHost.Content is SetupView { IsInstalling: true })
        {
            SetUpdateAction("Restart to update", "Stop the audio feed and finish any setup in progress before restarting.");
            MessageBox.Show(this, "Stop your audio feed or finish setup, then select Restart to update again.",
                "QuariVik update", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var processName = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(processName))
        {
            var processes = Process.GetProcessesByName(processName);
            var otherRunning = processes.Any(instance => instance.Id != Environment.ProcessId);
            // The process objects are disposed once the check is done.
            foreach (var instance in processes) instance.Dispose();
            if (otherRunning)
            {
                MessageBox.Show(this, "Close the other QuariVik windows, then select Restart to update again.",
                    "QuariVik update", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        var arguments = Environment.GetCommandLineArgs().Skip(1)
            .Where(argument => !argument.StartsWith("--veloapp-", StringComparison.OrdinalIgnoreCase)).ToArray();
        try
        {
            manager.WaitExitThenApplyUpdates(update, silent: false, restart: true, restartArgs: arguments);
            // Closing runs the Closing handler, which can cancel only while setup is installing,
            // and that case was already ruled out above.
            Close();
        }
        catch (Exception)
        {
            SetUpdateAction("Restart to update", "Couldn’t start the update. Select to try again.");
        }
    }

    private void ShowRestartAction(VelopackAsset update) =>
        SetUpdateAction("Restart to update", $"QuariVik {update.Version} is ready to install.");

    private void SetUpdateAction(string label, string help)
    {
        UpdateButton.Content = label;
        UpdateHelp.Content = help;
        UpdateNotice.Visibility = Visibility.Visible;
    }

    private void SetUpdateBusy(bool busy)
    {
        updateBusy = busy;
        UpdateButton.IsEnabled = CheckUpdateLink.IsEnabled = !busy;
    }

    private void ShowCheckStatus(string status)
    {
        CheckUpdateStatus.Text = status;
        // The right margin is added only when there is text, so an empty status takes no space.
        CheckUpdateStatus.Margin = new Thickness(0, 0, status.Length == 0 ? 0 : 10, 0);
    }

    /// <summary>
    /// The public constructor always starts in normal mode; demo mode needs the internal
    /// constructor.
    /// </summary>
    public MainWindow() : this(false) { }

    private readonly bool demoMode;
    private readonly AudioEngine engine;
    /// <summary>
    /// 50 ms gives about 20 meter updates a second.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// The engine is created before InitializeComponent, so any handler that touches engine while
    /// the XAML loads finds it assigned. Devices are loaded before LoadSettings so saved device Ids
    /// can be matched. The spare-output scan runs after settings because it acts only when no
    /// output was restored.
    /// </summary>
    internal MainWindow(bool demoMode)
    {
        this.demoMode = demoMode;
        engine = new AudioEngine(demoMode);
        InitializeComponent();
        if (!microphoneSuppressionAvailable)
        {
            MicrophoneSuppressionSwitch.IsEnabled = false;
            MicrophoneSuppressionSwitch.ToolTip = "Microphone noise suppression is unavailable in this build.";
        }
        if (demoMode)
        {
            Title = "QuariVik - Controls (Demo)";
            EditionStamp.Visibility = Visibility.Collapsed;
        }
        else
        {
            EditionStamp.SetResourceReference(Image.SourceProperty,
                BuildEdition.IsBeta ? "BetaEditionStamp" : "AlphaEditionStamp");
            AutomationProperties.SetName(EditionStamp, BuildEdition.IsBeta ? "Beta" : "Alpha");
        }
        SourceBox.ItemsSource = new[]
        {
            new SourceChoice(SourceKind.TestTone, "Stereo test tone"),
            new SourceChoice(SourceKind.RecordingDevice, "Direct guitar"),
            new SourceChoice(SourceKind.HardwareLoopback, "Hardware loopback"),
            new SourceChoice(SourceKind.AsioTap, "Amp sim or DAW (ASIO Tap)")
        };
        SourceBox.SelectedIndex = 0;
        BroadcastModeButton.IsChecked = true;
        RefreshDevices();
        LoadSettings();
        ScanForSpareOutput();
        // Engine faults are sent to the UI thread and ignored if the engine has already stopped.
        engine.Faulted += error => Dispatcher.BeginInvoke(() =>
        {
            if (engine.Running) { StopBroadcast(); Status.Text = "Audio stopped. " + error; }
        });
        engine.MicrophoneFaulted += error => Dispatcher.BeginInvoke(() =>
        {
            // A mic fault only shows a message and leaves the feed running; the text depends on
            // whether a sound check or a mix is running.
            if (engine.Running && IsMicrophoneMix) ShowMicrophoneError((soundCheckRunning
                ? "The mic stopped during the test. Select Stop sound check, then check your mic. "
                : "The mic stopped. Guitar is still going through. Select Stop Mic Mixing, then check your mic. ")
                + error);
        });
        timer.Tick += (_, _) => UpdateMeters();
        timer.Start();
        Loaded += RefreshCameras;
        ContentRendered += InitializeUpdates;
        Activated += (_, _) => RefreshAfterActivation();
        // Closing is cancelled while setup is installing. closingControls is set before anything
        // else, so the broadcast window's Closed handler skips StopFeed and the main window is not
        // shown again. The engine is disposed before the broadcast window closes.
        Closing += (_, e) =>
        {
            if (SetupHost.Content is SetupView { IsInstalling: true })
            {
                e.Cancel = true;
                return;
            }
            closingControls = true;
            StopCameraPreview();
            ClearSoundCheckPreview();
            SaveSettings();
            timer.Stop();
            engine.Dispose();
            broadcast?.Close();
        };
    }

    private BroadcastWindow? broadcast;
    private AudioDevice? spareOutput;
    /// <summary>
    /// With no selection, the source falls back to the test tone.
    /// </summary>
    private SourceKind Kind => (SourceBox.SelectedItem as SourceChoice)?.Kind ?? SourceKind.TestTone;
    internal SourceKind SelectedSource => Kind;
    /// <summary>
    /// Direct guitar and hardware loopback both read from a capture endpoint chosen in InputBox.
    /// </summary>
    private bool UsesRecordingEndpoint => Kind is SourceKind.RecordingDevice or SourceKind.HardwareLoopback;
    /// <summary>
    /// A loopback device is recognised only by "loopback" in its name, ignoring case.
    /// </summary>
    private static bool IsLoopback(AudioDevice device) => device.Name.Contains("loopback", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shows the panels that belong to the chosen source. Hardware loopback needs a loopback-named
    /// device and direct guitar needs one without that name, so a selection that no longer fits is
    /// cleared. For loopback, the first loopback device is picked when none is selected. The null
    /// guards cover events raised during InitializeComponent.
    /// </summary>
    private void SourceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InputPanel is null || AsioHostPanel is null || InputChannelPanel is null) return;
        InputPanel.Visibility = UsesRecordingEndpoint ? Visibility.Visible : Visibility.Collapsed;
        InputChannelPanel.Visibility = Kind == SourceKind.RecordingDevice ? Visibility.Visible : Visibility.Collapsed;
        if (UsesRecordingEndpoint && InputBox.ItemsSource is IEnumerable<AudioDevice> devices)
        {
            var wanted = Kind == SourceKind.HardwareLoopback;
            if (InputBox.SelectedItem is AudioDevice selected && IsLoopback(selected) != wanted) InputBox.SelectedItem = null;
            if (wanted && InputBox.SelectedItem is null)
                InputBox.SelectedItem = devices.FirstOrDefault(IsLoopback);
        }
        AsioHostPanel.Visibility = Kind == SourceKind.AsioTap ? Visibility.Visible : Visibility.Collapsed;
        if (Kind == SourceKind.AsioTap) RefreshAsioHosts();
        UpdateOutputWarning();
        UpdateBroadcastAvailability();
    }

    /// <summary>
    /// While Set Up Help is open, activation refreshes only the setup view. Otherwise ASIO hosts
    /// are searched again only when the feed is idle and ASIO Tap is the source.
    /// </summary>
    private void RefreshAfterActivation()
    {
        if (SetupHost.Content is SetupView setup)
        {
            setup.RefreshIfIdle();
            return;
        }
        if (!engine.Running && Kind == SourceKind.AsioTap) RefreshAsioHosts();
    }

    private void Refresh(object sender, RoutedEventArgs e)
    {
        RefreshDevices();
        ScanForSpareOutput();
        if (Kind == SourceKind.AsioTap) RefreshAsioHosts();
    }

    /// <summary>
    /// Searches for ASIO Tap hosts again. It keeps the current host if it is still listed, or picks
    /// the only host when exactly one is found. When no host can be chosen it returns a message
    /// explaining why; TryStartFeed shows that message when it can't start.
    /// </summary>
    internal (AsioTapHost? Host, string? Issue) RefreshAsioHosts()
    {
        var selected = AsioHostBox.SelectedItem as AsioTapHost;
        var hosts = AsioTapCapture.FindHosts();
        var host = hosts.FirstOrDefault(item => item == selected) ?? (hosts.Length == 1 ? hosts[0] : null);
        AsioHostBox.ItemsSource = hosts;
        AsioHostBox.SelectedItem = host;
        UpdateBroadcastAvailability();
        if (host is not null) return (host, null);
        if (hosts.Length == 0)
            return (null, "In your amp sim or DAW, select QuariVik ASIO Tap as the audio driver, then play a note.");
        return (null, "Choose the app under Amp sim or DAW.");
    }

    /// <summary>
    /// Reloads capture and render devices and keeps selections by Id. A missing input falls back to
    /// the first loopback device only for hardware loopback; a missing output falls back to
    /// BroadcastOutput.Preferred. The microphone and preview lists are then rebuilt from the same
    /// arrays. Any error appears in the status line.
    /// </summary>
    private void RefreshDevices()
    {
        try
        {
            var input = (InputBox.SelectedItem as AudioDevice)?.Id;
            var output = (OutputBox.SelectedItem as AudioDevice)?.Id;
            var inputs = AudioEngine.Devices(DataFlow.Capture);
            var outputs = AudioEngine.Devices(DataFlow.Render);
            InputBox.ItemsSource = inputs;
            OutputBox.ItemsSource = outputs;
            InputBox.SelectedItem = inputs.FirstOrDefault(d => d.Id == input)
                ?? (Kind == SourceKind.HardwareLoopback ? inputs.FirstOrDefault(IsLoopback) : null);
            OutputBox.SelectedItem = outputs.FirstOrDefault(d => d.Id == output) ?? BroadcastOutput.Preferred(outputs);
            RefreshMicrophoneDevices(inputs, outputs);
            Status.Text = "Devices refreshed.";
        }
        catch (Exception ex) { Status.Text = "Couldn’t refresh devices. " + ex.Message; }
    }

    private void GainChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        engine.Gain = (float)e.NewValue;
        if (GainText is not null) GainText.Text = $"{e.NewValue:P0}";
    }

    private void OutputChannelsChanged(object sender, SelectionChangedEventArgs e)
        => engine.Mono = ((ComboBox)sender).SelectedIndex == 1;

    private void LimiterChanged(object sender, RoutedEventArgs e)
        => engine.LimiterEnabled = ((CheckBox)sender).IsChecked == true;

    private void ToggleMute(object sender, RoutedEventArgs e)
    {
        ToggleOutputMute();
    }

    internal void ToggleOutputMute()
    {
        engine.Muted = !engine.Muted;
        MuteButton.Content = engine.Muted ? "Unmute" : "Mute";
        // The indicator shows "Output muted" while running and muted.
        UpdateFeedIndicator(engine.Running);
    }

    private void ToggleBroadcast(object sender, RoutedEventArgs e)
    {
        // A start attempt that has an issue only shows the issue; the cast is reached only when an
        // output is selected.
        if (engine.Running) StopBroadcast();
        else if (GetBroadcastStartIssue() is { } issue) Status.Text = issue;
        else TryStartFeed((AudioDevice)OutputBox.SelectedItem);
    }

    private void OpenSetup(object sender, RoutedEventArgs e)
    {
        // Only one setup view can be open at a time.
        if (SetupHost.Content is not null) return;
        SetupHost.Content = new SetupView(this);
        ControlsView.Visibility = Visibility.Collapsed;
        SetupHost.Visibility = Visibility.Visible;
    }

    internal void CloseSetup(SetupView setup)
    {
        // Ignores a close from a setup view that is no longer shown, and refuses while it is
        // installing.
        if (SetupHost.Content != setup || setup.IsInstalling) return;
        SetupHost.Content = null;
        SetupHost.Visibility = Visibility.Collapsed;
        ControlsView.Visibility = Visibility.Visible;
        OpenSetupButton.Focus();
    }

    internal bool SetupFeedRunning => engine.Running;
    internal AudioDevice? SelectedOutput => OutputBox.SelectedItem as AudioDevice;

    /// <summary>
    /// Saves settings first, then asks TapSetup to run the cable install, and reloads devices
    /// afterwards so a new cable appears in the lists. Each known result maps to its own message, a
    /// null result is reported as cancelled, and any other value asks the user to try again.
    /// </summary>
    internal async Task SetupVirtualCableAsync(Action<string> reportProgress)
    {
        try
        {
            SaveSettings();
            reportProgress("If Windows asks, approve the VB-CABLE installer. Setup can take a moment.");
            var result = await TapSetup.RequestInstallAsync("--setup-quarivik-virtual-cable");
            RefreshDevices();
            reportProgress(result switch
            {
                0 => "Virtual cable is ready.",
                2 => "VB-CABLE is installed. Switch Hyper-V to Basic Session or set "
                    + "Remote Desktop audio playback to Play on remote computer, "
                    + "then select Setup Virtual Cable again.",
                3010 => VirtualCable.NamesConfigured
                    ? "Restart Windows to finish installing the virtual cable."
                    : "Restart Windows, then select Setup Virtual Cable again to finish setup.",
                null => "Virtual cable setup was cancelled.",
                _ => "Virtual cable setup didn’t finish. Select Setup Virtual Cable to try again."
            });
        }
        catch (Exception error)
        {
            reportProgress("Couldn’t set up VB-CABLE. Select Setup Virtual Cable to try again. "
                + error.Message);
        }
    }

    /// <summary>
    /// Every item in the host box is an AsioTapHost, as set by RefreshAsioHosts.
    /// </summary>
    internal IEnumerable<AsioTapHost> AsioHosts => AsioHostBox.Items.Cast<AsioTapHost>();
    internal void SelectAsioHost(AsioTapHost host) => AsioHostBox.SelectedItem = host;

    /// <summary>
    /// Starts the engine for a broadcast, a mix or a sound check. ASIO Tap hosts are searched again
    /// at start so the request carries the current host's process Id. The mic and noise suppression
    /// are included only in mic mode, and suppression only when available and switched on. The
    /// input channel applies only to direct guitar; it is clamped to at least 0 because an empty
    /// box reports −1.
    /// </summary>
    private void TryStartFeed(AudioDevice destination, bool checkOnly = false)
    {
        var input = InputBox.SelectedItem as AudioDevice;
        if (UsesRecordingEndpoint && input is null) { Status.Text = "Choose your guitar device under Input."; return; }
        try
        {
            int? processId = null;
            if (Kind == SourceKind.AsioTap)
            {
                var (host, issue) = RefreshAsioHosts();
                if (host is null) { Status.Text = issue; return; }
                processId = host.ProcessId;
            }
            engine.Gain = (float)GainSlider.Value;
            // Set before engine.Start, so if Start throws, StopFeed in the catch path still sees
            // which kind of run was attempted.
            soundCheckRunning = checkOnly;
            if (IsMicrophoneMix) ShowMicrophoneError(null);
            var micInput = IsMicrophoneMix ? MicrophoneBox.SelectedItem as AudioDevice : null;
            engine.Start(new AudioRequest(Kind, null, input?.Id, destination?.Id, processId,
                micInput?.Id, micInput is not null && microphoneSuppressionAvailable
                    && MicrophoneSuppressionSwitch.IsChecked == true,
                Kind == SourceKind.RecordingDevice ? Math.Max(0, InputChannelBox.SelectedIndex) : 0));
            SetRunning(true);
            SaveSettings();
            Status.Text = checkOnly
                ? "Play guitar and speak into your mic, then select Stop sound check."
                : $"Sending audio to {destination}.";
            // Only a broadcast opens the broadcast window; a mix or sound check stays in this
            // window.
            if (!IsMicrophoneMix) OpenBroadcast();
        }
        catch (Exception ex) { StopBroadcast(); Status.Text = "Couldn’t start audio. " + ex.Message; }
    }

    private void OutputRouteChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateOutputWarning();
        // Only a change in OutputBox affects the spare-output hint.
        if (SpareOutputPanel is not null && sender == OutputBox)
            SpareOutputPanel.Visibility = !IsMicrophoneMix && spareOutput is not null
                && OutputBox.SelectedItem is null ? Visibility.Visible : Visibility.Collapsed;
        UpdateBroadcastAvailability();
    }

    private void BroadcastSourceSelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateBroadcastAvailability();

    private void UpdateBroadcastAvailability()
    {
        if (BroadcastButton is null) return;
        // While the engine runs, no start issue is reported, so the setup badge is hidden.
        var issue = engine.Running ? null : IsMicrophoneMix ? GetMixStartIssue() : GetBroadcastStartIssue();
        UpdateSetupNotification(issue);
        if (IsMicrophoneMix) { UpdateMicrophoneMixAvailability(); return; }
        PressRoutingToolTip.SetStartAvailability(BroadcastButton, issue);
    }

    /// <summary>
    /// Shows or hides the setup badge and puts the issue in the setup button's help text. It
    /// returns early when nothing changed, so the wiggle doesn't restart on every refresh. Any
    /// running animation is cleared before a new one starts. The wiggle runs only when Windows
    /// client-area animation is on: it swings −12°, 12° and −8°, comes back to 0° by 570 ms,
    /// repeats three times, then returns to the base angle.
    /// </summary>
    private void UpdateSetupNotification(string? issue)
    {
        if (SetupNeededBadge is null) return;
        var help = issue ?? "";
        var visibility = issue is null ? Visibility.Collapsed : Visibility.Visible;
        if (SetupNeededBadge.Visibility == visibility
            && AutomationProperties.GetHelpText(OpenSetupButton) == help) return;
        AutomationProperties.SetHelpText(OpenSetupButton, help);
        SetupNeededBadge.Visibility = visibility;
        SetupBadgeRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        if (issue is null || !SystemParameters.ClientAreaAnimation) return;
        var animation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
        {
            RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3),
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
        };
        animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            -12, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
        animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            12, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(280))));
        animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            -8, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(430))));
        animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(570))));
        SetupBadgeRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animation);
    }

    /// <summary>
    /// A broadcast needs a usable guitar source and an output device; both messages are shown
    /// together when both are missing.
    /// </summary>
    private string? GetBroadcastStartIssue()
    {
        var guitarSourceIssue = GetGuitarSourceIssue();
        var destinationIssue = OutputBox.SelectedItem is AudioDevice ? null : "Select a playback device under Output.";
        return CombineIssues(guitarSourceIssue, destinationIssue);
    }

    /// <summary>
    /// Returns the first problem with the guitar source, or null when the test tone is chosen or
    /// the chosen source has what it needs. For ASIO Tap, the message depends on whether any host
    /// was found.
    /// </summary>
    private string? GetGuitarSourceIssue()
    {
        if (SourceBox.SelectedItem is null) return "Choose a guitar source under Input.";
        if (UsesRecordingEndpoint && InputBox.SelectedItem is not AudioDevice)
            return Kind == SourceKind.HardwareLoopback ? "Choose your interface’s loopback device under Device." : "Choose your interface under Device.";
        if (Kind == SourceKind.AsioTap && AsioHostBox.SelectedItem is not AsioTapHost)
            return AsioHostBox.HasItems
                ? "Choose the app under Amp sim or DAW."
                : "In your amp sim or DAW, choose QuariVik ASIO Tap as the audio driver. Then select Refresh Devices.";
        return null;
    }

    /// <summary>
    /// Joins two optional messages with a newline: (null, "B") gives "B", ("A", "B") gives "A\nB",
    /// and two nulls give null.
    /// </summary>
    private static string? CombineIssues(string? first, string? second) => first is null
        ? second : second is null ? first : first + "\n" + second;

    /// <summary>
    /// Looks for a spare digital output only when no output is selected. A COMException is treated
    /// as "none found". The hint stays hidden in mic mode even when a spare output is found.
    /// </summary>
    private void ScanForSpareOutput()
    {
        spareOutput = null;
        SpareOutputPanel.Visibility = Visibility.Collapsed;
        if (OutputBox.SelectedItem is not null || OutputBox.ItemsSource is not IEnumerable<AudioDevice> devices) return;
        try { spareOutput = BroadcastOutput.FindSpareDigitalOutput(devices); }
        catch (COMException) { }
        if (spareOutput is null || IsMicrophoneMix) return;
        SpareOutputHint.Text = "Possible spare output: " + spareOutput.Name
            + ". Test at low volume to see if it plays through speakers or headphones.";
        SpareOutputPanel.Visibility = Visibility.Visible;
    }

    private void SelectSpareOutput(object sender, RoutedEventArgs e)
    {
        // Setting the selection raises OutputRouteChanged, which hides the hint again.
        if (spareOutput is not null) OutputBox.SelectedItem = spareOutput;
    }

    /// <summary>
    /// No warning is shown in mic mode, with no output selected, or when the output is a funnel or
    /// cable device. A stronger warning appears only when a loopback-named recording input is
    /// paired with an output whose name or adapter name contains the interface vendor's name. Any
    /// other direct output gets the milder "you may hear it too" notice.
    /// </summary>
    private void UpdateOutputWarning()
    {
        if (OutputWarning is null) return;
        if (IsMicrophoneMix || OutputBox.SelectedItem is not AudioDevice output
            || BroadcastOutput.IsFunnelDevice(output) || BroadcastOutput.IsCable(output))
        {
            OutputWarning.Text = string.Empty;
            OutputWarning.Visibility = Visibility.Collapsed;
            return;
        }

        bool loopbackHazard = UsesRecordingEndpoint && InputBox.SelectedItem is AudioDevice input
            && input.Name.Contains("loopback", StringComparison.OrdinalIgnoreCase)
            && (output.Name.Contains("Focusrite", StringComparison.OrdinalIgnoreCase)
                || output.AdapterName?.Contains("Focusrite", StringComparison.OrdinalIgnoreCase) == true);
        OutputWarning.Text = loopbackHazard
            ? "This route can cause loud feedback. Choose a different Output or remove Playback from the Focusrite loopback mix."
            : "You may hear the broadcast through this device too. Start at low volume.";
        OutputWarning.Visibility = Visibility.Visible;
    }

    private void StopFeed()
    {
        // Read before it is reset, so the status line can say which kind of run stopped.
        var wasSoundCheck = soundCheckRunning;
        engine.Stop();
        soundCheckRunning = false;
        SetRunning(false);
        Status.Text = wasSoundCheck ? "Sound check stopped." : IsMicrophoneMix ? "Microphone Mix stopped." : "Broadcast stopped.";
        UpdateMeters();
    }

    /// <summary>
    /// Locks the source and device choices while audio runs. The window-layout switches stay usable
    /// during a mix, since a mix opens no broadcast window. Setup is blocked only while a mix or
    /// sound check runs.
    /// </summary>
    private void SetRunning(bool running)
    {
        BroadcastButton.Content = running ? "Stop Broadcast" : "Start Broadcast";
        MixButton.Content = running && !soundCheckRunning ? "Stop Mic Mixing" : "Start Mic Mixing";
        SoundCheckButton.Content = running && soundCheckRunning ? "Stop sound check" : "Test guitar + mic";
        UpdateFeedIndicator(running);
        SourceBox.IsEnabled = InputBox.IsEnabled = InputChannelBox.IsEnabled = OutputBox.IsEnabled
            = RefreshButton.IsEnabled = !running;
        AsioHostBox.IsEnabled = !running; ModeChoices.IsEnabled = MicrophoneBox.IsEnabled = !running;
        NewBroadcastWindowSwitch.IsEnabled = FullScreenSwitch.IsEnabled = !running || IsMicrophoneMix;
        MicrophoneSuppressionSwitch.IsEnabled = microphoneSuppressionAvailable && !running;
        OpenSetupButton.IsEnabled = !IsMicrophoneMix || !running;
        UpdatePreviewPlaybackAvailability();
        UpdateBroadcastAvailability();
    }

    /// <summary>
    /// The label order gives sound check first, then mute, then mode. The lamp is green only when
    /// running and not muted.
    /// </summary>
    private void UpdateFeedIndicator(bool running)
    {
        FeedState.Text = running
            ? soundCheckRunning ? "Sound Check running" : engine.Muted ? "Output muted"
                : IsMicrophoneMix ? "Microphone Mix running" : "Broadcast running" : "Stopped";
        FeedLamp.Fill = running && !engine.Muted ? Brushes.ForestGreen : Brushes.Gray;
    }

    /// <summary>
    /// Called on every timer tick and after start and stop. It updates the output meters, the clip
    /// or limit warning, the per-source meters in mic mode, the signal logo and the diagnostics
    /// text, and then sends the same snapshot to the broadcast window.
    /// </summary>
    private void UpdateMeters()
    {
        var stats = engine.Snapshot();
        UpdateLevel(LeftMeter, LeftLevel, stats.Left);
        UpdateLevel(RightMeter, RightLevel, stats.Right);
        PeakWarning.Text = stats.Clipping ? "CLIP" : stats.Limiting ? "LIMITING" : "";
        if (IsMicrophoneMix)
        {
            UpdateLevel(GuitarCheckMeter, GuitarCheckLevel, stats.Guitar);
            UpdateLevel(MicCheckMeter, MicCheckLevel, stats.Microphone);
        }
        UpdateSignalLogo(Math.Max(stats.Left, stats.Right));
        Diagnostics.Text = engine.Running
            ? $"{stats.Rate:N0} Hz  |  Queue: {stats.QueueMs:F1} ms\n"
            + $"Frames dropped: {stats.Dropped:N0}  |  Filled: {stats.Missing:N0}\n"
            + $"Clipped samples: {stats.Clipped:N0}"
            : "Idle";
        broadcast?.Update(stats, engine.Running, signalLogoLit);
    }

    /// <summary>
    /// Maps −60 to 0 dBFS onto the meter's 0 to 1 range. For example, peak 0.5 gives −6.0 dBFS and
    /// a bar value of 0.9. Peak 0 gives negative infinity, which the clamp turns into 0, and the
    /// readout shows −∞.
    /// </summary>
    private static void UpdateLevel(System.Windows.Controls.ProgressBar meter, TextBlock readout, float peak)
    {
        var db = 20 * Math.Log10(peak);
        meter.Value = Math.Clamp((db + 60) / 60, 0, 1);
        readout.Text = peak > 0 ? $"{db:F1} dBFS" : "−∞ dBFS";
    }

    private bool signalLogoLit;
    private long lastLogoSignal;

    /// <summary>
    /// Lights the logo only for device sources while running, and never for the test tone. It
    /// lights when the peak reaches the higher threshold. Once lit, any peak above the lower
    /// threshold refreshes lastLogoSignal, and the logo stays lit until 150 ms pass with no such
    /// peak, so short dips don't make it flicker. The Tag is written only when the state changes.
    /// </summary>
    private void UpdateSignalLogo(float peak)
    {
        var lit = false;
        if (engine.Running && Kind is SourceKind.AsioTap or SourceKind.RecordingDevice or SourceKind.HardwareLoopback)
        {
            var now = Environment.TickCount64;
            if (peak >= (signalLogoLit ? 0.00251f : 0.00562f)) lastLogoSignal = now;
            lit = peak >= 0.00562f || (signalLogoLit && now - lastLogoSignal < 150);
        }
        if (signalLogoLit == lit) return;
        signalLogoLit = lit;
        SignalLogo.Tag = lit;
    }

    /// <summary>
    /// Stored in the user's local application data folder, under a QuariVik subfolder.
    /// </summary>
    private readonly string settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuariVik", "settings.json");

    /// <summary>
    /// Applies the saved choices to lists that are already loaded. A saved direct-guitar source
    /// whose input is loopback-named is reopened as hardware loopback. Numeric values are clamped
    /// to the slider ranges. A saved output that is no longer present keeps the current selection.
    /// Microphone mix is applied last. Any failure is shown in the status line, and the choices set
    /// before it stay in place.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(settingsPath)) return;
            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath));
            if (settings is null) return;
            var input = (InputBox.ItemsSource as IEnumerable<AudioDevice>)?.FirstOrDefault(d => d.Id == settings.Input);
            var kind = settings.Kind == SourceKind.RecordingDevice && input is not null && IsLoopback(input)
                ? SourceKind.HardwareLoopback
                : settings.Kind;
            SelectSource(kind);
            if (input is not null) InputBox.SelectedItem = input;
            if (settings.Output is not null)
                if (OutputBox.ItemsSource is IEnumerable<AudioDevice> devices)
                    OutputBox.SelectedItem = devices.FirstOrDefault(d => d.Id == settings.Output) ?? OutputBox.SelectedItem;
            GainSlider.Value = Math.Clamp(settings.Gain, 0, 1);
            InputChannelBox.SelectedIndex = Math.Clamp(settings.InputChannel, 0, 2);
            OutputChannelsBox.SelectedIndex = settings.Mono ? 1 : 0;
            NewBroadcastWindowSwitch.IsChecked = !settings.SingleWindow;
            FullScreenSwitch.IsChecked = settings.FullScreen;
            if (settings.Microphone is not null && MicrophoneBox.ItemsSource is IEnumerable<AudioDevice> microphones)
                MicrophoneBox.SelectedItem = microphones.FirstOrDefault(device => device.Id == settings.Microphone);
            MicrophoneGainSlider.Value = Math.Clamp(settings.MicrophoneGain, 0, 1);
            GuitarGainSlider.Value = Math.Clamp(settings.GuitarGain, 0, 2);
            LimiterSwitch.IsChecked = settings.Limiter;
            GateThresholdSlider.Value = Math.Clamp(settings.GateThreshold, -70, -20);
            MicrophoneGateSwitch.IsChecked = settings.MicrophoneGate;
            MicrophoneSuppressionSwitch.IsChecked = settings.MicrophoneNoiseSuppression;
            if (settings.PreviewOutput is not null
                && PreviewOutputBox.ItemsSource is IEnumerable<AudioDevice> previewOutputs)
                PreviewOutputBox.SelectedItem = previewOutputs.FirstOrDefault(device => device.Id == settings.PreviewOutput);
            if (settings.MicrophoneMix) MicrophoneModeButton.IsChecked = true;
        }
        catch (Exception ex) { Status.Text = "Settings could not be loaded: " + ex.Message; }
    }

    /// <summary>
    /// Falls back to the first source when the saved kind is not in the list.
    /// </summary>
    internal void SelectSource(SourceKind kind) =>
        SourceBox.SelectedItem = ((IEnumerable<SourceChoice>)SourceBox.ItemsSource).FirstOrDefault(choice => choice.Kind == kind)
            ?? SourceBox.Items[0];

    /// <summary>
    /// Writes every current choice to the settings file, creating the folder if needed. Mono and
    /// limiter are read from the engine, not from their controls. Any exception is caught so a
    /// failed write never interrupts the start or close that called it.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            var settings = new Settings(Kind, (InputBox.SelectedItem as AudioDevice)?.Id,
                (OutputBox.SelectedItem as AudioDevice)?.Id, GainSlider.Value, engine.Mono,
                SingleWindow: !UseSeparateBroadcastWindow, FullScreen: FullScreenSwitch.IsChecked == true,
                MicrophoneMix: IsMicrophoneMix, Microphone: (MicrophoneBox.SelectedItem as AudioDevice)?.Id,
                MicrophoneGain: MicrophoneGainSlider.Value, MicrophoneGate: MicrophoneGateSwitch.IsChecked == true,
                GateThreshold: GateThresholdSlider.Value, PreviewOutput: (PreviewOutputBox.SelectedItem as AudioDevice)?.Id,
                MicrophoneNoiseSuppression: MicrophoneSuppressionSwitch.IsChecked == true,
                InputChannel: Math.Max(0, InputChannelBox.SelectedIndex), GuitarGain: GuitarGainSlider.Value,
                Limiter: engine.LimiterEnabled);
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Saved fields missing from an older file take these parameter defaults when System.Text.Json
    /// builds the record through its constructor.
    /// </summary>
    private record Settings(SourceKind Kind, string? Input, string? Output, double Gain,
        bool Mono = false, bool SingleWindow = false, bool FullScreen = false, bool MicrophoneMix = false, string? Microphone = null,
        double MicrophoneGain = 1, bool MicrophoneGate = false, double GateThreshold = -45, string? PreviewOutput = null,
        bool MicrophoneNoiseSuppression = false, int InputChannel = 0, double GuitarGain = 1, bool Limiter = false);

    /// <summary>
    /// ToString returns the label, which is the text the source box shows.
    /// </summary>
    private record SourceChoice(SourceKind Kind, string Label) { public override string ToString() => Label; }
}
