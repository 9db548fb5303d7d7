using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Presets module: quick profile selection from bundled lighting profiles.
/// </summary>
public sealed class PresetsModule : INavigationService
{
    public PageId Page => PageId.Presets;
    public string DisplayName => "Presets";
    public IconKey Icon => IconKey.Presets;
    public bool IsVisible => true;
    public bool IsPinned => true;

    /// <summary>
    /// This view model is built with the module, so its state outlives any single view.
    /// </summary>
    public IViewModel ViewModel { get; } = new PresetsViewModel();
    public Control CreateView() => new Pages.PresetsView();
}
