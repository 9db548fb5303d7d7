/*
 * Looks up one band of the shared audio spectrum for each LED from its horizontal position. The
 * band's level sets the brightness, and the hue follows the position and drifts over time.
 */
using MyRGB.Core.Audio;

namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>The spectrum laid across the desk: bass on the left, treble on the right.</summary>
internal sealed class AudioWavesEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "audio-waves", "Music Waves", "Each part of your desk rises and falls with its own slice of the music.", "Music",
        [],
        () => new AudioWavesEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var bands = AudioFeed.Get().Bands;
        for (var i = 0; i < leds.Length; i++)
        {
            var x = Math.Clamp(leds[i].X, 0, 1);
            // With 8 bands, x 0.5 picks band 4. An x of exactly 1 would give index 8, so Math.Min
            // holds it at the last band.
            var level = bands[Math.Min(bands.Length - 1, (int)(x * bands.Length))];
            output[i] = Rgb.FromHsv(x * 300 - frame.Time * 30, 1, Math.Clamp(level, 0, 1));
        }
    }
}
