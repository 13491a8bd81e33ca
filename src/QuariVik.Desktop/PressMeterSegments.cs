/*
 * Draws the 32-cell level meter from cell images looked up in resources once, on first render.
 */
using System.Windows;
using System.Windows.Media;

namespace QuariVik.Desktop;

/// <summary>A gapped 32-segment meter over -60..0 dB: green below -12 dB, five amber, two red.</summary>
sealed class PressMeterSegments : FrameworkElement
{
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level), typeof(double), typeof(PressMeterSegments),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    ImageSource? green, yellow, red, unlit;

    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        green ??= (ImageSource)FindResource("Inkmetercellgreen");
        yellow ??= (ImageSource)FindResource("Inkmetercellyellow");
        red ??= (ImageSource)FindResource("Inkmetercellred");
        unlit ??= (ImageSource)FindResource("Inkmetercellunlit");
        double pitch = ActualWidth / 32.0;
        // One unit less than the pitch leaves the gap between cells.
        double width = Math.Max(0, pitch - 1);
        // Level is a 0..1 fraction, not dB, and rounds up: 0.5 lights 16 cells, and any positive
        // level lights at least one.
        int lit = (int)Math.Ceiling(Math.Clamp(Level, 0, 1) * 32);
        for (int index = 0; index < 32; index++)
        {
            // Each cell is colored by its top edge in 1.875 dB steps: cells 25-29 reach -12 dB or
            // more, and cells 30-31 reach -3 dB or more.
            double db = -60 + (index + 1) * 60.0 / 32;
            var color = db >= -3 ? red : db >= -12 ? yellow : green;
            drawingContext.DrawImage(index < lit ? color : unlit, new Rect(index * pitch, 0, width, ActualHeight));
        }
    }
}
