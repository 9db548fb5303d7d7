/*
 * Builds the visual tree for one metric card, and for each of its labelled sub-readings, in code
 * rather than XAML. Every binding has no explicit source, so it reads from the DataContext the
 * card receives. The card expects Accent, Title, Subtitle, Value, Unit, History, Color, Max and
 * Lines. Each entry of Lines is rendered by BuildMetricLine against its own Label and Value. A
 * helper also supplies a one-row grid panel template.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MyRGB.App.Controls;
using MyRGB.App.ViewModels;
using MyRGB.Audio;
using MyRGB.Battery;
using MyRGB.Cloud;
using MyRGB.Core;
using MyRGB.Sensors;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The card stacks a header (status dot and titles), the large reading with its unit, a
    /// 64-pixel sparkline, then the wrapping row of sub-readings.
    /// </summary>
    private Control BuildMetricCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 14, 14),
            Padding = new Thickness(18, 16, 18, 14)
        };
        card.Classes.Add("panel");

        var content = new StackPanel { Spacing = 10 };
        card.Child = content;

        // The Auto column fits the 8-pixel dot plus its 9-pixel right margin, and the star column
        // takes the rest for the titles.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        content.Children.Add(header);

        var statusDot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0)
        };
        statusDot.Bind(Shape.FillProperty, new Binding("Accent"));
        header.Children.Add(statusDot);

        var titles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        var title = new TextBlock();
        title.Classes.Add("section");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        titles.Children.Add(title);

        var subtitle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        titles.Children.Add(subtitle);

        var reading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(reading);

        var value = new TextBlock
        {
            FontSize = 34,
            FontWeight = FontWeight.Bold,
            LetterSpacing = -1
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        reading.Children.Add(value);

        var unit = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 7)
        };
        unit.Classes.Add("muted");
        unit.Bind(TextBlock.TextProperty, new Binding("Unit"));
        reading.Children.Add(unit);

        // The series, stroke color and scale ceiling are all bound, so the view model sets the
        // chart's range through Max.
        var history = new Sparkline { Height = 64 };
        history.Bind(Sparkline.ValuesProperty, new Binding("History"));
        history.Bind(Sparkline.ColorProperty, new Binding("Color"));
        history.Bind(Sparkline.MaximumProperty, new Binding("Max"));
        content.Children.Add(history);

        // The item template ignores its arguments and builds a fresh line control for each item;
        // that control takes the item as its DataContext, and the WrapPanel starts a new row when
        // the card runs out of width.
        var lines = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<MetricLine>((_, _) => BuildMetricLine())
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        content.Children.Add(lines);

        return card;
    }

    private Control BuildMetricLine()
    {
        var line = new StackPanel
        {
            Margin = new Thickness(0, 0, 22, 0),
            Spacing = 1
        };

        var label = new TextBlock();
        label.Classes.Add("kicker");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        line.Children.Add(label);

        var value = new TextBlock { FontSize = 13 };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The lookup searches from the window up through application resources; if BrandMono is
        // absent or not a FontFamily, the value keeps its inherited font.
        if (this.TryFindResource("BrandMono", out var mono) && mono is FontFamily family)
            value.FontFamily = family;
        line.Children.Add(value);

        return line;
    }

    private static ITemplate<Panel?> CreateSingleRowItemsPanel()
    {
        // With Rows = 1, all items sit side by side in equal-width cells; the template creates a
        // new panel for each control that uses it.
        return new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });
    }
}
