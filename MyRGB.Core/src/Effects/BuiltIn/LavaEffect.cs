namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Slow warm blobs rising and merging, like a lava lamp.</summary>
internal sealed class LavaEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "lava", "Lava Lamp", "Warm blobs slowly rise, merge and sink.", "Animated",
        [],
        () => new LavaEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        Rgb low = new(90, 0, 60), high = new(255, 90, 0);
        var t = frame.Time * 0.25;
        for (var i = 0; i < leds.Length; i++)
        {
            double field = 0;
            for (var b = 0; b < 4; b++)
            {
                // Each blob drifts on its own slow path; the field is the sum of their falloffs.
                var bx = 0.5 + 0.45 * Math.Sin(t * (0.7 + b * 0.3) + b * 1.7);
                var by = 0.5 + 0.45 * Math.Sin(t * (0.5 + b * 0.2) + b * 2.9);
                double dx = leds[i].X - bx, dy = leds[i].Y - by;
                field += 0.04 / (dx * dx + dy * dy + 0.02);
            }
            output[i] = Rgb.Lerp(low, high, Math.Clamp(field - 0.6, 0, 1));
        }
    }
}
