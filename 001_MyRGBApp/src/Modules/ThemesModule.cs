using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Themes module: built-in theme catalog and selection.
/// </summary>
public sealed class ThemesModule : INavigationService
{
    public PageId Page => PageId.Themes;
    public string DisplayName => "Themes";
    public IconKey Icon => IconKey.Themes;
    public bool IsVisible => true;

    /// <summary>
    /// Built once with the module. Each CreateView call produces a fresh ThemesView.
    /// </summary>
    public IViewModel ViewModel { get; } = new ThemesViewModel();
    public Control CreateView() => new Pages.ThemesView();
}
