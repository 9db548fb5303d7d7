using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MyRGB.App.Controls;

/// <summary>
/// Draws a rolling sample history as a line with a soft fill, like a miniature CPU/GPU graph.
/// </summary>
public sealed class Sparkline : Control
{
    public static readonly StyledProperty<float[]?> ValuesProperty =
        AvaloniaProperty.Register<Sparkline, float[]?>(nameof(Values));

    public static readonly StyledProperty<Color> ColorProperty =
        AvaloniaProperty.Register<Sparkline, Color>(nameof(Color), Color.FromRgb(86, 219, 143));

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<Sparkline, double>(nameof(Minimum));

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<Sparkline, double>(nameof(Maximum));

    // Kept at sensor-history length (300) so the spacing stays the same however many samples arrived.
    private const int SensorHubLength = 300;

    static Sparkline()
    {
        AffectsRender<Sparkline>(ValuesProperty, ColorProperty, MinimumProperty, MaximumProperty);
    }

    public float[]? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Color Color
    {
        get => GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public override void Render(DrawingContext ctx)
    {
        var values = Values;
        var size = Bounds.Size;
        // Fewer than two samples cannot form a line.
        if (values == null || values.Length < 2 || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        // The sample that just arrived always hugs the right edge; while the window is filling up
        // the empty space sits at the left rather than the whole line re-spacing every tick.
        double step = size.Width / (double)(SensorHubLength - 1);
        // With more than 300 samples the offset goes negative and the oldest points fall off the
        // left edge; with 2 samples the line spans only the last step. Example: width 299 gives
        // step 1, so 100 samples start at x 200.
        double offset = size.Width - (values.Length - 1) * step;

        double min = Minimum;
        double max = Maximum;
        // Leaving both bounds at their default of zero selects autoscaling.
        if (max <= min)
        {
            // No scale given, so autoscale — mostly for the clock-speed sparklines, whose window can
            // sit perfectly flat. The floor still applies, so a flat 0 just draws a flat line rather
            // than spanning the whole card.
            var real = values.Where(v => !float.IsNaN(v)).ToArray();
            // An all-NaN window draws nothing rather than producing an undefined scale.
            if (real.Length == 0)
            {
                return;
            }

            // Minimum still acts as a floor, so readings below it pull the scale down rather than
            // clipping.
            min = Math.Min(Minimum, real.Min());
            // Headroom of 15% above the peak, and at least one unit of range so a flat window
            // never divides by zero. Example: samples 10..40 with Minimum 0 give a range of 0 to
            // 46.
            max = Math.Max(real.Max() * 1.15, min + 1);
        }

        Point At(int i)
        {
            // Inset by a pixel top and bottom so the 1.6 pen is not cut off at either extreme;
            // out-of-range values are clamped to the edges.
            double y = size.Height - 1 - Math.Clamp((values[i] - min) / (max - min), 0.0, 1.0) * (size.Height - 2);
            return new Point(offset + i * step, y);
        }

        // The window's oldest samples can be NaN (not filled yet). Breaks the trace into separate
        // segments instead of drawing through them, which would leave a jump spanning the gap.
        void CloseSegment(StreamGeometryContext wing, int last)
        {
            wing.LineTo(new Point(At(last).X, size.Height));
            wing.EndFigure(isClosed: true);
        }

        var line = new StreamGeometry();
        var area = new StreamGeometry();

        using (var l = line.Open())
        using (var a = area.Open())
        {
            bool open = false;
            for (int i = 0; i < values.Length; i++)
            {
                if (float.IsNaN(values[i]))
                {
                    if (open)
                    {
                        // Closes at the last real sample, not at the NaN, so the fill ends exactly
                        // under the line.
                        CloseSegment(a, i - 1);
                        l.EndFigure(false);
                        open = false;
                    }
                    continue;
                }

                var p = At(i);
                if (!open)
                {
                    l.BeginFigure(p, false);
                    // Each fill figure starts on the bottom edge below its first point, so every
                    // segment closes down to the baseline on its own.
                    a.BeginFigure(new Point(p.X, size.Height), true);
                    a.LineTo(p);
                    open = true;
                }
                else
                {
                    l.LineTo(p);
                    a.LineTo(p);
                }
            }

            if (open)
            {
                CloseSegment(a, values.Length - 1);
                l.EndFigure(false);
            }
        }

        var colour = Color;
        var fill = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
        };
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(90, colour.R, colour.G, colour.B), 0));
        // Keep the gradient only as opacity, fading out from the line colour itself rather than
        // through transparent black.
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(0, colour.R, colour.G, colour.B), 1));

        // Fill goes first so the line is drawn on top of it.
        ctx.DrawGeometry(fill, null, area);
        ctx.DrawGeometry(null, new Pen(new SolidColorBrush(colour), 1.6), line);
    }
}
