using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;

namespace MyRGB.App.ViewModels;

/// <summary>
/// One device on the Layout tab's virtual dock: its placement on the canvas scaled to pixels.
/// Clicking it flashes the device, to tell which is which; dragging it moves the device to the
/// canvas pixel position handed to <see cref="MoveTo"/>.
/// </summary>
public sealed record DockTileViewModel(string Name, double X, double Y, double Width, double Height, IBrush Fill, IBrush Tint, IRelayCommand SelectCommand,
    Action<double, double> MoveTo)
{
    /// <summary>The canvas is drawn at 16:9, as the layout's aspect.</summary>
    public const double CanvasWidth = 640, CanvasHeight = 360;
}
