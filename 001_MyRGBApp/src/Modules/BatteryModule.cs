using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Battery module: laptop battery telemetry and power optimization.
/// </summary>
public sealed class BatteryModule : INavigationService
{
    /// <summary>
    /// Unlike the first four modules, this one declares no IsPinned member.
    /// </summary>
    public PageId Page => PageId.Battery;
    public string DisplayName => "Battery";
    public IconKey Icon => IconKey.Battery;
    public bool IsVisible => true;

    public IViewModel ViewModel { get; } = new BatteryViewModel();
    public Control CreateView() => new Pages.BatteryView();
}
