using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Extensions module: automation rules and extensibility hooks.
/// </summary>
public sealed class ExtensionsModule : INavigationService
{
    public PageId Page => PageId.Extensions;
    public string DisplayName => "Extensions";
    /// <summary>
    /// The same Puzzle icon is also used by ProviderSetupModule, so the two are told apart by name
    /// only.
    /// </summary>
    public IconKey Icon => IconKey.Puzzle;
    public bool IsVisible => true;

    public IViewModel ViewModel { get; } = new ExtensionsViewModel();
    public Control CreateView() => new Pages.ExtensionsView();
}
