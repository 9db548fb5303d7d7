/*
 * Builds, in code, the visual for one gallery entry: a fixed-width card whose dynamic values all
 * come from bindings to property names on its DataContext. The card stacks a preview area, a title
 * and metadata row, an optional description and unsupported warning, an action row, a collapsible
 * report form and a status line. Optional parts are shown or hidden by boolean bindings, and the
 * buttons only forward clicks to bound commands, so state changes belong to whatever object
 * becomes the card's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.Api;
using MyRGB.Audio;
using MyRGB.Core;
using MyRGB.Core.Devices;
using MyRGB.Core.Effects;
using MyRGB.App.Controls;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call returns a new, independent control tree with no DataContext of its own, so none of
    /// its bindings resolve until the caller supplies one.
    /// </summary>
    private Control BuildGalleryTile()
    {
        // A NaN height lets the card grow with its content, while the fixed 260-pixel width forces
        // long titles and descriptions to trim or wrap.
        var tile = new Border
        {
            Height = double.NaN,
            Width = 260,
            Padding = new Thickness(10)
        };
        tile.Classes.Add("tile");

        var content = new StackPanel { Spacing = 8 };
        tile.Child = content;

        var previewHost = new Panel { Height = 84 };
        content.Children.Add(previewHost);

        var preview = new EffectPreview();
        preview.Bind(EffectPreview.DefinitionProperty, new Binding("Effect"));
        preview.Bind(EffectPreview.SettingsProperty, new Binding("Settings"));
        preview.CornerRadius = 9;
        // The nearest Border above the preview is the card itself (preview, then Panel, then
        // StackPanel, then tile), so the preview animates only while the pointer is over the card.
        // Wrapping the preview in another Border would make this binding follow that Border
        // instead.
        preview.Bind(EffectPreview.AnimateProperty, new Binding("IsPointerOver")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Border) }
        });
        preview.Bind(Visual.IsVisibleProperty, new Binding("Supported"));
        previewHost.Children.Add(preview);

        // The swatch and the preview share one panel and bind to Supported and its negation, so
        // exactly one of them shows in the 84-pixel slot at a time.
        var swatch = new Border();
        swatch.Bind(Border.BackgroundProperty, new Binding("Swatch"));
        swatch.CornerRadius = new CornerRadius(9);
        swatch.Bind(Visual.IsVisibleProperty, new Binding("!Supported"));
        previewHost.Children.Add(swatch);

        var info = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(4, 0, 4, 0)
        };
        content.Children.Add(info);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(title);

        var metaRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        info.Children.Add(metaRow);

        // The line reads as the Author value, a middle-dot separator and then the Downloads value;
        // each run is bound separately, so either part updates on its own.
        var meta = new TextBlock();
        meta.Classes.Add("muted");
        var authorRun = new Run();
        authorRun.Bind(Run.TextProperty, new Binding("Author"));
        meta.Inlines!.Add(authorRun);
        meta.Inlines.Add(" ");
        meta.Inlines.Add(new Run { Text = " · " });
        meta.Inlines.Add(" ");
        var categoryRun = new Run();
        categoryRun.Bind(Run.TextProperty, new Binding("Downloads"));
        meta.Inlines.Add(categoryRun);
        metaRow.Children.Add(meta);

        // The heart badge sits to the right of the metadata text in the same horizontal row and
        // appears only when AuthorSupporter is true.
        var supporterBadge = new Border();
        supporterBadge.Classes.Add("supporter");
        supporterBadge.Bind(Visual.IsVisibleProperty, new Binding("AuthorSupporter"));
        ToolTip.SetTip(supporterBadge, "Supports MyRGB");
        supporterBadge.Child = new TextBlock { Text = "♥" };
        metaRow.Children.Add(supporterBadge);

        var description = new TextBlock();
        description.Classes.Add("muted");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.TextWrapping = TextWrapping.Wrap;
        // With wrapping, two lines and character ellipsis together, a long description is cut off
        // partway through its second line instead of growing the card.
        description.MaxLines = 2;
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        description.Margin = new Thickness(0, 4, 0, 0);
        info.Children.Add(description);

        var warning = new TextBlock();
        warning.Classes.Add("muted");
        warning.Bind(TextBlock.TextProperty, new Binding("Unsupported"));
        // If no WarningBrush resource is found, the Foreground is never set here and the text
        // keeps the look given by the muted class.
        if (this.TryFindResource("WarningBrush", out var warningBrush))
        {
            warning.Foreground = warningBrush as IBrush;
        }
        // This uses the same negated Supported binding as the swatch, so an unsupported entry
        // shows the swatch and this warning together.
        warning.Bind(Visual.IsVisibleProperty, new Binding("!Supported"));
        info.Children.Add(warning);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(2, 0, 2, 0)
        };
        content.Children.Add(actions);

        var installButton = new Button { Content = "Install" };
        installButton.Classes.Add("accent");
        // Install has no visibility binding and so appears on every card; whether it is enabled is
        // left to the bound command.
        installButton.Bind(Button.CommandProperty, new Binding("InstallCommand"));
        actions.Children.Add(installButton);

        var removeButton = new Button { Content = "Remove" };
        removeButton.Classes.Add("link");
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        // Remove appears only when IsMine is true, and Report only when CanReport is true.
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsMine"));
        actions.Children.Add(removeButton);

        var reportButton = new Button { Content = "Report" };
        reportButton.Classes.Add("link");
        reportButton.Bind(Button.CommandProperty, new Binding("AskReportCommand"));
        reportButton.Bind(Visual.IsVisibleProperty, new Binding("CanReport"));
        actions.Children.Add(reportButton);

        // The reason box and its buttons are shown while Reporting is true; Report and Cancel
        // are expected to toggle that state through their commands.
        var reportPanel = new StackPanel { Spacing = 6 };
        reportPanel.Bind(Visual.IsVisibleProperty, new Binding("Reporting"));
        reportPanel.Margin = new Thickness(2, 0, 2, 0);
        content.Children.Add(reportPanel);

        var reasonBox = new TextBox();
        reasonBox.Bind(TextBox.TextProperty, new Binding("ReportReason"));
        reasonBox.Watermark = "What's wrong with it?";
        // Typing stops at 500 characters, which keeps the reason that reaches ReportReason through
        // this box within that length.
        reasonBox.MaxLength = 500;
        reportPanel.Children.Add(reasonBox);

        var reportActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        reportPanel.Children.Add(reportActions);

        var sendButton = new Button { Content = "Send report" };
        sendButton.Classes.Add("ghost");
        sendButton.Bind(Button.CommandProperty, new Binding("SendReportCommand"));
        reportActions.Children.Add(sendButton);

        var cancelButton = new Button { Content = "Cancel" };
        cancelButton.Classes.Add("link");
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelReportCommand"));
        reportActions.Children.Add(cancelButton);

        // Status is the last child of the card, so its text appears below both the action row and
        // the report form.
        var status = new TextBlock();
        status.Classes.Add("muted");
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(2, 0, 2, 0);
        content.Children.Add(status);

        return tile;
    }
}
