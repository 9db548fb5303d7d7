/*
 * Builds shared templates for the main window: an alert template that creates a bordered row of
 * icon, message and action button, and a panel template that wraps items. The alert's content
 * comes entirely from bindings to the item's Icon, Accent, Text, ActionLabel, Action and HasAction
 * members.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MyRGB.App;

/// <summary>
/// Main application window. Hosts navigation and page presentation.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Template for an alert: icon, message and an optional action button.
    /// </summary>
    internal static readonly IDataTemplate AlertTemplate = new FuncDataTemplate<object>((_, _) => BuildAlert());

    /// <summary>
    /// Items panel that wraps its children.
    /// </summary>
    internal static readonly ITemplate<Panel?> WrapItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Builds a new control tree on each call, because a control can have only one parent; bindings
    /// resolve against the data context the alert receives.
    /// </summary>
    private static Control BuildAlert()
    {
        var border = new Border();
        border.Classes.Add("alert");

        // The icon and button columns size to their content, and the message fills the width left
        // between them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        border.Child = grid;

        var icon = new PathIcon();
        grid.Children.Add(icon);
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        icon.Bind(TemplatedControl.ForegroundProperty, new Binding("Accent"));
        icon.Width = 16;
        icon.Height = 16;
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;

        var message = new TextBlock();
        grid.Children.Add(message);
        Grid.SetColumn(message, 1);
        message.Classes.Add("body");
        message.Bind(TextBlock.TextProperty, new Binding("Text"));
        message.VerticalAlignment = VerticalAlignment.Center;

        var action = new Button();
        grid.Children.Add(action);
        Grid.SetColumn(action, 2);
        action.Classes.Add("ghost");
        action.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
        action.Bind(Button.CommandProperty, new Binding("Action"));
        // A hidden button takes no space, so its Auto column shrinks away when HasAction is false.
        action.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));
        action.Margin = new Thickness(12, 0, 0, 0);

        return border;
    }
}
