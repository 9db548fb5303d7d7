/*
 * Fills every LED with the single colour setting, read again on each frame. A swapped settings
 * instance therefore shows on the next render.
 */
namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>One steady colour everywhere.</summary>
internal sealed class StaticEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "static", "Static", "One steady colour on every light.", "Basic",
        [new ColorParameter("color", "Color", new Rgb(255, 255, 255))],
        () => new StaticEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output) =>
        output.Fill(Settings.Color("color"));
}
