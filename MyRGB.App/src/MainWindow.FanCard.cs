/*
 * Builds the controls for a set of fan cards in code: a wrap panel to hold them and one bordered
 * card per item. Each card binds its title, speed badge, mode selector and status line by property
 * name to the item's data context. Neither builder reads the service provider it is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using MyRGB.App.Services;
using MyRGB.App.ViewModels;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// A WrapPanel lets the cards flow across and wrap onto new rows as the available width
        /// shrinks.
        /// </summary>
        public static object BuildFanPanel(IServiceProvider services)
        {
            return new WrapPanel();
        }

        public static object BuildFanCard(IServiceProvider services)
        {
            // With a fixed 264 width and 12 of right and bottom margin, every card takes the same
            // space and leaves an even gap in the wrap panel.
            var card = new Border
            {
                Width = 264d,
                Margin = new Thickness(0d, 0d, 12d, 12d),
                Padding = new Thickness(14d, 12d, 14d, 12d)
            };
            card.Classes.Add("panel");

            var stack = new StackPanel
            {
                Spacing = 8d
            };
            card.Child = stack;

            // The star column takes whatever width the auto column (the badge) leaves, so a long
            // name is trimmed with an ellipsis instead of pushing the badge out.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
                }
            };
            stack.Children.Add(header);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The tooltip shows the full name when the title is cut short.
            title.Bind(ToolTip.TipProperty, new Binding("Name"));
            header.Children.Add(title);

            var badge = new Border();
            // Column 1 is the auto-sized column.
            Grid.SetColumn(badge, 1);
            badge.Classes.Add("badge");
            var badgeText = new TextBlock();
            badgeText.Bind(TextBlock.TextProperty, new Binding("Speed"));
            badge.Child = badgeText;
            header.Children.Add(badge);

            var selector = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            selector.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
            // The combo box shows a selection only when Mode equals one of the items in Choices.
            selector.Bind(ComboBox.SelectedItemProperty, new Binding("Mode"));
            stack.Children.Add(selector);

            var description = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            description.Classes.Add("muted");
            description.Bind(TextBlock.TextProperty, new Binding("Status"));
            stack.Children.Add(description);

            return card;
        }
    }
}
