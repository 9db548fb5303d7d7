/*
 * Renders a warm flicker where each LED scales the flame colour by two sine waves offset by its
 * index, so neighbours drift out of step, while a shared gust factor dims them all together.
 */
namespace MyRGB.Core.Effects.BuiltIn;

internal sealed class CandleEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "candle", "Candle", "A warm, softly flickering glow.", "Animated",
        [
            new ColorParameter("color", "Flame", new Rgb(255, 138, 40)),
            new NumberParameter("speed", "Flicker", 1, 10, 4, Step: 1),
            new NumberParameter("gusts", "Gusts", 0, 10, 3, Step: 1),
        ],
        () => new CandleEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var s = Settings;
        var color = s.Color("color");
        var speed = s.Number("speed");
        // Dividing by 10 maps the 0–10 setting to 0–1, so at full strength a gust can at most
        // halve the brightness.
        var gusts = s.Number("gusts") / 10;
        // A gust dims the whole flame now and then; its strength follows the gusts setting.
        var gust = 1 - gusts * 0.5 * Math.Pow(Math.Max(0, Math.Sin(frame.Time * 0.9) * Math.Sin(frame.Time * 2.3)), 2);
        for (var i = 0; i < leds.Length; i++)
        {
            var flicker = 0.5 * Math.Sin(frame.Time * speed * 2.1 + i * 1.3) + 0.3 * Math.Sin(frame.Time * speed * 3.7 + i * 0.7);
            // Flicker spans ±0.8, so the base level runs 0.6–1.0; with flicker −0.8 and gust 0.5
            // the result is 0.3, and the clamp keeps it within 0.2–1.
            output[i] = color.Scale(Math.Clamp((0.8 + flicker * 0.25) * gust, 0.2, 1));
        }
    }
}
