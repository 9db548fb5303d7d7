/*
 * Builds, in code, the control tree for one device card, which a data template presumably uses to
 * show a device item. Every binding is a string path resolved against the card's inherited
 * DataContext, so nothing is checked against the view model until the bindings run. A three-column
 * grid holds the icon, then a stretching column of details, then the actions. Only the colour
 * bar's host binding climbs to the window's DataContext. Each zone row is built by the sibling
 * BuildZoneRow with the same services.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using MyRGB.App.Controls;
using MyRGB.App.ViewModels;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Returns the Border as object for the template caller. Nothing on the card sets its own
        /// DataContext, so each binding resolves against whatever item the host assigns. The
        /// services argument is only handed on to the zone-row builder.
        /// </summary>
        public static object BuildDeviceCard(IServiceProvider services)
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(16, 12, 16, 12),
            };
            card.Classes.Add("panel");

            // With "Auto,*,Auto", the icon and action columns take their content's width and the
            // details column gets the rest. The card therefore grows or shrinks only in the
            // middle.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            card.Child = grid;

            // Device icon
            var iconBox = new Border { VerticalAlignment = VerticalAlignment.Top };
            iconBox.Classes.Add("iconbox");
            // No column is set here, so the icon box stays in the default column 0.
            grid.Children.Add(iconBox);
            var icon = new PathIcon();
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
            iconBox.Child = icon;

            // Device details
            var info = new StackPanel { Spacing = 6, Margin = new Thickness(14, 0, 16, 0) };
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            info.Children.Add(header);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center,
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            header.Children.Add(title);

            var badge = new Border();
            badge.Classes.Add("badge");
            header.Children.Add(badge);
            var badgeText = new TextBlock();
            badgeText.Bind(TextBlock.TextProperty, new Binding("TypeText"));
            badge.Child = badgeText;

            var battery = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The whole battery group, tooltip included, is hidden when HasBattery is false.
            // Percent and charging state are then not shown even if they hold values.
            battery.Bind(Visual.IsVisibleProperty, new Binding("HasBattery"));
            battery.Bind(ToolTip.TipProperty, new Binding("BatteryTooltip"));
            header.Children.Add(battery);

            var gauge = new BatteryGauge();
            gauge.Bind(BatteryGauge.PercentProperty, new Binding("BatteryPercent"));
            gauge.Bind(BatteryGauge.ChargingProperty, new Binding("IsCharging"));
            gauge.VerticalAlignment = VerticalAlignment.Center;
            battery.Children.Add(gauge);

            var batteryText = new TextBlock();
            batteryText.Bind(TextBlock.TextProperty, new Binding("BatteryText"));
            batteryText.FontSize = 12;
            batteryText.VerticalAlignment = VerticalAlignment.Center;
            battery.Children.Add(batteryText);

            var summary = new TextBlock();
            summary.Classes.Add("muted");
            info.Children.Add(summary);
            // The summary line is made of inline runs, not one bound string. Each part updates on
            // its own, and the separators stay fixed text between them.
            var inlines = summary.Inlines!;
            inlines.Add(BoundRun("Subtitle"));
            // A string added to the inline collection becomes an unbound run. These spaces plus
            // the padded dot runs give the gap around each separator.
            inlines.Add(" ");
            inlines.Add(new Run(" · "));
            inlines.Add(" ");
            inlines.Add(BoundRun("ProviderText"));
            inlines.Add(" ");
            inlines.Add(new Run(" · "));
            inlines.Add(" ");
            inlines.Add(BoundRun("StatusText"));

            var offers = new TextBlock();
            offers.Classes.Add("muted");
            offers.Bind(TextBlock.TextProperty, new Binding("SetupHint"));
            offers.TextWrapping = TextWrapping.Wrap;
            // The setup hint occupies no space unless NeedsSetup is true. When shown, it wraps
            // within the details column.
            offers.Bind(Visual.IsVisibleProperty, new Binding("NeedsSetup"));
            info.Children.Add(offers);

            var colors = new DeviceColorsBar();
            // Id below comes from the card's own DataContext, but the host is not on the device
            // item. This binding therefore walks up to the nearest Window and reads Host from that
            // window's DataContext. It stays unresolved until the card sits in a window's visual
            // tree.
            colors.Bind(DeviceColorsBar.HostProperty, new Binding("DataContext.Host")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            });
            colors.Bind(DeviceColorsBar.DeviceIdProperty, new Binding("Id"));
            colors.Height = 6;
            colors.HorizontalAlignment = HorizontalAlignment.Left;
            // The width is fixed at 320, and left alignment keeps the bar from stretching across
            // the wide middle column.
            colors.Width = 320;
            colors.Margin = new Thickness(0, 2, 0, 0);
            // Shown only while Included is true; flashState below is shown only while it is
            // false, so one of the two is visible at a time.
            colors.Bind(Visual.IsVisibleProperty, new Binding("Included"));
            info.Children.Add(colors);

            var zones = new ItemsControl();
            zones.Bind(ItemsControl.ItemsSourceProperty, new Binding("Zones"));
            zones.Bind(Visual.IsVisibleProperty, new Binding("HasZones"));
            zones.Margin = new Thickness(0, 4, 0, 0);
            // The template ignores both of its arguments and builds a fresh row for every
            // ZoneSizeViewModel item. The ItemsControl supplies that item as each row's
            // DataContext.
            zones.ItemTemplate = new FuncDataTemplate<ZoneSizeViewModel>((_, _) => (Control)BuildZoneRow(services));
            info.Children.Add(zones);

            // Actions
            var actions = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
            // Placed in the last Auto column and right-aligned, so the switch, button and status
            // line line up on the card's right edge.
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);

            var claim = new ToggleSwitch();
            // ToggleSwitch.IsChecked binds two-way by default, so flipping the switch writes back
            // to Included.
            claim.Bind(ToggleSwitch.IsCheckedProperty, new Binding("Included"));
            claim.OnContent = "MyRGB controls it";
            claim.OffContent = "Left alone";
            actions.Children.Add(claim);

            var flash = new Button();
            flash.Classes.Add("ghost");
            flash.Bind(Button.CommandProperty, new Binding("FlashCommand"));
            // The button hides when CanFlash is false, so FlashCommand can only be
            // invoked while it is true.
            flash.Bind(Visual.IsVisibleProperty, new Binding("CanFlash"));
            flash.HorizontalAlignment = HorizontalAlignment.Right;
            ToolTip.SetTip(flash, "Pulse this device white for a few seconds, so you can see which one it is");
            actions.Children.Add(flash);

            var flashContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            flash.Content = flashContent;
            flashContent.Children.Add(new PathIcon { Data = NavIcons.Flash, Width = 14, Height = 14 });
            flashContent.Children.Add(new TextBlock { Text = "Flash" });

            var flashState = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // A leading "!" makes Avalonia negate the bound value. The status line is therefore
            // visible exactly when Included is false.
            flashState.Bind(Visual.IsVisibleProperty, new Binding("!Included"));
            actions.Children.Add(flashState);

            var dot = new Ellipse { Width = 7, Height = 7 };
            // The dot takes its colour from StatusBrush, so it changes together with StatusText.
            dot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
            dot.VerticalAlignment = VerticalAlignment.Center;
            flashState.Children.Add(dot);

            var flashStatus = new TextBlock();
            flashStatus.Classes.Add("muted");
            flashStatus.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            flashState.Children.Add(flashStatus);

            return card;

            // A static local function, so it captures no state from the enclosing builder. It is
            // reused for the three bound parts of the summary.
            static Run BoundRun(string path)
            {
                var run = new Run();
                run.Bind(Run.TextProperty, new Binding(path));
                return run;
            }
        }
    }
}
