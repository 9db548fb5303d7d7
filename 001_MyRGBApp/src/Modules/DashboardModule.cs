using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Dashboard module: system summary, quick stats, recent activity.
/// </summary>
public sealed class DashboardModule : INavigationService
{
    /// <summary>
    /// ShellViewModel opens on PageId.Dashboard, so this is the starting page.
    /// </summary>
    public PageId Page => PageId.Dashboard;
    public string DisplayName => "Dashboard";
    public IconKey Icon => IconKey.Dashboard;
    public bool IsVisible => true;
    public bool IsPinned => true;

    /// <summary>
    /// Created once per module instance, while CreateView builds a new view on each call.
    /// </summary>
    public IViewModel ViewModel { get; } = new DashboardViewModel();
    public Control CreateView() => new Pages.DashboardView();
}
