using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using MyRGB.App.ViewModels;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    private static readonly IServiceProvider Services = TemplateBuilders.CreateContext(null);

    // The templates the window's lists use, each made by its builder.
    public static IDataTemplate AlertItems => AlertTemplate;
    public static ITemplate<Panel?> WrapItems => WrapItemsPanel;
    public static ITemplate<Panel?> SingleRowItems { get; } = CreateSingleRowItemsPanel();
    public static IDataTemplate DeviceTiles { get; } = new FuncDataTemplate<object>((_, _) => BuildDeviceTile());
    public static IDataTemplate PresetCards { get; } = new FuncDataTemplate<object>((_, _) => BuildPresetCard());
    public static ITemplate<Panel?> EffectPanel { get; } = new FuncTemplate<Panel?>(() => (Panel)TemplateBuilders.BuildEffectPanel(Services));
    public static IDataTemplate EffectCards { get; } = new FuncDataTemplate<object>((_, _) => (Control)TemplateBuilders.BuildEffectCard(Services));
    public static IDataTemplate DeviceCards { get; } = new FuncDataTemplate<object>((_, _) => (Control)TemplateBuilders.BuildDeviceCard(Services));
    public static IDataTemplate ThreadMeters { get; } = new FuncDataTemplate<object>((_, _) => (Control)TemplateBuilders.BuildThreadMeter(Services));
    public static IDataTemplate DriveRows { get; } = new FuncDataTemplate<object>((_, _) => (Control)TemplateBuilders.BuildDriveRow(Services));
    public static IDataTemplate SensorRows { get; } = new FuncDataTemplate<object>((_, _) => (Control)TemplateBuilders.BuildSensorRow(Services));
    public static ITemplate<Panel?> GaugePanel { get; } = new FuncTemplate<Panel?>(() => (Panel)TemplateBuilders.BuildGaugePanel(Services));
    public static ITemplate<Panel?> FanPanel { get; } = new FuncTemplate<Panel?>(() => (Panel)TemplateBuilders.BuildFanPanel(Services));
    public static IDataTemplate FanCards { get; } = new FuncDataTemplate<object>((_, _) => (Control)TemplateBuilders.BuildFanCard(Services));
    public static IDataTemplate VendorCards { get; } = new FuncDataTemplate<object>((_, _) => (Control)TemplateBuilders.BuildVendorCard(Services));
    public static IDataTemplate Swatches => SwatchTemplate;
    public static ITemplate<Panel?> SwatchPanel => SwatchPanelTemplate;

    /// <summary>Each parameter gets the editor of its kind; never recycled, since kinds differ.</summary>
    public static IDataTemplate ParameterEditors { get; } = new FuncDataTemplate<object>((item, _) => item switch
    {
        ColorParameterViewModel => (Control)TemplateBuilders.BuildColorEditor(Services),
        NumberParameterViewModel => (Control)TemplateBuilders.BuildNumberEditor(Services),
        _ => ChoiceEditor(),
    }, supportsRecycling: false);

    // These builders look up the window's own resources, so they are made per window.
    public IDataTemplate GalleryTiles => new FuncDataTemplate<object>((_, _) => BuildGalleryTile());
    public IDataTemplate MetricCards => new FuncDataTemplate<object>((_, _) => BuildMetricCard());
    public IDataTemplate SensorCards => new FuncDataTemplate<object>((_, _) => BuildSensorCard());

    private static Control ChoiceEditor()
    {
        var row = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 8) };
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(label);
        var choice = new ComboBox { MinWidth = 200 };
        choice.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        choice.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Value"));
        row.Children.Add(choice);
        return row;
    }

    private partial class TemplateBuilders
    {
        /// <summary>A zone's LED count on a device card: the count and an Apply button.</summary>
        public static object BuildZoneRow(IServiceProvider services)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 2) };
            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 90 };
            name.Classes.Add("muted");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(name);

            var count = new NumericUpDown { Width = 120, Increment = 1, FormatString = "0" };
            count.Bind(NumericUpDown.ValueProperty, new Binding("LedCount"));
            count.Bind(NumericUpDown.MinimumProperty, new Binding("Min"));
            count.Bind(NumericUpDown.MaximumProperty, new Binding("Max"));
            row.Children.Add(count);

            var apply = new Button { Content = "Set LEDs" };
            apply.Classes.Add("ghost");
            apply.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
            row.Children.Add(apply);

            var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            status.Classes.Add("muted");
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            row.Children.Add(status);
            return row;
        }

        // The vendor card's lists use the app's shared templates from App.axaml.
        public static object BuildWrapItemsPanel(IServiceProvider services) => ((ITemplate<Panel?>)Resource("WrapItemsPanel")).Build()!;
        public static object BuildBadgeItem(IServiceProvider services) => ((IDataTemplate)Resource("BadgeItemTemplate")).Build(null)!;
        public static object BuildBulletItem(IServiceProvider services) => ((IDataTemplate)Resource("BulletItemTemplate")).Build(null)!;
        public static object BuildPluginItem(IServiceProvider services) => ((IDataTemplate)Resource("PluginItemTemplate")).Build(null)!;

        /// <summary>A build context for these templates; resources resolve through the application.</summary>
        internal static CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> CreateContext(IServiceProvider? services) => new(services);

        private static object Resource(string key) =>
            Application.Current!.FindResource(key) ?? throw new KeyNotFoundException($"No resource '{key}' in App.axaml.");
    }
}
