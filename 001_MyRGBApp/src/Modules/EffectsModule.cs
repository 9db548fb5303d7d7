using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Effects module: lighting pattern browser and editor.
/// </summary>
public sealed class EffectsModule : INavigationService
{
    public PageId Page => PageId.Effects;
    public string DisplayName => "Effects";
    public IconKey Icon => IconKey.Effects;
    public bool IsVisible => true;
    public bool IsPinned => true;

    /// <summary>
    /// One view model per module instance. Every CreateView call returns a fresh view bound to it.
    /// </summary>
    public IViewModel ViewModel { get; } = new EffectsViewModel();
    public Control CreateView() => new Pages.EffectsView();
}
