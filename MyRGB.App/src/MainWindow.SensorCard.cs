/*
 * Builds, for MainWindow, one sensor card: a bordered panel stacking a caption, a large reading, a
 * fallback notice and a thin meter. The reading and the notice bind visibility to Available and
 * its negation, so they show in opposite cases. The reading text and the meter bar share the Brush
 * binding for their color.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MyRGB.Core;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one sensor card. None of the bindings name a source, so they read Label, Value,
    /// Brush, Available and Percent from whatever DataContext the card receives.
    /// </summary>
    private Control BuildSensorCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 14, 0),
            Padding = new Thickness(16, 14, 16, 14),
        };
        card.Classes.Add("panel");

        var stack = new StackPanel { Spacing = 6 };
        card.Child = stack;

        var caption = new TextBlock();
        caption.Classes.Add("kicker");
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));
        stack.Children.Add(caption);

        var reading = new TextBlock
        {
            FontSize = 30,
            FontWeight = FontWeight.Bold,
        };
        reading.Bind(TextBlock.TextProperty, new Binding("Value"));
        reading.Bind(TextBlock.ForegroundProperty, new Binding("Brush"));
        reading.Bind(Visual.IsVisibleProperty, new Binding("Available"));
        stack.Children.Add(reading);

        var notice = new TextBlock
        {
            Text = "needs admin",
            FontSize = 15,
        };
        // The subtle color is applied only when the resource is found and is an IBrush; otherwise
        // the notice keeps its default foreground.
        if (this.TryFindResource("SubtleBrush", out var subtle) && subtle is IBrush subtleBrush)
            notice.Foreground = subtleBrush;
        // The leading "!" negates Available, so this text appears where the reading is hidden.
        notice.Bind(Visual.IsVisibleProperty, new Binding("!Available"));
        notice.Margin = new Thickness(0, 8, 0, 9);
        stack.Children.Add(notice);

        // The fixed 0 to 100 range reads Percent directly as a percentage, so a Percent of 42
        // fills 42 percent of the bar.
        var meter = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
        };
        meter.Classes.Add("meter");
        meter.Bind(ProgressBar.ValueProperty, new Binding("Percent"));
        meter.Height = 5;
        meter.Bind(ProgressBar.ForegroundProperty, new Binding("Brush"));
        stack.Children.Add(meter);

        return card;
    }
}
