using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// About module: app identity, version, runtime info, and crash recovery notice.
/// </summary>
public sealed class AboutModule : INavigationService
{
    public PageId Page => PageId.About;
    public string DisplayName => "About";
    public IconKey Icon => IconKey.About;
    public bool IsVisible => true;

    /// <summary>
    /// Built with the module and reused. CreateView makes a new AboutView each time.
    /// </summary>
    public IViewModel ViewModel { get; } = new AboutViewModel();
    public Control CreateView() => new Pages.AboutView();
}
