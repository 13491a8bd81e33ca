/*
 * Floats a compact copy of the main window's output and camera controls over the broadcast
 * surface. BindControls ties each toolbar control to its MainWindow counterpart, and the click
 * handlers forward to the broadcast window's current ControlsWindow, doing nothing when there is
 * none. TryShowOver excludes the window from capture before it is first shown, then places it
 * above the waveform.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace QuariVik.Desktop;

public partial class BroadcastToolbar : Window {
    private readonly BroadcastWindow broadcast;
    internal BroadcastToolbar(BroadcastWindow broadcast) {
        this.broadcast = broadcast;
        InitializeComponent();
        Owner = broadcast;
    }

    internal void BindControls(MainWindow controls) {
        GainSlider.Style = (Style)controls.FindResource("PrintGainSlider");
        // Two-way binding with PropertyChanged pushes every drag back to the main slider at once,
        // so both sliders always show the same gain.
        GainSlider.SetBinding(Slider.ValueProperty, new Binding(nameof(Slider.Value)) {
            Source = controls.GainSlider,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        GainReadout.SetBinding(TextBlock.TextProperty, new Binding(nameof(TextBlock.Text)) { Source = controls.GainText });
        MuteButton.SetBinding(ContentProperty, new Binding(nameof(Content)) { Source = controls.MuteButton });
        ChannelsButton.SetBinding(ContentProperty, new Binding("SelectedItem.Content") {
            Source = controls.OutputChannelsBox
        });
        // The camera switch has no binding of its own. It is recomputed whenever either main
        // camera button changes its enabled state, and the handlers are detached on Closed so
        // those buttons stop calling into a closed toolbar.
        controls.StartCameraButton.IsEnabledChanged += CameraAvailabilityChanged;
        controls.StopCameraButton.IsEnabledChanged += CameraAvailabilityChanged;
        Closed += (_, _) => {
            controls.StartCameraButton.IsEnabledChanged -= CameraAvailabilityChanged;
            controls.StopCameraButton.IsEnabledChanged -= CameraAvailabilityChanged;
        };
        UpdateCameraSwitch(controls);
    }

    private void CameraAvailabilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
        if (broadcast.ControlsWindow is { } controls) {
            UpdateCameraSwitch(controls);
        }
    }

    /// <summary>
    /// An enabled Stop button is read as the camera running, so it drives the check mark. The
    /// switch stays usable if either button is enabled, and the tooltip picks one of three texts
    /// from those two states.
    /// </summary>
    private void UpdateCameraSwitch(MainWindow controls) {
        var enabled = controls.StopCameraButton.IsEnabled;
        CameraSwitch.IsChecked = enabled;
        CameraSwitch.IsEnabled = enabled || controls.StartCameraButton.IsEnabled;
        CameraSwitch.ToolTip = enabled
            ? "Turn camera off"
            : CameraSwitch.IsEnabled ? "Turn camera on" : "Check the camera on the Controls screen.";
    }

    internal bool TryShowOver(FrameworkElement surface) {
        if (!BroadcastOverlay.TryExclude(this)) {
            return false;
        }
        // Placing the window before Show keeps it from first appearing at a default spot, and
        // placing it again after Show reapplies the rectangle once it is visible. If capture
        // exclusion fails, the toolbar is not shown and the method returns false.
        PositionOver(surface);
        Show();
        PositionOver(surface);
        return true;
    }
    internal void PositionOver(FrameworkElement surface) {
        double bottom;
        // The toolbar sits 12 units above the waveform when the waveform is laid out, otherwise 12
        // above the surface bottom, and always 12 in from the right edge. For example, a 1280 by
        // 720 surface, a 400 by 60 toolbar and a waveform top at 600 give bottom 588 and a
        // rectangle at x 868, y 528. Math.Max keeps y at 12 or below it never goes.
        if (broadcast.Waveform.IsVisible && broadcast.Waveform.IsArrangeValid) {
            var point = broadcast.Waveform.TranslatePoint(new Point(), surface);
            bottom = point.Y - 12;
        } else {
            bottom = surface.ActualHeight - 12;
        }
        BroadcastOverlay.Position(this, surface, new Rect(
            surface.ActualWidth - 12 - Width, Math.Max(12, bottom - Height), Width, Height));
    }
    internal void SetFullScreen(bool fullScreen) {
        FullScreenButton.Content = fullScreen ? "Windowed" : "Full screen";
        System.Windows.Automation.AutomationProperties.SetName(
            FullScreenButton, fullScreen ? "Exit full screen" : "Full screen");
    }
    internal void SetSingleWindow(bool singleWindow) {
        ControlsButton.Content = singleWindow ? "Back" : "Controls";
        System.Windows.Automation.AutomationProperties.SetName(
            ControlsButton, singleWindow ? "Back to controls" : "Controls");
    }
    private void ToggleFullScreen(object sender, RoutedEventArgs e) => broadcast.ToggleFullScreen();
    private void OpenControls(object sender, RoutedEventArgs e) => broadcast.ShowControls();
    private void ToggleMute(object sender, RoutedEventArgs e) =>
        broadcast.ControlsWindow?.ToggleOutputMute();
    private void ToggleChannels(object sender, RoutedEventArgs e) {
        if (broadcast.ControlsWindow is not { } controls) {
            return;
        }
        // This flips between the first two entries, and any other selection goes to index 0.
        controls.OutputChannelsBox.SelectedIndex = controls.OutputChannelsBox.SelectedIndex == 0 ? 1 : 0;
    }
    private async void ToggleCamera(object sender, RoutedEventArgs e) {
        if (broadcast.ControlsWindow is not { } controls) {
            return;
        }
        // Refreshing after the await shows whatever state the toggle left behind, even if no
        // enabled-state event fired.
        await controls.ToggleCameraPreviewAsync();
        UpdateCameraSwitch(controls);
    }
}
