using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Provider Setup module: configure and connect hardware providers.
/// </summary>
public sealed class ProviderSetupModule : INavigationService
{
    public PageId Page => PageId.ProviderSetup;
    /// <summary>
    /// The shown label is "Providers", not the class or page name.
    /// </summary>
    public string DisplayName => "Providers";
    /// <summary>
    /// Shares the Puzzle icon with ExtensionsModule.
    /// </summary>
    public IconKey Icon => IconKey.Puzzle;
    public bool IsVisible => true;

    public IViewModel ViewModel { get; } = new ProviderSetupViewModel();
    public Control CreateView() => new Pages.ProviderSetupView();
}
