namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>
/// A glowing eye sweeping back and forth.
/// </summary>
internal sealed class CylonEffect : Effect
{
    /// <summary>
    /// The parameter ids "color", "speed" and "width" are the keys the effect reads its settings
    /// by, so renaming one breaks saved settings. Speed runs 1 to 10 in whole steps.
    /// </summary>
    public static readonly EffectDefinition Definition = new(
        "cylon", "Cylon", "A glowing eye sweeps back and forth across your desk.", "Animated",
        [
            new ColorParameter("color", "Color", new Rgb(255, 40, 40)),
            new NumberParameter("speed", "Speed", 1, 10, 4, Step: 1),
            new NumberParameter("width", "Eye width", 3, 40, 12, Step: 1),
        ],
        () => new CylonEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        var s = Settings;
        var color = s.Color("color");
        var half = s.Number("width") / 200;
        // The eye's centre swings from edge to edge and back, easing at each end.
        var centre = 0.5 - 0.5 * Math.Cos(frame.Time * s.Number("speed") * 0.3);
        for (var i = 0; i < leds.Length; i++)
        {
            var d = Math.Abs(leds[i].X - centre);
            output[i] = d < half ? color.Scale(1 - d / half) : Rgb.Black;
        }
    }
}
