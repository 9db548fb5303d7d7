/*
 * Supplies MainWindow with a code-built preset card: a glow border wraps a clickable button that
 * holds a context menu, a live effect preview or a static swatch, and a footer with the name and a
 * badge. Each part binds to the item view model that becomes its DataContext. The method sets no
 * DataContext itself, so the card shows nothing until its host supplies one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using MyRGB.App.Controls;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one preset card in code. Every binding is by name against the card's DataContext, so
    /// each property named here (GlowShadow, IsActive, AccentBrush, ApplyCommand and the rest) must
    /// exist on the item view model or the binding stays unset.
    /// </summary>
    private static Control BuildPresetCard()
    {
        // The glow border is the returned root rather than the button, so the GlowShadow shadow
        // surrounds the whole card.
        Border glow = new Border();
        glow.Classes.Add("cardglow");
        glow.Bind(Border.BoxShadowProperty, new Binding("GlowShadow"));

        Button card = new Button();
        glow.Child = card;
        card.Classes.Add("card");
        // Adds or removes the "active" style class as IsActive changes, so card.active styles can
        // mark the selected preset.
        card.BindClass("active", new Binding("IsActive"), null);
        card.Bind(TemplatedControl.BorderBrushProperty, new Binding("AccentBrush"));
        // Clicking the card and choosing Apply from the menu run the same ApplyCommand.
        card.Bind(Button.CommandProperty, new Binding("ApplyCommand"));

        ContextMenu menu = new ContextMenu();
        card.ContextMenu = menu;

        MenuItem applyItem = new MenuItem();
        menu.Items.Add(applyItem);
        applyItem.Header = "Apply";
        applyItem.Bind(MenuItem.CommandProperty, new Binding("ApplyCommand"));

        MenuItem editItem = new MenuItem();
        menu.Items.Add(editItem);
        editItem.Header = "Edit in Studio";
        editItem.Bind(MenuItem.CommandProperty, new Binding("EditInStudioCommand"));

        MenuItem deleteItem = new MenuItem();
        menu.Items.Add(deleteItem);
        deleteItem.Header = "Delete";
        deleteItem.Bind(MenuItem.CommandProperty, new Binding("DeleteCommand"));
        // The leading '!' negates IsBuiltIn, which hides Delete for built-in presets.
        deleteItem.Bind(Visual.IsVisibleProperty, new Binding("!IsBuiltIn"));

        Grid content = new Grid();
        card.Content = content;
        RowDefinitions rowDefinitions = new RowDefinitions();
        rowDefinitions.Capacity = 2;
        // Row 0 takes all leftover height for the picture, and row 1 sizes itself to the footer.
        rowDefinitions.Add(new RowDefinition(new GridLength(1.0, GridUnitType.Star)));
        rowDefinitions.Add(new RowDefinition(new GridLength(0.0, GridUnitType.Auto)));
        content.RowDefinitions = rowDefinitions;
        content.Margin = new Thickness(8.0, 8.0, 8.0, 8.0);

        // The preview and the swatch share row 0, and their HasPreview and !HasPreview visibility
        // bindings let only one of them show at a time.
        EffectPreview preview = new EffectPreview();
        content.Children.Add(preview);
        preview.Bind(EffectPreview.DefinitionProperty, new Binding("Definition"));
        preview.Bind(EffectPreview.SettingsProperty, new Binding("Settings"));
        preview.CornerRadius = 9.0;
        preview.Bind(Visual.IsVisibleProperty, new Binding("HasPreview"));
        // The Or converter animates the preview when either input is true. An inactive card
        // animates only while hovered, and an active card always animates.
        MultiBinding animate = new MultiBinding();
        animate.Converter = BoolConverters.Or;
        animate.Bindings.Add(new Binding("IsActive"));
        // IsPointerOver comes from the card button, found as a visual ancestor, and not from the
        // view model.
        animate.Bindings.Add(new Binding("IsPointerOver")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual
            }
        });
        preview.Bind(EffectPreview.AnimateProperty, animate);

        Border swatch = new Border();
        content.Children.Add(swatch);
        swatch.Bind(Border.BackgroundProperty, new Binding("Swatch"));
        swatch.CornerRadius = new CornerRadius(9.0, 9.0, 9.0, 9.0);
        swatch.Bind(Visual.IsVisibleProperty, new Binding("!HasPreview"));

        Grid footer = new Grid();
        content.Children.Add(footer);
        Grid.SetRow(footer, 1);
        ColumnDefinitions columnDefinitions = new ColumnDefinitions();
        columnDefinitions.Capacity = 2;
        columnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
        columnDefinitions.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
        footer.ColumnDefinitions = columnDefinitions;
        // The 9-unit top margin separates the title row from the picture above it.
        footer.Margin = new Thickness(4.0, 9.0, 4.0, 1.0);

        TextBlock title = new TextBlock();
        footer.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.FontWeight = FontWeight.SemiBold;
        // Long names are trimmed with an ellipsis inside the star column instead of pushing the
        // badge out of its Auto column.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;

        Border badge = new Border();
        footer.Children.Add(badge);
        Grid.SetColumn(badge, 1);
        badge.Classes.Add("badge");

        TextBlock badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));

        return glow;
    }
}
