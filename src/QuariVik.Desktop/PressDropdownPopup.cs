/*
 * Stops a combo box's dropdown from opening in the broadcast controls overlay unless its popup
 * window can be excluded through BroadcastOverlay.TryExclude; if not, the owner's dropdown is
 * closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;

namespace QuariVik.Desktop;

public sealed class PressDropdownPopup : Popup
{
    protected override void OnOpened(EventArgs e)
    {
        if (TemplatedParent is ComboBox owner && Window.GetWindow(owner) is BroadcastControlsOverlay &&
            (PresentationSource.FromVisual((Visual)Child) is not HwndSource popup ||
             !BroadcastOverlay.TryExclude(popup.Handle)))
        {
            owner.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
            return;
        }
        base.OnOpened(e);
    }
}
