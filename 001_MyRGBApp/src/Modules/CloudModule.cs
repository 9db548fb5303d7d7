using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Cloud module: cloud sync and backup status.
/// </summary>
public sealed class CloudModule : INavigationService
{
    public PageId Page => PageId.Cloud;
    public string DisplayName => "Cloud";
    public IconKey Icon => IconKey.Cloud;
    public bool IsVisible => true;

    /// <summary>
    /// A single view model per module instance, shared by every view that CreateView returns.
    /// </summary>
    public IViewModel ViewModel { get; } = new CloudViewModel();
    public Control CreateView() => new Pages.CloudView();
}
