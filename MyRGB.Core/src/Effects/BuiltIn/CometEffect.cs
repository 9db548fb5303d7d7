/*
 * Moves evenly spaced comets along X at a fixed pace. Each comet has a tail whose brightness falls
 * off quadratically over the length Tail.
 */
namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Bright heads with fading tails racing across the desk.</summary>
internal sealed class CometEffect : Effect
{
    private const double Tail = 0.3;

    public static readonly EffectDefinition Definition = new(
        "comet", "Comet", "Comets streak across your desk with glowing tails.", "Animated",
        [
            new ColorParameter("color", "Color", new Rgb(0, 200, 255)),
            new NumberParameter("count", "Comets", 1, 5, 1),
        ],
        () => new CometEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var s = Settings;
        var color = s.Color("color");
        var count = Math.Max(1, (int)s.Number("count"));
        for (var i = 0; i < leds.Length; i++)
        {
            double level = 0;
            for (var k = 0; k < count; k++)
            {
                // Heads advance 0.35 of the desk per second, so each pass takes about 2.9 seconds.
                var behind = EffectMath.Frac(frame.Time * 0.35 + (double)k / count - leds[i].X);
                // Squaring sharpens the head: halfway down the tail, at behind 0.15, the level is
                // 0.25 rather than 0.5.
                if (behind < Tail) level = Math.Max(level, Math.Pow(1 - behind / Tail, 2));
            }
            output[i] = color.Scale(level);
        }
    }
}
