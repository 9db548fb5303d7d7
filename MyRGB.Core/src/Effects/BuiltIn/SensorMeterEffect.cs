using System.Linq;
using MyRGB.Core.Sensors;

namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>
/// The lights follow a system number – cool when idle, hot under load –
/// either as a colour for every pixel or as a meter.
/// </summary>
internal sealed class SensorMeterEffect : Effect
{
    /// <summary>
    /// The choice list is built once from the followable sensors' labels. The default "GPU
    /// temperature" must stay one of these labels or the default matches no choice.
    /// </summary>
    private static readonly string[] Sensors =
        SensorKeys.Followable.Select(f => f.Label).ToArray();

    public static readonly EffectDefinition Definition = new(
        "sensor-meter", "System Heat",
        "Your lights follow a temperature or load: cool when idle, hot when busy.",
        "System",
        [
            new ChoiceParameter("sensor", "Follows", Sensors, "GPU temperature"),
            new ChoiceParameter("style", "Style", ["Color", "Meter"], "Color"),
            new ColorParameter("cool", "Cool color", new Rgb(0, 200, 255)),
            new ColorParameter("hot", "Hot color", new Rgb(255, 30, 0)),
            new NumberParameter("low", "Cool at", 0, 100, 40),
            new NumberParameter("high", "Hot at", 0, 100, 80),
        ],
        () => new SensorMeterEffect());

    /// <summary>
    /// NaN marks that nothing has been shown yet, so the first reading can be taken as it is rather
    /// than blended from a made-up start.
    /// </summary>
    private double _shown = double.NaN;

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var s = Settings;
        var label = s.Choice("sensor");
        var key = SensorKeys.Followable.FirstOrDefault(f => f.Label == label).Key ?? SensorKeys.GpuTemp;
        double low = s.Number("low"), high = s.Number("high");
        if (SensorFeed.Get(key) is { } value && !double.IsNaN(value))
            // Eases toward the reading, about two thirds of the way each second.
            _shown = double.IsNaN(_shown) ? value : _shown + (value - _shown) * Math.Min(1, frame.DeltaTime);
        // Before any reading the lights sit at the cool end.
        var heat = double.IsNaN(_shown) ? 0 : Math.Clamp((_shown - low) / Math.Max(1, high - low), 0, 1);
        Rgb cool = s.Color("cool"), hot = s.Color("hot");
        if (s.Choice("style") == "Meter")
        {
            for (var i = 0; i < leds.Length; i++)
                output[i] = leds[i].LocalX <= heat ? Rgb.Lerp(cool, hot, leds[i].LocalX) : Rgb.Black;
        }
        else output.Fill(Rgb.Lerp(cool, hot, heat));
    }
}
