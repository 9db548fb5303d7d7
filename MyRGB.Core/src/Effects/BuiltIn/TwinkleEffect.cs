namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Stars that brighten and fade, each at its own pace.</summary>
internal sealed class TwinkleEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "twinkle", "Starfield", "Stars twinkle on and off across a night sky.", "Animated",
        [],
        () => new TwinkleEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var sky = new Rgb(2, 4, 20);
        var star = new Rgb(220, 230, 255);
        for (var i = 0; i < leds.Length; i++)
        {
            var rate = 0.5 + EffectMath.Hash(i) * 1.5;
            var phase = EffectMath.Hash(i + 100_003) * Math.Tau;
            // Raising the sine to a high power keeps each star dark most of the time.
            var glow = Math.Pow(Math.Max(0, Math.Sin(frame.Time * rate + phase)), 6);
            output[i] = Rgb.Lerp(sky, star, glow);
        }
    }
}
