using MyRGB.Core.Effects.BuiltIn;

namespace MyRGB.Core.Effects;

/// <summary>Every effect the app can run, looked up by id.</summary>
public sealed class EffectRegistry
{
    public IReadOnlyList<EffectDefinition> All { get; } =
    [
        RainbowWaveEffect.Definition, SpectrumEffect.Definition, GradientEffect.Definition, PlasmaEffect.Definition,
        ColorWaveEffect.Definition, FireEffect.Definition, TwinkleEffect.Definition, RippleEffect.Definition,
        CometEffect.Definition, LavaEffect.Definition, AudioPulseEffect.Definition, AudioWavesEffect.Definition,
        BreathingEffect.Definition, StaticEffect.Definition, CandleEffect.Definition, CylonEffect.Definition,
        SensorMeterEffect.Definition, VisualizerEffect.Definition,
    ];

    /// <summary>Null when no effect has this id; ids compare ignoring case.</summary>
    public EffectDefinition? Find(string id) =>
        All.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
}
