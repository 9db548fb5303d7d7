namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Flames licking upward: hot at the bottom, flickering embers above.</summary>
internal sealed class FireEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "fire", "Fire", "A crackling fire burns along your devices.", "Animated",
        [],
        () => new FireEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var step = (int)(frame.Time * 12);
        var blend = frame.Time * 12 - step;
        for (var i = 0; i < leds.Length; i++)
        {
            // Flicker: a value per LED and step, blended into the next step so it doesn't strobe.
            var a = EffectMath.Hash(i * 7919 + step);
            var b = EffectMath.Hash(i * 7919 + step + 1);
            var flicker = a + (b - a) * blend;
            var heat = Math.Clamp(0.35 + 0.65 * leds[i].LocalY + (flicker - 0.5) * 0.6, 0, 1);
            output[i] = VisualizerEffect.Gradient(heat, new Rgb(40, 0, 0), new Rgb(255, 60, 0), new Rgb(255, 200, 40));
        }
    }
}
