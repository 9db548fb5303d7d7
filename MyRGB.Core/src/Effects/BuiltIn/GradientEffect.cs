namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Two colours blending into each other, drifting in one direction.</summary>
internal sealed class GradientEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "gradient", "Gradient", "Two colours flow into each other across your desk.", "Animated",
        [
            new ColorParameter("from", "From", new Rgb(255, 0, 160)),
            new ColorParameter("to", "To", new Rgb(0, 240, 255)),
            new NumberParameter("speed", "Speed", 0, 10, 3),
            new ChoiceParameter("direction", "Direction", EffectMath.Directions, "Right"),
        ],
        () => new GradientEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var s = Settings;
        Rgb from = s.Color("from"), to = s.Color("to");
        var shift = frame.Time * s.Number("speed") * 0.05;
        var direction = s.Choice("direction");
        for (var i = 0; i < leds.Length; i++)
        {
            // A triangle wave, so the colours meet without a seam as the gradient moves.
            var f = EffectMath.Frac(EffectMath.Along(direction, leds[i]) * 0.5 - shift);
            output[i] = Rgb.Lerp(from, to, 1 - Math.Abs(f * 2 - 1));
        }
    }
}
