namespace MyRGB.Core.Effects;

/// <summary>
/// A typed, UI-renderable knob on an <see cref="EffectDefinition"/>. The UI
/// picks the right editor (color picker, slider, combobox) per concrete type
/// without the effect needing to know about Avalonia or any other UI stack —
/// Core stays UI-agnostic. <see cref="DefaultValue"/> is the canonical string
/// form of the default and doubles as the fallback
/// <see cref="EffectSettings.Get"/> returns when a profile doesn't override
/// this key.
/// </summary>
public abstract record ParameterSpec(string Key, string Label)
{
    /// <summary>
    /// Must be parseable by the same reader EffectSettings uses for the user's own value of this
    /// key.
    /// </summary>
    public abstract string DefaultValue { get; }
}

public sealed record ColorParameter(string Key, string Label, Rgb Default) : ParameterSpec(Key, Label)
{
    public override string DefaultValue => Default.ToHex();
}

public sealed record NumberParameter(
    string Key,
    string Label,
    double Min,
    double Max,
    double Default,
    double Step = 1) : ParameterSpec(Key, Label)
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot, so 0.5 never becomes "0,5" under a comma
    /// locale and fails to parse back.
    /// </summary>
    public override string DefaultValue => Default.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Default is not checked against Options, so a default outside the list reaches the effect
/// unchanged.
/// </summary>
public sealed record ChoiceParameter(string Key, string Label, IReadOnlyList<string> Options, string Default) : ParameterSpec(Key, Label)
{
    public override string DefaultValue => Default;
}
