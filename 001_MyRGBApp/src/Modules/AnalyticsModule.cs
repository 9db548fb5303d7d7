using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Analytics module: usage insights and performance telemetry.
/// </summary>
public sealed class AnalyticsModule : INavigationService
{
    public PageId Page => PageId.Analytics;
    public string DisplayName => "Analytics";
    public IconKey Icon => IconKey.Analytics;
    public bool IsVisible => true;

    /// <summary>
    /// Created once with the module. Views come fresh from CreateView on each call.
    /// </summary>
    public IViewModel ViewModel { get; } = new AnalyticsViewModel();
    public Control CreateView() => new Pages.AnalyticsView();
}
