/*
 * Builds one device card entirely in code and returns a new, unshared control tree on each call.
 * The method keeps no state of its own. Every shown value comes from a binding against the tile's
 * inherited DataContext, which is the device item. The one exception is the colours bar, which
 * climbs to the enclosing Window to read its DataContext's Host.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using MyRGB.App.Controls;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    // One device card: icon, name and subtitle with the flash button on top,
    // the device's live colours under it, then a status line with the
    // battery readout on the right.
    private static Control BuildDeviceTile()
    {
        // Only the "tile" style class is set here, so the card's padding, background and border
        // come from matching styles.
        var tile = new Border();
        tile.Classes.Add("tile");

        // The star first row takes all spare height, so the colours bar and footer stay pinned to
        // the bottom of a taller card.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto,Auto"),
            RowSpacing = 12,
        };
        tile.Child = layout;

        // Header: icon | name + subtitle | flash
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The header sets no row, so it lands in row 0, the star row, and its top alignment keeps
        // it at the card's top edge.
        layout.Children.Add(header);

        var iconBox = new Border { VerticalAlignment = VerticalAlignment.Top };
        iconBox.Classes.Add("iconbox");
        var icon = new PathIcon();
        // Bindings without a source resolve against the inherited DataContext, so a null Icon
        // simply shows no geometry.
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        iconBox.Child = icon;
        header.Children.Add(iconBox);

        var titles = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        // Long names wrap onto a second line and are cut with an ellipsis past that.
        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        titles.Children.Add(name);

        var subtitle = new TextBlock();
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        titles.Children.Add(subtitle);

        // The margins shift the button up 4 and right 6 beyond its cell, into the card's edge
        // space.
        var flash = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, -4, -6, 0),
            Content = new PathIcon { Data = NavIcons.Flash },
        };
        Grid.SetColumn(flash, 2);
        flash.Classes.Add("icon");
        flash.Bind(Button.CommandProperty, new Binding("FlashCommand"));
        // When CanFlash is false the button collapses, so the Auto column shrinks to zero and the
        // titles gain its width.
        flash.Bind(Visual.IsVisibleProperty, new Binding("CanFlash"));
        ToolTip.SetTip(flash, "Flash: pulse this device white so you can spot it");
        header.Children.Add(flash);

        // Live colours of the device
        var colors = new DeviceColorsBar { Height = 10 };
        Grid.SetRow(colors, 1);
        // Host is looked up on the nearest Window's DataContext, so it resolves only once the card
        // sits inside a Window.
        colors.Bind(DeviceColorsBar.HostProperty, new Binding("DataContext.Host")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
            },
        });
        // The bar pairs the window-level Host with this item's Id to find which device's colours
        // to draw.
        colors.Bind(DeviceColorsBar.DeviceIdProperty, new Binding("Id"));
        layout.Children.Add(colors);

        // Footer: status dot | status text | battery
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        Grid.SetRow(footer, 2);
        layout.Children.Add(footer);

        var statusDot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        statusDot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
        footer.Children.Add(statusDot);

        var status = new TextBlock
        {
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 1);
        status.Classes.Add("muted");
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        footer.Children.Add(status);

        var battery = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        Grid.SetColumn(battery, 2);
        // One visibility binding hides both the gauge and the text, and the tooltip covers the
        // whole group.
        battery.Bind(Visual.IsVisibleProperty, new Binding("HasBattery"));
        battery.Bind(ToolTip.TipProperty, new Binding("BatteryTooltip"));
        footer.Children.Add(battery);

        var gauge = new BatteryGauge { VerticalAlignment = VerticalAlignment.Center };
        gauge.Bind(BatteryGauge.PercentProperty, new Binding("BatteryPercent"));
        gauge.Bind(BatteryGauge.ChargingProperty, new Binding("IsCharging"));
        battery.Children.Add(gauge);

        var batteryText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        batteryText.Bind(TextBlock.TextProperty, new Binding("BatteryText"));
        battery.Children.Add(batteryText);

        // Only the root border is returned, and the caller places it and supplies its DataContext.
        return tile;
    }
}
