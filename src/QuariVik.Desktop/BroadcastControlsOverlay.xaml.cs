using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace QuariVik.Desktop;

public partial class BroadcastControlsOverlay : Window {
    internal BroadcastControlsOverlay(BroadcastWindow owner) {
        InitializeComponent();
        Owner = owner;
    }

    // While it holds the controls, closing hides them instead of closing the window.
    protected override void OnClosing(CancelEventArgs e) {
        base.OnClosing(e);
        // With no content there is nothing to hide, so the window is allowed to close.
        if (ControlsPanel.Content is null) {
            return;
        }
        e.Cancel = true;
        // Hiding is deferred until after the closing event has finished.
        Dispatcher.BeginInvoke(((BroadcastWindow)Owner).HideLocalControls);
    }
}
