namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Every LED the same colour, slowly cycling through the hues.</summary>
internal sealed class SpectrumEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "spectrum", "Spectrum Cycle", "All your lights glide together through every colour.", "Animated",
        [],
        () => new SpectrumEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output) =>
        output.Fill(Rgb.FromHsv(frame.Time * 40, 1, 1));
}
