using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Plugins module: plugin browser and management.
/// </summary>
public sealed class PluginsModule : INavigationService
{
    public PageId Page => PageId.Plugins;
    public string DisplayName => "Plugins";
    public IconKey Icon => IconKey.Plugins;
    public bool IsVisible => true;

    /// <summary>
    /// One view model per module instance. CreateView returns a new PluginsView per call.
    /// </summary>
    public IViewModel ViewModel { get; } = new PluginsViewModel();
    public Control CreateView() => new Pages.PluginsView();
}
