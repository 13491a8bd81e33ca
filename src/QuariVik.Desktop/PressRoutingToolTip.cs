using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;

namespace QuariVik.Desktop;

/// <summary>
/// Shows why a start button is disabled: the reason appears in a tool tip above the button
/// and in AutomationProperties.HelpText for keyboard and screen-reader users.
/// </summary>
sealed class PressRoutingToolTip : ToolTip
{
    PressRoutingToolTip(Button owner)
    {
        PlacementTarget = owner;
        Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        Style = (Style)owner.FindResource("PressRoutingToolTip");
        // Exclusion is attempted each time the tip opens, because its window may be recreated.
        Opened += (_, _) =>
        {
            if (Window.GetWindow(owner) is not BroadcastControlsOverlay)
                return;
            // A ToolTip is its own window, so it is excluded separately; if that fails it is hidden.
            if (PresentationSource.FromVisual(this) is not HwndSource source ||
                !BroadcastOverlay.TryExclude(source.Handle)) Opacity = 0;
        };
        // Restores visibility for later openings, including in windows outside the overlay.
        Closed += (_, _) => Opacity = 1;
    }

    internal static void SetStartAvailability(Button button, string? issue)
    {
        // HelpText is cleared to an empty string rather than left holding a stale reason.
        button.IsEnabled = issue is null;
        AutomationProperties.SetHelpText(button, issue ?? "");
        if (issue is null)
        {
            button.ToolTip = null;
            return;
        }
        // An existing tip is reused so only its text changes while the button keeps one tool tip.
        if (button.ToolTip is not PressRoutingToolTip tip)
            button.ToolTip = tip = new PressRoutingToolTip(button);
        tip.Content = issue;
    }
}
