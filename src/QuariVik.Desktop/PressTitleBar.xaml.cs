/*
 * Code-behind for a custom caption bar whose buttons act on the window set as its DataContext:
 * minimize, maximize or restore, close, and the system menu. It also publishes the inset a
 * maximized window needs so content is not hidden under the border Windows pushes off-screen. An
 * attached Actions property lets other elements supply an element to it.
 */
using Windows.Win32;
using Windows.Win32.UI.WindowsAndMessaging;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuariVik.Desktop;

public partial class PressTitleBar : UserControl
{
    public const double CaptionHeight = 36;
    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.RegisterAttached(
            "Actions",
            typeof(FrameworkElement),
            typeof(PressTitleBar));

    public PressTitleBar()
    {
        InitializeComponent();
    }

    public static FrameworkElement? GetActions(DependencyObject element)
    {
        return (FrameworkElement?)element.GetValue(ActionsProperty);
    }

    public static void SetActions(DependencyObject element, FrameworkElement? value)
    {
        element.SetValue(ActionsProperty, value);
    }

    /// <summary>
    /// The DataContext must be the owning Window; any other value makes the cast throw.
    /// </summary>
    Window CaptionWindow => (Window)DataContext;

    public static Thickness MaximizedInset { get; } = GetMaximizedInset();

    public static double MaximizedCaptionHeight => CaptionHeight + MaximizedInset.Top;

    /// <summary>
    /// Computed once when the type is first used, at 96 DPI, so the result is in WPF
    /// device-independent units; each side is the resize frame plus the padded border.
    /// </summary>
    static Thickness GetMaximizedInset()
    {
        // GetSystemMetricsForDpi needs Windows 10 build 14393, so older systems fall back to WPF's
        // resize border thickness.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 14393, 0))
            return SystemParameters.WindowResizeBorderThickness;
        int padding = PInvoke.GetSystemMetricsForDpi(
            SYSTEM_METRICS_INDEX.SM_CXPADDEDBORDER, 96);
        int horizontal = PInvoke.GetSystemMetricsForDpi(
            SYSTEM_METRICS_INDEX.SM_CXFRAME, 96) + padding;
        int vertical = PInvoke.GetSystemMetricsForDpi(
            SYSTEM_METRICS_INDEX.SM_CYFRAME, 96) + padding;
        return new Thickness(horizontal, vertical, horizontal, vertical);
    }

    void MinimizeWindow(object sender, RoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(CaptionWindow);
    }

    void ToggleMaximize(object sender, RoutedEventArgs e)
    {
        var window = CaptionWindow;
        // Windows that cannot be resized ignore the maximize button.
        if (window.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize)
            return;
        if (window.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(window);
        else SystemCommands.MaximizeWindow(window);
    }

    void CloseWindow(object sender, RoutedEventArgs e)
    {
        SystemCommands.CloseWindow(CaptionWindow);
    }

    void ShowWindowMenu(object sender, RoutedEventArgs e)
    {
        // The menu opens at the bottom-left corner of the button. ShowSystemMenu takes logical
        // screen units, so the physical point is scaled back by the window's DPI.
        var point = SystemMenuButton.PointToScreen(
            new Point(0, SystemMenuButton.ActualHeight));
        var dpi = VisualTreeHelper.GetDpi(CaptionWindow);
        SystemCommands.ShowSystemMenu(CaptionWindow, new Point(point.X / dpi.DpiScaleX, point.Y / dpi.DpiScaleY));
    }
}
