using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Temperature module: temperature-reactive lighting and fan curves.
/// </summary>
public sealed class TemperatureModule : INavigationService
{
    public PageId Page => PageId.Temperature;
    public string DisplayName => "Temperature";
    public IconKey Icon => IconKey.Temperature;
    public bool IsVisible => true;

    /// <summary>
    /// Built once with the module. CreateView makes a new TemperatureView on every call.
    /// </summary>
    public IViewModel ViewModel { get; } = new TemperatureViewModel();
    public Control CreateView() => new Pages.TemperatureView();
}
