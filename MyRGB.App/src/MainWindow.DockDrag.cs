using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MyRGB.App.ViewModels;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    private (ContentPresenter Tile, DockTileViewModel Item, Point Start)? _drag;
    private bool _dragged;

    /// <summary>
    /// A tile on the Layout tab's dock follows the pointer while it is dragged and its device moves
    /// there when it is let go; a press without a move stays a click, which flashes the device.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            _dragged = false;
            _drag = (e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<ContentPresenter>()
                .FirstOrDefault(c => c.DataContext is DockTileViewModel && c.GetVisualParent() is Canvas) is { } tile
                ? (tile, (DockTileViewModel)tile.DataContext!, e.GetPosition(tile.GetVisualParent()))
                : null;
        }, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, (_, e) =>
        {
            if (_drag is not { } drag) return;
            var delta = e.GetPosition(drag.Tile.GetVisualParent()) - drag.Start;
            _dragged |= Math.Abs(delta.X) + Math.Abs(delta.Y) > 4;
            if (!_dragged) return;
            Canvas.SetLeft(drag.Tile, drag.Item.X + delta.X);
            Canvas.SetTop(drag.Tile, drag.Item.Y + delta.Y);
        }, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (_drag is not { } drag || !_dragged) { _drag = null; return; }
            _drag = null;
            // Handled here, so the tile's button sees no click.
            e.Handled = true;
            var delta = e.GetPosition(drag.Tile.GetVisualParent()) - drag.Start;
            drag.Item.MoveTo(drag.Item.X + delta.X, drag.Item.Y + delta.Y);
        }, RoutingStrategies.Tunnel);
    }
}
