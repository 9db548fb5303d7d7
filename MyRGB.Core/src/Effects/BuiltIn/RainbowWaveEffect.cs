/*
 * Spreads the hue circle along X and scrolls it over time. One unit of X spans 360 degrees of hue,
 * and the hue moves 90 degrees per second, a full cycle every four seconds.
 */
namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>The full hue circle rolling across the desk.</summary>
internal sealed class RainbowWaveEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "rainbow-wave", "Rainbow Wave", "Every colour of the rainbow rolls across your desk.", "Animated",
        [],
        () => new RainbowWaveEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        for (var i = 0; i < leds.Length; i++)
            output[i] = Rgb.FromHsv(leds[i].X * 360 - frame.Time * 90, 1, 1);
    }
}
