using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.Core;
using MyRGB.Core.Effects;

namespace MyRGB.App.ViewModels;

/// <summary>One preset as a card: its swatch, a live preview, and apply / edit / delete.</summary>
public sealed partial class PresetCardViewModel : ObservableObject
{
    private static readonly IBrush ActiveBorder = new SolidColorBrush(Color.FromRgb(91, 233, 208));
    private readonly MainViewModel _owner;

    public PresetCardViewModel(PresetSummary summary, MainViewModel owner)
    {
        _owner = owner;
        Id = summary.Id;
        Name = summary.Name;
        IsBuiltIn = summary.BuiltIn;
        Swatch = SharedPresetViewModel.MakeBrush(summary.Swatch);
        Definition = owner.Host.Effects.Find(summary.EffectId);
        Settings = owner.Host.Presets.Find(Id)?.Settings ?? new Dictionary<string, string>();
    }

    public string Id { get; }
    public string Name { get; }
    public bool IsBuiltIn { get; }
    public IBrush Swatch { get; }
    public EffectDefinition? Definition { get; }
    public IReadOnlyDictionary<string, string> Settings { get; }
    /// <summary>A card animates its effect when there is one to run; otherwise it shows the swatch.</summary>
    public bool HasPreview => Definition is not null;
    /// <summary>Whether the effect has a speed a dial can turn.</summary>
    public bool HasEffect => Definition?.Parameters.Any(p => p.Key == "speed") == true;
    public string Badge => IsBuiltIn ? Definition?.Category ?? "Preset" : "Yours";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AccentBrush), nameof(GlowShadow))]
    private bool _isActive;

    public IBrush AccentBrush => IsActive ? ActiveBorder : Brushes.Transparent;
    public BoxShadows GlowShadow => IsActive ? BoxShadows.Parse("0 0 18 0 #605BE9D0") : default;

    [RelayCommand]
    private void Apply() => _owner.ActivatePreset(Id);

    [RelayCommand]
    private void EditInStudio() => _owner.EditPreset(Id);

    [RelayCommand]
    private void Delete() => _owner.DeletePreset(Id);
}
