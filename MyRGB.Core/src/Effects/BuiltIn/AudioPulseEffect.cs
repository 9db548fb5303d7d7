using MyRGB.Core.Audio;

namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>The whole desk glows with the loudness and jumps to a new hue on every beat.</summary>
internal sealed class AudioPulseEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "audio-pulse", "Music Pulse", "Your lights pulse with the music and change colour on the beat.", "Music",
        [],
        () => new AudioPulseEffect());

    private long _beats = -1;
    private double _hue;
    private double _kick;

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var audio = AudioFeed.Get();
        // The first frame only takes the running count; each later beat moves the hue and kicks.
        if (_beats >= 0 && audio.Beats != _beats) { _hue += 47; _kick = 1; }
        _beats = audio.Beats;
        _kick = Math.Max(0, _kick - frame.DeltaTime * 3);
        var level = Math.Clamp(audio.Level * 0.8 + _kick * 0.5, 0, 1);
        for (var i = 0; i < leds.Length; i++)
            output[i] = Rgb.FromHsv(_hue + leds[i].X * 60, 1, level);
    }
}
