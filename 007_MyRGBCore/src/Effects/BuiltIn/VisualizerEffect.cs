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
            // Both branches use the same end; only the start differs. The clamp shortens the last
            // window, and dividing by end - start rather than size keeps the edge bars from
            // dimming.
            var end = Math.Min(bands.Length, smooth ? start + size : start + size);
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
    private static Rgb Gradient(double up, Rgb low, Rgb mid, Rgb high) =>
        up < 0.5 ? Rgb.Lerp(low, mid, up * 2) : Rgb.Lerp(mid, high, (up - 0.5) * 2);

    /// <summary>
    /// Each slot holds the displayed level of one of up to 32 bands, kept between frames for decay
    /// and smoothing.
    /// </summary>
    private readonly float[] _shown = new float[32];
}
