/*
 * Hosts the broadcast feed and keeps up to three borderless companion windows aligned with
 * BroadcastSurface: a toolbar, a local title bar and an optional controls overlay. Moves, state
 * and DPI changes, surface resizes and waveform visibility changes all funnel into
 * PositionOverlays, which re-anchors whichever companions exist. Full-screen mode is tracked only
 * by windowedState; entering it hides the title bar, and leaving it restores the saved window
 * state. The toolbar is hidden while the controls overlay is shown and comes back when it is
 * hidden. Update redraws the status texts and the waveform line from audio statistics.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuariVik.Desktop;

public partial class BroadcastWindow : Window
{
  /// <summary>
  /// Height of the local title bar, also used as the offset that places it above the surface.
  /// </summary>
  internal const double TitleBarHeight = 42;

  /// <summary>
  /// Set only after TryExclude succeeded and cleared by the caption's Closed handler, so
  /// OpenOverlays can build a new one.
  /// </summary>
  private Window? localCaption;
  /// <summary>
  /// Non-null exactly while full screen; it holds the state to restore on exit.
  /// </summary>
  private WindowState? windowedState;
  private BroadcastToolbar? toolbar;
  /// <summary>
  /// Set by TryAttachControls and cleared by DetachControls; its presence switches the toolbar into
  /// single-window mode.
  /// </summary>
  private BroadcastControlsOverlay? controlsOverlay;

  internal MainWindow? ControlsWindow { get; set; }

  public BroadcastWindow()
  {
    InitializeComponent();

    Loaded += (_, _) => OpenOverlays();
    LocationChanged += (_, _) => PositionOverlays();
    StateChanged += (_, _) => PositionOverlays();
    DpiChanged += (_, _) => PositionOverlays();
    BroadcastSurface.SizeChanged += (_, _) => PositionOverlays();
    // Deferred to Loaded priority so the positions are recomputed after layout has reacted to the
    // waveform's new visibility.
    Waveform.IsVisibleChanged += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(PositionOverlays));
  }

  private void OpenOverlays()
  {
    OpenToolbar();
    // The toolbar is opened first, and again on every load if none exists; the caption is built
    // only once while one is alive.
    if (localCaption is not null) return;

    var caption = new Window
    {
      Owner = this,
      Title = "QuariVik - Local title bar",
      Width = BroadcastSurface.ActualWidth,
      Height = TitleBarHeight,
      WindowStyle = WindowStyle.None,
      ResizeMode = ResizeMode.NoResize,
      ShowInTaskbar = false,
      ShowActivated = false,
      Background = (Brush)FindResource("PressInk"),
      Content = new PressTitleBar { DataContext = this }
    };
    // A caption that cannot be excluded is discarded, and the window then runs without a local
    // title bar.
    if (!BroadcastOverlay.TryExclude(caption))
    {
      caption.Close();
      return;
    }

    caption.MouseLeftButtonDown += DragFromCaption;
    caption.MouseRightButtonUp += (_, e) =>
    {
      // ShowSystemMenu takes logical screen units and scales them by this window's DPI, so the
      // physical point from PointToScreen is scaled back first.
      var screen = caption.PointToScreen(e.GetPosition(caption));
      var dpi = VisualTreeHelper.GetDpi(this);
      SystemCommands.ShowSystemMenu(this, new Point(screen.X / dpi.DpiScaleX, screen.Y / dpi.DpiScaleY));
    };
    // F11 and Escape also work while the caption has focus.
    caption.PreviewKeyDown += BroadcastKeyDown;
    caption.Closed += (_, _) => localCaption = null;
    localCaption = caption;

    PositionOverlays();
  }

  private void PositionOverlays()
  {
    // Skipped while minimized or before the surface is connected to a presentation source, when
    // screen conversions would have nothing to map against.
    if (WindowState == WindowState.Minimized || PresentationSource.FromVisual(BroadcastSurface) is null) return;

    toolbar?.PositionOver(BroadcastSurface);
    if (controlsOverlay is not null && controlsOverlay.IsVisible) PositionLocalControls(controlsOverlay);

    if (localCaption is not { } caption) return;

    if (windowedState is not null)
    {
      caption.Hide();
      return;
    }

    // The caption goes 42 units above the surface only if that point is still inside the monitor's
    // work area; otherwise it overlays the surface's top edge at y = 0.
    var fitsAboveMonitor = TryGetMonitorInfo(out var monitor) && BroadcastSurface.PointToScreen(new Point(0, -TitleBarHeight)).Y >= monitor.rcWork.top;
    var captionBounds = new Rect(0, fitsAboveMonitor ? -TitleBarHeight : 0, BroadcastSurface.ActualWidth, TitleBarHeight);
    BroadcastOverlay.Position(caption, BroadcastSurface, captionBounds);
    if (caption.IsVisible) return;

    // Positioned again after Show, so the first appearance also gets the computed bounds.
    caption.Show();
    BroadcastOverlay.Position(caption, BroadcastSurface, captionBounds);
  }

  private bool TryGetMonitorInfo(out MONITORINFO info)
  {
    // The nearest monitor is used, so a window lying off every monitor still gets one.
    var monitor = PInvoke.MonitorFromWindow((HWND)new System.Windows.Interop.WindowInteropHelper(this).Handle, MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST);
    // cbSize must be filled in before GetMonitorInfo reads into the struct.
    info = new MONITORINFO { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
    return PInvoke.GetMonitorInfo(monitor, ref info);
  }

  private void DragFromCaption(object sender, MouseButtonEventArgs e)
  {
    if (e.ClickCount == 2)
    {
      // A double click toggles between Maximized and Normal; SetCurrentValue leaves any binding on
      // WindowState in place.
      SetCurrentValue(WindowStateProperty, WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
    }
    else
    {
      var caption = (Window)sender;
      var screen = caption.PointToScreen(e.GetPosition(caption));
      // Packs X into the low 16 bits and Y into the high 16 bits; screen point (300, 20) becomes
      // 0x0014012C.
      var screenPoint = unchecked((nint)(((int)screen.X & 0xffff) | (((int)screen.Y & 0xffff) << 16)));
      var handle = (HWND)new System.Windows.Interop.WindowInteropHelper(this).Handle;
      // The caption's mouse capture is released before the message goes to the broadcast window's
      // own handle, not the caption's.
      PInvoke.ReleaseCapture();
      PInvoke.SendMessage(handle, 0xa1, (WPARAM)(nuint)2, (LPARAM)screenPoint);
    }
    e.Handled = true;
  }

  private void OpenToolbar()
  {
    if (toolbar is not null) return;
    var next = new BroadcastToolbar(this);
    if (ControlsWindow is { } controls) next.BindControls(controls);
    // Single-window mode is on whenever a controls overlay is attached at that moment.
    next.SetSingleWindow(controlsOverlay is not null);
    if (!next.TryShowOver(BroadcastSurface))
    {
      next.Close();
      return;
    }

    next.PreviewKeyDown += BroadcastKeyDown;
    next.Closed += (_, _) => toolbar = null;
    toolbar = next;
  }

  internal event EventHandler? ControlsRequested;

  internal void ShowControls()
  {
    SetFullScreen(false);
    // Full screen is left before listeners are told that controls were requested.
    ControlsRequested?.Invoke(this, EventArgs.Empty);
  }

  internal bool TryAttachControls(BroadcastControlsOverlay overlay)
  {
    // The overlay is stored only if it could be excluded; otherwise the caller gets false and
    // nothing changes.
    if (!BroadcastOverlay.TryExclude(overlay)) return false;

    controlsOverlay = overlay;
    toolbar?.SetSingleWindow(true);
    return true;
  }

  internal void ShowLocalControls()
  {
    // Does nothing until TryAttachControls has stored an overlay.
    if (controlsOverlay is not { } overlay) return;

    // Positioned before and after Show; the overlay then takes focus while the toolbar stays
    // hidden.
    PositionLocalControls(overlay);
    toolbar?.Hide();
    overlay.Show();
    PositionLocalControls(overlay);
    overlay.Activate();
  }

  internal void HideLocalControls()
  {
    if (controlsOverlay is not { IsVisible: true } overlay) return;

    overlay.Hide();
    toolbar?.Show();
    PositionOverlays();
    Activate();
  }

  internal void DetachControls()
  {
    // Hiding first brings the toolbar back before the overlay reference is dropped.
    HideLocalControls();
    controlsOverlay = null;
    toolbar?.SetSingleWindow(false);
  }

  private void PositionLocalControls(BroadcastControlsOverlay overlay)
  {
    var surface = BroadcastSurface;
    // Starts centred on the surface: with a 1280x720 surface and a 400x300 overlay, left = 440 and
    // top = 210.
    var left = (surface.ActualWidth - overlay.Width) / 2;
    var top = (surface.ActualHeight - overlay.Height) / 2;

    if (TryGetMonitorInfo(out var monitor))
    {
      var min = surface.PointFromScreen(new Point(monitor.rcWork.left, monitor.rcWork.top));
      var max = surface.PointFromScreen(new Point(monitor.rcWork.right, monitor.rcWork.bottom));
      // The work area, converted to surface coordinates, clamps the box; Math.Max keeps the upper
      // bound from falling below the lower one, which would make Math.Clamp throw when the overlay
      // is larger than the work area.
      left = Math.Clamp(left, min.X, Math.Max(min.X, max.X - overlay.Width));
      top = Math.Clamp(top, min.Y, Math.Max(min.Y, max.Y - overlay.Height));
    }

    BroadcastOverlay.Position(overlay, surface, new Rect(left, top, overlay.Width, overlay.Height));
  }

  internal void ToggleFullScreen() => SetFullScreen(windowedState is null);

  internal bool IsFullScreen => windowedState is not null;

  /// <summary>
  /// True only while this window is active and the controls overlay is not showing; a missing
  /// overlay counts as not showing.
  /// </summary>
  internal bool IsFeedActive => IsActive && controlsOverlay?.IsVisible != true;

  internal event EventHandler? FullScreenChanged;

  private void BroadcastKeyDown(object sender, KeyEventArgs e)
  {
    // Auto-repeat is ignored so that holding F11 does not toggle repeatedly.
    if (e.IsRepeat) return;

    if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; }
    else if (e.Key == Key.Escape && windowedState is not null) { SetFullScreen(false); e.Handled = true; }
  }

  internal void SetFullScreen(bool fullScreen)
  {
    if (IsFullScreen == fullScreen) return;

    if (fullScreen)
    {
      // A minimized window is remembered as Normal so that leaving full screen brings it back on
      // screen.
      windowedState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
      // Passing through Normal makes the later Maximized a real state change even if the window
      // was already maximized, so it is applied with NoResize in effect.
      WindowState = WindowState.Normal;
      ResizeMode = ResizeMode.NoResize;
      WindowState = WindowState.Maximized;
    }
    else
    {
      WindowState = WindowState.Normal;
      ResizeMode = ResizeMode.CanResize;
      WindowState = windowedState!.Value;
      // Cleared last, because IsFullScreen reads this field and the value was needed for the
      // restore above.
      windowedState = null;
    }

    toolbar?.SetFullScreen(fullScreen);
    PositionOverlays();
    FullScreenChanged?.Invoke(this, EventArgs.Empty);
  }

  internal void ShowCameraFrame(ImageSource frame)
  {
    // Receiving the same image source again changes nothing and skips the visibility updates.
    if (CameraPreview.Source == frame) return;

    CameraPreview.Source = frame;
    VideoSurface.Visibility = Visibility.Visible;
    AudioVisual.Visibility = Visibility.Collapsed;
  }

  internal void HideCamera()
  {
    VideoSurface.Visibility = Visibility.Collapsed;
    CameraPreview.Source = null;
    AudioVisual.Visibility = Visibility.Visible;
  }

  public void Update(AudioStats stats, bool running, bool signalActive)
  {
    SignalLogo.Tag = signalActive;
    LiveText.Text = running ? "● Broadcast running" : "Audio stopped";
    LiveText.Foreground = running ? Brushes.DarkGreen : (Brush)FindResource("PressMuted");
    // The rate is shown in kHz with up to two decimals: 48000 gives "48 kHz" and 44100 gives "44.1
    // kHz".
    BroadcastFormat.Text = running ? $"{stats.Rate / 1000.0:0.##} kHz" : string.Empty;

    // The waveform is rebuilt only while the audio view is visible, not while the camera is shown.
    if (AudioVisual.Visibility != Visibility.Visible) return;

    var points = new PointCollection(stats.Wave.Length);
    for (var i = 0; i < stats.Wave.Length; i++)
    {
      // Samples are spread over 600 units of width and mapped so that 1 gives y = 4, 0 gives 65
      // and -1 gives 126; with 301 samples, i = 150 lands at x = 300, and a single sample sits at
      // x = 0.
      points.Add(new Point(i * 600.0 / Math.Max(1, stats.Wave.Length - 1), 65 - Math.Clamp(stats.Wave[i], -1, 1) * 61));
    }
    WaveLine.Points = points;
  }
}
