using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MyRGB.App.Controls;

/// <summary>A small battery outline filled to its charge: red when low, green while charging.</summary>
public sealed class BatteryGauge : Control
{
    public static readonly StyledProperty<int> PercentProperty = AvaloniaProperty.Register<BatteryGauge, int>(nameof(Percent));
    public static readonly StyledProperty<bool> ChargingProperty = AvaloniaProperty.Register<BatteryGauge, bool>(nameof(Charging));

    static BatteryGauge() => AffectsRender<BatteryGauge>(PercentProperty, ChargingProperty);

    public int Percent { get => GetValue(PercentProperty); set => SetValue(PercentProperty, value); }
    public bool Charging { get => GetValue(ChargingProperty); set => SetValue(ChargingProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(26, 12);

    public override void Render(DrawingContext ctx)
    {
        var body = new Rect(0.5, 0.5, Bounds.Width - 3.5, Bounds.Height - 1);
        ctx.DrawRectangle(null, new Pen(Brushes.Gray, 1), body, 2, 2);
        ctx.FillRectangle(Brushes.Gray, new Rect(body.Right, body.Height / 2 - 1.5, 2.5, 4));
        var fill = Charging ? Color.FromRgb(86, 219, 143) : Percent < 20 ? Color.FromRgb(255, 122, 122) : Color.FromRgb(245, 245, 247);
        ctx.FillRectangle(new SolidColorBrush(fill), new Rect(body.X + 2, body.Y + 2, Math.Max(0, (body.Width - 4) * Math.Clamp(Percent, 0, 100) / 100.0), body.Height - 4));
    }
}
