/*
 * Draws count waves of one colour travelling over a background in the chosen direction. Settings
 * are read once per frame, and each LED then takes the strongest of the waves' linear tails.
 */
namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Bands of one colour sweeping over a background, each with a fading tail.</summary>
internal sealed class ColorWaveEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "color-wave", "Color Wave", "Waves of colour wash over your desk.", "Animated",
        [
            new ColorParameter("color", "Wave", new Rgb(0, 200, 255)),
            new ColorParameter("background", "Background", new Rgb(0, 0, 0)),
            new ChoiceParameter("direction", "Direction", EffectMath.Directions, "Right"),
            new NumberParameter("width", "Width %", 5, 100, 30, Step: 5),
            new NumberParameter("count", "Waves", 1, 5, 1),
            new NumberParameter("speed", "Speed", 1, 10, 3),
        ],
        () => new ColorWaveEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var s = Settings;
        Rgb color = s.Color("color"), background = s.Color("background");
        var direction = s.Choice("direction");
        // Width is a percentage of the desk. The 0.01 floor keeps the later division by width away
        // from zero.
        var width = Math.Max(0.01, s.Number("width") / 100);
        var count = Math.Max(1, (int)s.Number("count"));
        // Frac wraps each head around the desk, so with speed 3 a head makes a full crossing every
        // 3.3 seconds.
        var travel = frame.Time * s.Number("speed") * 0.1;
        for (var i = 0; i < leds.Length; i++)
        {
            var pos = EffectMath.Along(direction, leds[i]);
            double level = 0;
            for (var k = 0; k < count; k++)
            {
                // How far this LED lies behind the wave's head; the tail fades over the width.
                var behind = EffectMath.Frac(travel + (double)k / count - pos);
                // Waves are spaced 1/count apart. With width 0.3, an LED 0.15 behind a head gets
                // level 0.5, and Math.Max keeps the brightest of any overlapping waves.
                if (behind < width) level = Math.Max(level, 1 - behind / width);
            }
            output[i] = Rgb.Lerp(background, color, level);
        }
    }
}
