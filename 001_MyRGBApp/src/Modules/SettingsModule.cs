using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Settings module: appearance, environment checks, and application preferences.
/// </summary>
public sealed class SettingsModule : INavigationService
{
    public PageId Page => PageId.Settings;
    public string DisplayName => "Settings";
    public IconKey Icon => IconKey.Settings;
    public bool IsVisible => true;

    /// <summary>
    /// Created once per module instance. CreateView builds a new SettingsView on each call.
    /// </summary>
    public IViewModel ViewModel { get; } = new SettingsViewModel();
    public Control CreateView() => new Pages.SettingsView();
}
