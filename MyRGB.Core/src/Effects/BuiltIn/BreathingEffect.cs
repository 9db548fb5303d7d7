namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>One colour slowly brightening and dimming.</summary>
internal sealed class BreathingEffect : Effect
{
    public static readonly EffectDefinition Definition = new(
        "breathing", "Breathing", "One colour gently breathes in and out.", "Basic",
        [new ColorParameter("color", "Color", new Rgb(255, 0, 32))],
        () => new BreathingEffect());

    public override void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output)
    {
        // A four-second breath that never goes fully dark.
        var level = 0.05 + 0.95 * (0.5 - 0.5 * Math.Cos(frame.Time * Math.Tau / 4));
        output.Fill(Settings.Color("color").Scale(level));
    }
}
