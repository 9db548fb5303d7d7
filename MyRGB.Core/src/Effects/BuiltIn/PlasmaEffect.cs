/*
 * Colours each LED from the sum of four sine fields over its scaled position and time. That sum is
 * mapped onto a three-colour palette chosen by name.
 */
namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Overlapping sine fields mapped onto a palette.</summary>
internal sealed class PlasmaEffect : Effect
{
    /// <summary>
    /// Each palette's three colours go to the gradient in order. The keys also become the choices
    /// the definition offers.
    /// </summary>
    private static readonly Dictionary<string, Rgb[]> Palettes = new()
    {
        ["Ocean"] = [new(0, 20, 80), new(0, 120, 200), new(0, 230, 210)],
        ["Neon"] = [new(255, 0, 160), new(120, 0, 255), new(0, 240, 255)],
        ["Fire"] = [new(120, 0, 0), new(255, 80, 0), new(255, 220, 0)],
        ["Forest"] = [new(0, 50, 10), new(30, 160, 40), new(180, 255, 60)],
    };

    public static readonly EffectDefinition Definition = new(
        "plasma", "Plasma", "Soft, swirling clouds of colour.", "Animated",
        [
            new ChoiceParameter("palette", "Palette", Palettes.Keys.ToArray(), "Ocean"),
            new NumberParameter("speed", "Speed", 1, 10, 2),
        ],
        () => new PlasmaEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var s = Settings;
        // An unknown palette name falls back to Ocean.
        var palette = Palettes.GetValueOrDefault(s.Choice("palette")) ?? Palettes["Ocean"];
        var t = frame.Time * s.Number("speed") * 0.4;
        for (var i = 0; i < leds.Length; i++)
        {
            double x = leds[i].X * 8, y = leds[i].Y * 8;
            var v = Math.Sin(x + t) + Math.Sin(y - t * 0.7) + Math.Sin((x + y) * 0.7 + t * 1.3) + Math.Sin(Math.Sqrt(x * x + y * y) - t);
            // Four sines sum to between -4 and 4, so (v + 4) / 8 stays within 0..1. For example, v
            // of 0 gives 0.5.
            output[i] = VisualizerEffect.Gradient((v + 4) / 8, palette[0], palette[1], palette[2]);
        }
    }
}
