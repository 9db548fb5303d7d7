/*
 * Builds, in code rather than markup, the card that shows one vendor software entry. It has a
 * header with name, running text, version and a verdict badge, then the verdict text, three
 * optional lists, an optional tip and an uninstall flow. No data is read here: every value comes
 * from bindings by property name against whatever object becomes the card's DataContext, so the
 * same builder serves every item. Each section's visibility follows a boolean property on that
 * object, and the single Confirming flag switches between the uninstall action row and the
 * confirmation box. The service provider is only passed on to the helper builders that make list
 * panels and list items.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Markup.Xaml;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Returns object so it can be used as a template factory. The result is always the root
        /// Border with the whole tree already attached below it.
        /// </summary>
        public static object BuildVendorCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 14),
                Padding = new Thickness(22, 18, 22, 18)
            };
            card.Classes.Add("panel");

            var content = new StackPanel { Spacing = 12 };
            card.Child = content;

            // Header: name, vendor line and status badge
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            content.Children.Add(header);

            var titles = new StackPanel { Spacing = 2 };
            // No Grid.SetColumn call here, so the titles stay in column 0 by default.
            header.Children.Add(titles);

            var title = new TextBlock
            {
                FontSize = 17,
                FontWeight = FontWeight.SemiBold
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            titles.Children.Add(title);

            var subtitle = new TextBlock();
            subtitle.Classes.Add("muted");
            // The subtitle is built from separate inline Runs rather than one formatted string, so
            // RunningText and Version each update on their own. The three literal inlines between
            // them add up to a dot separator padded with spaces.
            var vendorRun = new Run();
            vendorRun.Bind(Run.TextProperty, new Binding("RunningText"));
            subtitle.Inlines!.Add(vendorRun);
            subtitle.Inlines.Add(" ");
            subtitle.Inlines.Add(new Run("  ·  "));
            subtitle.Inlines.Add(" ");
            var versionRun = new Run();
            versionRun.Bind(Run.TextProperty, new Binding("Version"));
            subtitle.Inlines.Add(versionRun);
            titles.Children.Add(subtitle);

            var badge = new Border
            {
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Top
            };
            badge.Classes.Add("badge");
            // Column 1 is the Auto column declared on the header grid.
            Grid.SetColumn(badge, 1);
            header.Children.Add(badge);

            var badgeContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7
            };
            badge.Child = badgeContent;

            var statusDot = new Ellipse
            {
                Width = 8,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The dot color and the badge title come from two separate properties, so the view
            // model has to keep VerdictBrush and VerdictTitle describing the same verdict.
            statusDot.Bind(Shape.FillProperty, new Binding("VerdictBrush"));
            badgeContent.Children.Add(statusDot);

            // The foreground is a fixed white brush rather than a resource lookup, so it stays
            // white whatever theme resources are active.
            var statusText = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(Colors.White)
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("VerdictTitle"));
            badgeContent.Children.Add(statusText);

            var description = new TextBlock();
            description.Classes.Add("body");
            description.Bind(TextBlock.TextProperty, new Binding("Verdict"));
            content.Children.Add(description);

            // Features now handled by the app
            var replacedSection = new StackPanel { Spacing = 6 };
            // Visibility follows HasControlledDevices rather than the list's item count, so the
            // view model must keep each Has* flag in step with its collection. Otherwise a kicker
            // heading shows above an empty list, or a filled list stays hidden.
            replacedSection.Bind(Visual.IsVisibleProperty, new Binding("HasControlledDevices"));
            content.Children.Add(replacedSection);

            var replacedKicker = new TextBlock { Text = "MYRGB NOW RUNS" };
            replacedKicker.Classes.Add("kicker");
            replacedSection.Children.Add(replacedKicker);

            var replacedList = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildWrapItemsPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)BuildBadgeItem(serviceProvider))
            };
            replacedList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ControlledDevices"));
            replacedSection.Children.Add(replacedList);

            // Features the app does not cover
            var missingSection = new StackPanel { Spacing = 6 };
            missingSection.Bind(Visual.IsVisibleProperty, new Binding("HasLosses"));
            content.Children.Add(missingSection);

            var missingKicker = new TextBlock { Text = "WHAT MYRGB DOESN'T REPLACE" };
            missingKicker.Classes.Add("kicker");
            missingSection.Children.Add(missingKicker);

            var missingList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)BuildBulletItem(serviceProvider))
            };
            missingList.Bind(ItemsControl.ItemsSourceProperty, new Binding("YouWouldLose"));
            missingSection.Children.Add(missingList);

            // Informational note
            var note = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 9, 12, 9)
            };
            // GetResourceObservable resolves the key from this control's position in the tree and
            // pushes a new brush whenever the resource changes, for example on a theme switch.
            // Until the card is attached, no brush is found.
            note.Bind(Border.BackgroundProperty, note.GetResourceObservable("InfoWashBrush"));
            note.Bind(Visual.IsVisibleProperty, new Binding("HasTip"));
            content.Children.Add(note);

            // The icon gets an Auto column and the text gets the star column, so the tip text
            // takes all width left beside the 14-pixel icon and its margin.
            var noteGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            note.Child = noteGrid;

            var noteIcon = new PathIcon
            {
                Data = Controls.NavIcons.Info,
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 10, 0)
            };
            noteIcon.Bind(PathIcon.ForegroundProperty, noteIcon.GetResourceObservable("InfoBrush"));
            noteGrid.Children.Add(noteIcon);

            var noteText = new TextBlock();
            Grid.SetColumn(noteText, 1);
            noteText.Classes.Add("body");
            noteText.Bind(TextBlock.TextProperty, new Binding("Tip"));
            noteGrid.Children.Add(noteText);

            // Components installed with the vendor software
            var componentsSection = new StackPanel { Spacing = 6 };
            componentsSection.Bind(Visual.IsVisibleProperty, new Binding("HasComponents"));
            content.Children.Add(componentsSection);

            var componentsKicker = new TextBlock { Text = "INSTALLED ALONG WITH IT" };
            componentsKicker.Classes.Add("kicker");
            componentsSection.Children.Add(componentsKicker);

            var componentsList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<ViewModels.ComponentViewModel>((_, _) => (Control)BuildPluginItem(serviceProvider))
            };
            componentsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Components"));
            componentsSection.Children.Add(componentsList);

            // Actions
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            // Bound to the negation of Confirming while the confirmation box binds to
            // the plain flag, so toggling that one property swaps the action row for the
            // confirmation. The two are never shown together.
            actions.Bind(Visual.IsVisibleProperty, new Binding("!Confirming"));
            content.Children.Add(actions);

            var uninstallButton = new Button();
            uninstallButton.Classes.Add("accent");
            // The name is formatted into the label, so a Name of "Hub" gives the label "Uninstall
            // Hub…".
            uninstallButton.Bind(ContentControl.ContentProperty, new Binding("Name") { StringFormat = "Uninstall {0}…" });
            uninstallButton.Bind(Button.CommandProperty, new Binding("AskUninstallCommand"));
            // When CanUninstall is false the action row is still visible but empty, since this
            // button is its only child.
            uninstallButton.Bind(Visual.IsVisibleProperty, new Binding("CanUninstall"));
            actions.Children.Add(uninstallButton);

            // Uninstall confirmation
            var confirm = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12)
            };
            confirm.Bind(Border.BackgroundProperty, confirm.GetResourceObservable("SurfaceRaisedBrush"));
            confirm.Bind(Border.BorderBrushProperty, confirm.GetResourceObservable("WarningBrush"));
            confirm.Bind(Visual.IsVisibleProperty, new Binding("Confirming"));
            content.Children.Add(confirm);

            var confirmContent = new StackPanel { Spacing = 10 };
            confirm.Child = confirmContent;

            var confirmText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            confirmText.Classes.Add("body");
            // The name is inserted into a fixed sentence. With "Hub" the text begins "This opens
            // Hub’s own uninstaller."
            confirmText.Bind(TextBlock.TextProperty, new Binding("Name")
            {
                StringFormat = "This opens {0}’s own uninstaller. Windows will probably ask for permission. Your MyRGB presets and settings are not affected."
            });
            confirmContent.Children.Add(confirmText);

            var confirmButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            confirmContent.Children.Add(confirmButtons);

            var openUninstallerButton = new Button { Content = "Open uninstaller" };
            openUninstallerButton.Classes.Add("accent");
            // Nothing in this builder resets Confirming. Returning to the action row depends on
            // the bound commands changing that flag.
            openUninstallerButton.Bind(Button.CommandProperty, new Binding("UninstallCommand"));
            confirmButtons.Children.Add(openUninstallerButton);

            var cancelButton = new Button { Content = "Cancel" };
            cancelButton.Classes.Add("ghost");
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelUninstallCommand"));
            confirmButtons.Children.Add(cancelButton);

            // This is added directly to content, outside both the action row and the confirmation
            // box, so Status stays visible whichever of the two Confirming selects. An empty
            // Status just leaves a blank line.
            var uninstallStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
            uninstallStatus.Classes.Add("muted");
            uninstallStatus.Bind(TextBlock.TextProperty, new Binding("Status"));
            content.Children.Add(uninstallStatus);

            // The bindings stay inactive until a DataContext reaches the card. Once it does, every
            // section fills in and toggles itself without further calls.
            return card;
        }
    }
}
