using System;
using System.Collections.Generic;

namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>
/// Frequency bars or a bass bar over an animated backdrop.
///
/// After a stretch of silence the chosen background is shown.
/// </summary>
internal sealed class VisualizerEffect : Effect
{
    /// <summary>
    /// These names are matched literally by Pattern. A name added here without a case there renders
    /// black, which is how "Black" itself works.
    /// </summary>
    public static readonly string[] Patterns =
    [
        "Green/Yellow/Red", "Green/White/Red", "Blue/Cyan/White", "Red/White/Blue",
        "Rainbow Bars", "Rainbow Bars Inverse", "Rainbow", "Color Wheel", "Spectrum Cycle",
        "Black", "White", "Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple",
    ];

    public static readonly EffectDefinition Definition = new(
        "visualizer", "Visualizer",
        "Your desk as an audio visualizer: frequency bars, a bass bar or a pulsing glow over an animated background.",
        "Music",
        [
            new ChoiceParameter("style", "Style", ["Spectrograph", "Bar", "Single color"], "Spectrograph"),
            new ChoiceParameter("drawOn", "Draw on", ["Each device", "Whole desk"], "Each device"),
            new ChoiceParameter("foreground", "Foreground", Patterns, "Green/Yellow/Red"),
            new ChoiceParameter("background", "Background", Patterns, "Rainbow"),
            new NumberParameter("bgBrightness", "Background brightness %", 0, 100, 0, Step: 1),
            new NumberParameter("amplitude", "Amplitude %", 10, 400, 100, Step: 5),
            new NumberParameter("decay", "Decay %", 0, 98, 80),
            new NumberParameter("average", "Average size", 1, 8, 1),
            new ChoiceParameter("averageMode", "Average mode", ["Binning", "Smooth"], "Binning"),
            new NumberParameter("bass", "Bass level %", 10, 200, 70, Step: 5),
            new NumberParameter("treble", "Treble boost %", 0, 300, 100, Step: 5),
            new NumberParameter("filter", "Smoothing %", 0, 95, 0, Step: 5),
            new NumberParameter("speed", "Animation speed %", -200, 200, 100, Step: 10),
            new NumberParameter("timeout", "Background after silence (s)", 0, 30, 3, Step: 1),
        ],
        () => new VisualizerEffect());

    /// <summary>
    /// This counts how long the input has been quiet, compared against the silence timeout.
    /// </summary>
    private double _quietFor;
    private double _bgFade;

    /// <summary>
    /// Averages neighbouring bands. Binning widens each bar to its own slice;
    /// smoothing spreads a peak sideways so a single loud band glows rather
    /// than needles. Size 1 returns the bands unchanged.
    /// </summary>
    internal static float[] Average(float[] bands, int size, bool smooth)
    {
        // A new array is always returned, so callers may change the result without touching the
        // input.
        var output = new float[bands.Length];
        if (size <= 1) { bands.CopyTo(output, 0); return output; }

        for (var i = 0; i < bands.Length; i++)
        {
            // Binning snaps i down to its slice start, so with size 3, i = 4 starts at 3.
            // Smoothing centres the window, so i = 4 starts at 3 too, but i = 5 starts at 4.
            var start = smooth ? Math.Max(0, i - size / 2) : i / size * size;
            // Either way the window runs size bands from its start. The clamp shortens the last
            // window, and dividing by end - start rather than size keeps the edge bars from
            // dimming.
            var end = Math.Min(bands.Length, start + size);
            float sum = 0;
            for (var j = start; j < end; j++) sum += bands[j];
            output[i] = sum / (end - start);
        }
        return output;
    }

    /// <summary>Colour at <paramref name="x"/> (0 left, 1 right) with intensity <paramref name="up"/> (0 bottom, 1 top).</summary>
    internal static Rgb Pattern(string name, double x, double up, double t) => name switch
    {
        "Green/Yellow/Red" => Gradient(up, new Rgb(0, 255, 0), new Rgb(255, 255, 0), new Rgb(255, 0, 0)),
        "Green/White/Red" => Gradient(up, new Rgb(0, 255, 0), new Rgb(255, 255, 255), new Rgb(255, 0, 0)),
        "Blue/Cyan/White" => Gradient(up, new Rgb(0, 0, 255), new Rgb(0, 255, 255), new Rgb(255, 255, 255)),
        "Red/White/Blue" => Gradient(up, new Rgb(255, 0, 0), new Rgb(255, 255, 255), new Rgb(0, 0, 255)),
        "Rainbow Bars" => Rgb.FromHsv(x * 300, 1, 1),
        "Rainbow Bars Inverse" => Rgb.FromHsv((1 - x) * 300, 1, 1),
        "Rainbow" => Rgb.FromHsv(x * 360 - t * 60, 1, 1),
        "Color Wheel" => Rgb.FromHsv(Math.Atan2(up - 0.5, (x - 0.5) * 1.78) * 180 / Math.PI + t * 60, 1, 1),
        "Spectrum Cycle" => Rgb.FromHsv(t * 40, 1, 1),
        "White" => new Rgb(255, 255, 255),
        "Red" => new Rgb(255, 0, 0),
        "Orange" => new Rgb(255, 100, 0),
        "Yellow" => new Rgb(255, 220, 0),
        "Green" => new Rgb(0, 255, 0),
        "Cyan" => new Rgb(0, 255, 255),
        "Blue" => new Rgb(0, 0, 255),
        "Purple" => new Rgb(160, 0, 255),
        _ => Rgb.Black,
    };

    /// <summary>
    /// Up at 0.5 gives exactly the mid colour. Each half of the range is scaled to a full 0 to 1
    /// blend.
    /// </summary>
    internal static Rgb Gradient(double up, Rgb low, Rgb mid, Rgb high) =>
        up < 0.5 ? Rgb.Lerp(low, mid, up * 2) : Rgb.Lerp(mid, high, (up - 0.5) * 2);

    /// <summary>
    /// Each slot holds the displayed level of one of up to 32 bands, kept between frames for decay
    /// and smoothing.
    /// </summary>
    private readonly float[] _shown = new float[Audio.AudioFrame.BandCount];

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var s = Settings;
        var audio = Audio.AudioFeed.Get();
        double dt = frame.DeltaTime, t = frame.Time * s.Number("speed") / 100;
        double amplitude = s.Number("amplitude") / 100, treble = s.Number("treble") / 100;
        double decay = s.Number("decay") / 100, filter = s.Number("filter") / 100;
        var bands = Average(audio.Bands, (int)s.Number("average"), s.Choice("averageMode") == "Smooth");
        for (var b = 0; b < _shown.Length && b < bands.Length; b++)
        {
            // Treble boost tilts the bands linearly: 100 % leaves them as they are.
            var target = (float)Math.Min(1, bands[b] * amplitude * (1 + (treble - 1) * b / (bands.Length - 1)));
            // Rises are smoothed by the filter; falls keep the decay share per 1/30 s.
            _shown[b] = target >= _shown[b]
                ? (float)(_shown[b] * filter + target * (1 - filter))
                : Math.Max(target, (float)(_shown[b] * Math.Pow(decay, dt * 30)));
        }
        var bass = Math.Min(1, (_shown[0] + _shown[1] + _shown[2] + _shown[3]) / 4 * s.Number("bass") / 70);

        // After the silence timeout the background fades up over half a second, and back down on sound.
        _quietFor = audio.Level < 0.01 ? _quietFor + dt : 0;
        _bgFade = Math.Clamp(_bgFade + (_quietFor > s.Number("timeout") ? dt : -dt) * 2, 0, 1);
        var bgLevel = Math.Max(s.Number("bgBrightness") / 100, _bgFade);

        string style = s.Choice("style"), fg = s.Choice("foreground"), bg = s.Choice("background");
        var whole = s.Choice("drawOn") == "Whole desk";
        // A single row has no height to draw bars in, so there each LED shows its band as brightness.
        var rows = new HashSet<float>();
        foreach (var led in leds) rows.Add(whole ? led.Y : led.LocalY);
        var flat = rows.Count == 1;
        for (var i = 0; i < leds.Length; i++)
        {
            double x = whole ? leds[i].X : leds[i].LocalX, up = 1 - (whole ? leds[i].Y : leds[i].LocalY);
            var back = Pattern(bg, x, up, t).Scale(bgLevel);
            output[i] = style switch
            {
                "Bar" => Math.Abs(x - 0.5) * 2 <= bass ? Pattern(fg, x, bass, t) : back,
                "Single color" => Rgb.Lerp(back, Pattern(fg, x, bass, t), bass),
                _ when flat => Rgb.Lerp(back, Pattern(fg, x, 1, t), _shown[Math.Clamp((int)(x * _shown.Length), 0, _shown.Length - 1)]),
                // A bar lights an LED once its level passes the bottom of that LED's row (and is
                // above silence), so each row of a device, even one two rows high, follows it.
                _ => Math.Max(0.02, up * (rows.Count - 1) / rows.Count) < _shown[Math.Clamp((int)(x * _shown.Length), 0, _shown.Length - 1)] ? Pattern(fg, x, up, t) : back,
            };
        }
    }
}
