using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using MyRGB.Core.Sensors;

namespace MyRGB.App.Controls;

/// <summary>
/// A fan curve, temperature across and fan speed up. Points drag, a double-click adds one and a
/// right-click removes one; the current temperature shows as a line.
/// </summary>
public sealed class FanCurveChart : Control
{
    private const double MinTemp = 20, MaxTemp = 100, Pad = 28;
    private static readonly IPen Grid = new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 1);
    private static readonly IPen Line = new Pen(new SolidColorBrush(Color.FromRgb(91, 233, 208)), 2);
    private static readonly IPen Now = new Pen(new SolidColorBrush(Color.FromRgb(252, 180, 66)), 1, new DashStyle([4, 3], 0));
    private static readonly IBrush Dot = new SolidColorBrush(Color.FromRgb(132, 120, 255));
    private static readonly IBrush Ink = new SolidColorBrush(Color.FromRgb(178, 178, 187));

    public static readonly StyledProperty<IReadOnlyList<CurvePoint>> PointsProperty =
        AvaloniaProperty.Register<FanCurveChart, IReadOnlyList<CurvePoint>>(nameof(Points), [], defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double?> CurrentTempProperty =
        AvaloniaProperty.Register<FanCurveChart, double?>(nameof(CurrentTemp));

    private int _dragging = -1;

    static FanCurveChart() => AffectsRender<FanCurveChart>(PointsProperty, CurrentTempProperty);

    public IReadOnlyList<CurvePoint> Points { get => GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
    public double? CurrentTemp { get => GetValue(CurrentTempProperty); set => SetValue(CurrentTempProperty, value); }

    private Rect Plot => new(Pad, 8, Math.Max(1, Bounds.Width - Pad - 8), Math.Max(1, Bounds.Height - Pad - 8));

    private Point ToScreen(CurvePoint p) =>
        new(Plot.X + (p.Temp - MinTemp) / (MaxTemp - MinTemp) * Plot.Width, Plot.Bottom - p.Percent / 100 * Plot.Height);

    private CurvePoint ToCurve(Point s) => new(
        Math.Round(Math.Clamp(MinTemp + (s.X - Plot.X) / Plot.Width * (MaxTemp - MinTemp), MinTemp, MaxTemp)),
        Math.Round(Math.Clamp((Plot.Bottom - s.Y) / Plot.Height * 100, 0, 100)));

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        for (var t = MinTemp; t <= MaxTemp; t += 20)
        {
            var x = ToScreen(new CurvePoint(t, 0)).X;
            ctx.DrawLine(Grid, new Point(x, Plot.Top), new Point(x, Plot.Bottom));
            ctx.DrawText(Text($"{t:0}°"), new Point(x - 8, Plot.Bottom + 6));
        }
        for (var p = 0; p <= 100; p += 25)
        {
            var y = ToScreen(new CurvePoint(MinTemp, p)).Y;
            ctx.DrawLine(Grid, new Point(Plot.Left, y), new Point(Plot.Right, y));
            ctx.DrawText(Text($"{p}"), new Point(2, y - 7));
        }
        if (CurrentTemp is { } now)
        {
            var x = ToScreen(new CurvePoint(Math.Clamp(now, MinTemp, MaxTemp), 0)).X;
            ctx.DrawLine(Now, new Point(x, Plot.Top), new Point(x, Plot.Bottom));
        }
        var points = Points.OrderBy(p => p.Temp).Select(ToScreen).ToList();
        if (points.Count == 0) return;
        // The curve holds its first and last speeds beyond its ends.
        var line = new[] { new Point(Plot.Left, points[0].Y) }.Concat(points).Append(new Point(Plot.Right, points[^1].Y)).ToList();
        for (var i = 1; i < line.Count; i++) ctx.DrawLine(Line, line[i - 1], line[i]);
        foreach (var p in points) ctx.DrawEllipse(Dot, null, p, 5, 5);
    }

    private static FormattedText Text(string s) =>
        new(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 10, Ink);

    private int Hit(Point at)
    {
        var points = Points;
        for (var i = 0; i < points.Count; i++)
        {
            var s = ToScreen(points[i]);
            if (Math.Abs(s.X - at.X) <= 8 && Math.Abs(s.Y - at.Y) <= 8) return i;
        }
        return -1;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var at = e.GetPosition(this);
        var hit = Hit(at);
        var props = e.GetCurrentPoint(this).Properties;
        if (props.IsRightButtonPressed)
        {
            // The last point stays, so there is always a curve.
            if (hit >= 0 && Points.Count > 1) Points = Points.Where((_, i) => i != hit).ToList();
        }
        else if (e.ClickCount == 2 && hit < 0)
        {
            Points = Points.Append(ToCurve(at)).OrderBy(p => p.Temp).ToList();
        }
        else if (hit >= 0)
        {
            _dragging = hit;
            e.Pointer.Capture(this);
        }
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging < 0 || _dragging >= Points.Count) return;
        var moved = ToCurve(e.GetPosition(this));
        Points = Points.Select((p, i) => i == _dragging ? moved : p).ToList();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragging < 0) return;
        _dragging = -1;
        e.Pointer.Capture(null);
        // Sorted only once the drag ends, so the dragged point keeps its index meanwhile.
        Points = Points.OrderBy(p => p.Temp).ToList();
    }
}
