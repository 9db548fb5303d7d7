namespace MyRGB.Core.Effects.BuiltIn;

internal sealed class CandleEffect : Effect
{
    /// <summary>
    /// A gusts value of 0 is allowed and is the lowest setting. The ids are the keys settings are
    /// stored and read by.
    /// </summary>
    public static readonly EffectDefinition Definition = new(
        "candle", "Candle", "A warm, softly flickering glow.", "Animated",
        [
            new ColorParameter("color", "Flame", new Rgb(255, 138, 40)),
            new NumberParameter("speed", "Flicker", 1, 10, 4, Step: 1),
            new NumberParameter("gusts", "Gusts", 0, 10, 3, Step: 1),
        ],
        () => new CandleEffect());
}
