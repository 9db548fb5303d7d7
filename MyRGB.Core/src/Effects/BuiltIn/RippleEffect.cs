/*
 * Works out raindrop rings from the time alone. Drop n lands at n / rate seconds at a hashed spot,
 * so each frame recomputes the visible drops with no stored state. Rings grow and fade over
 * Lifetime and merge by per-channel maximum.
 */
namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Drops landing at random spots, each spreading a ring outward.</summary>
internal sealed class RippleEffect : Effect
{
    private const double Lifetime = 2.0;

    public static readonly EffectDefinition Definition = new(
        "ripple", "Ripples", "Raindrops fall and ripple outward across your desk.", "Animated",
        [
            new ChoiceParameter("random", "Random colours", ["false", "true"], "false"),
            new ColorParameter("color", "Color", new Rgb(58, 160, 255)),
            new NumberParameter("rate", "Drops per second", 0.5, 5, 1, Step: 0.5),
        ],
        () => new RippleEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var s = Settings;
        var random = s.Flag("random");
        var color = s.Color("color");
        var rate = Math.Max(0.1, s.Number("rate"));
        output.Fill(Rgb.Black);
        // Drop n lands at n / rate seconds; only the drops of the last Lifetime seconds still show.
        var last = (int)Math.Floor(frame.Time * rate);
        // With rate 1 and time 5.5, last is 5 and n runs from 3 to 5. Drop 3 is 2.5 seconds old
        // and skipped, so the loop may start one drop early and relies on the age check.
        for (var n = last - (int)Math.Ceiling(Lifetime * rate); n <= last; n++)
        {
            var age = frame.Time - n / rate;
            if (age < 0 || age > Lifetime) continue;
            double cx = EffectMath.Hash(n * 2), cy = EffectMath.Hash(n * 2 + 1);
            var dropColor = random ? Rgb.FromHsv(EffectMath.Hash(n * 3 + 7) * 360, 1, 1) : color;
            var radius = age * 0.4;
            var fade = 1 - age / Lifetime;
            for (var i = 0; i < leds.Length; i++)
            {
                double dx = leds[i].X - cx, dy = leds[i].Y - cy;
                // The ring peaks where the distance equals the radius, which grows 0.4 per second.
                // At 0.1 off the radius it falls to about 8%.
                var ring = Math.Exp(-Math.Abs(Math.Sqrt(dx * dx + dy * dy) - radius) * 25) * fade;
                var lit = dropColor.Scale(ring);
                var o = output[i];
                output[i] = new Rgb(Math.Max(o.R, lit.R), Math.Max(o.G, lit.G), Math.Max(o.B, lit.B));
            }
        }
    }
}
