using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    /// <summary>Swatches sit side by side in one row.</summary>
    private static readonly ITemplate<Panel?> SwatchPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 });

    /// <summary>One colour swatch: picks its colour, and shows it picked.</summary>
    private static readonly IDataTemplate SwatchTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("swatch");
            button.Width = button.Height = 30;
            // Toggles the "picked" class from the item's IsSelected, so the style follows the
            // selection without code in the item.
            button.BindClass("picked", new Binding("IsSelected"), null);
            button.Bind(Button.CommandProperty, new Binding("PickCommand"));
            // The swatch colour comes from the item's Brush, not from a style, so each button
            // shows its own colour.
            button.Bind(TemplatedControl.BackgroundProperty, new Binding("Brush"));
            return button;
        });
}
