using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.Core;
using MyRGB.Core.Effects;

namespace MyRGB.App.ViewModels;

/// <summary>What the Studio edits: the whole preset (no device) or one device's own setting.</summary>
public sealed record TargetItem(string? DeviceId, string Name);

/// <summary>One effect in the Studio's effect list.</summary>
public sealed class EffectItem(EffectDefinition definition)
{
    public EffectDefinition Definition => definition;
    public string Id => definition.Id;
    public string Name => definition.Name;
    public string Description => definition.Description;
}

/// <summary>
/// One editable parameter of an effect; its value is kept as the settings string, and every change
/// is handed back by key.
/// </summary>
public abstract partial class ParameterViewModel(ParameterSpec spec, string value, Action<string, string> changed) : ObservableObject
{
    public string Key => spec.Key;
    public string Label => spec.Label;

    [ObservableProperty]
    private string _value = value;

    partial void OnValueChanged(string value)
    {
        changed(Key, value);
        foreach (var name in Derived) OnPropertyChanged(name);
    }

    /// <summary>The properties each kind shows that follow <see cref="Value"/>.</summary>
    protected virtual string[] Derived => [];

    public static ParameterViewModel Create(ParameterSpec spec, string value, Action<string, string> changed) => spec switch
    {
        ColorParameter c => new ColorParameterViewModel(c, value, changed),
        NumberParameter n => new NumberParameterViewModel(n, value, changed),
        ChoiceParameter c => new ChoiceParameterViewModel(c, value, changed),
        _ => throw new ArgumentException($"No editor for {spec.GetType().Name}", nameof(spec)),
    };
}

public sealed class ColorParameterViewModel(ColorParameter spec, string value, Action<string, string> changed)
    : ParameterViewModel(spec, value, changed)
{
    public Color Color
    {
        get => Rgb.TryParse(Value, out var c) ? Color.FromRgb(c.R, c.G, c.B) : Color.FromRgb(spec.Default.R, spec.Default.G, spec.Default.B);
        set => Value = new Rgb(value.R, value.G, value.B).ToHex();
    }

    public string Hex => Value.ToUpperInvariant();

    protected override string[] Derived => [nameof(Color), nameof(Hex)];
}

public sealed class NumberParameterViewModel(NumberParameter spec, string value, Action<string, string> changed)
    : ParameterViewModel(spec, value, changed)
{
    public double Min => spec.Min;
    public double Max => spec.Max;
    public double Step => spec.Step;

    public double Number
    {
        get => double.TryParse(Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : spec.Default;
        // Snapped to the step, so a slider drag stores 3 rather than 3.0417.
        set => Value = (Math.Round(value / spec.Step) * spec.Step).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string Text => Number.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    protected override string[] Derived => [nameof(Number), nameof(Text)];
}

public sealed class ChoiceParameterViewModel(ChoiceParameter spec, string value, Action<string, string> changed)
    : ParameterViewModel(spec, value, changed)
{
    public IReadOnlyList<string> Options => spec.Options;
}

public static class CommandExtensions
{
    /// <summary>The command bound to one argument, for places that take a parameterless command.</summary>
    public static IRelayCommand WithParameter<T>(this IRelayCommand<T> command, T parameter) =>
        new RelayCommand(() => command.Execute(parameter), () => command.CanExecute(parameter));
}
