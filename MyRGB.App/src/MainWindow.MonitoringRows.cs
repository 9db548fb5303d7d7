/*
 * Builds in code four Avalonia item templates for monitoring views: a vertical per-thread load
 * meter, a drive row with a name, a detail and a usage bar, a three-column sensor row, and a
 * four-column panel for gauges. Each builder gets a XAML context from CreateContext, records its
 * new root as IntermediateRoot, and wraps every control in BeginInit and EndInit while pushing it
 * as parent on the context. Each binding follows the same sequence: set ProvideTargetProperty,
 * call ProvideValue on a compiled binding extension built over an INPC property accessor, clear
 * the target, then bind. PushParent and PopParent calls are paired and nested exactly like the
 * controls themselves, so the context's parent stack matches the element tree at every step.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using MyRGB.App.CompiledAvaloniaXaml;
using CompiledBinding = Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Returns a vertical ProgressBar fixed to the 0 to 100 range, whose value and tooltip both
        /// follow ThreadLoadPercent on the data context. For example, a load of 42.6 fills the bar
        /// to 42.6 of 100 and shows the tooltip "43 %".
        /// </summary>
        public static object BuildThreadMeter(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
            var meter = new ProgressBar();
            // The root is stored on the context before any child or binding is created, so markup
            // extensions evaluated later in this method can reach it.
            context.IntermediateRoot = meter;
            meter.BeginInit();
            context.PushParent(meter);
            meter.Classes.Add("meter");
            meter.Orientation = Orientation.Vertical;
            meter.Minimum = 0d;
            meter.Maximum = 100d;

            var valueExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.ThreadLoadPercent(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The target property is set only for the ProvideValue call and reset to null right
            // after, so the next extension never sees a stale target.
            context.ProvideTargetProperty = RangeBase.ValueProperty;
            CompiledBinding valueBinding = valueExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            meter.Bind(RangeBase.ValueProperty, valueBinding);

            // The 70-pixel height is the long axis because the orientation is vertical; 2-pixel
            // side margins keep adjacent thread meters apart.
            meter.Height = 70d;
            meter.MinWidth = 0d;
            meter.Margin = new Thickness(2d, 0d, 2d, 0d);

            var tipExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.ThreadLoadPercent(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The format "{0:0}" rounds to whole numbers, so 57.4 becomes "57 %".
            tipExtension.StringFormat = "{0:0} %";
            context.ProvideTargetProperty = ToolTip.TipProperty;
            CompiledBinding tipBinding = tipExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            meter.Bind(ToolTip.TipProperty, tipBinding);

            // This pop matches the PushParent above and comes before EndInit, so initialization
            // ends with the context's parent stack already restored.
            context.PopParent();
            meter.EndInit();
            return meter;
        }

        /// <summary>
        /// Returns a vertical StackPanel holding a header grid and a thin 0 to 100 bar bound to
        /// DrivePercent. In the header, the name sits in a star column and the detail sits in an
        /// auto column on the right.
        /// </summary>
        public static object BuildDriveRow(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
            var panel = new StackPanel();
            context.IntermediateRoot = panel;
            panel.BeginInit();
            context.PushParent(panel);
            panel.Spacing = 5d;
            // The 10-pixel bottom margin separates consecutive drive rows when they are stacked.
            panel.Margin = new Thickness(0d, 0d, 0d, 10d);

            var header = new Grid();
            header.BeginInit();
            // Each child is added to its parent and pushed on the context before its own
            // properties and bindings are set, so extensions resolve with the correct parent
            // chain.
            panel.Children.Add(header);
            context.PushParent(header);
            // The auto column takes the width of the detail text, and the star column gets
            // whatever remains for the name.
            header.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
            };

            var title = new TextBlock();
            title.BeginInit();
            header.Children.Add(title);
            context.PushParent(title);
            var titleExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.DriveName(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding titleBinding = titleExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            title.Bind(TextBlock.TextProperty, titleBinding);
            title.FontWeight = FontWeight.SemiBold;
            context.PopParent();
            title.EndInit();

            var detail = new TextBlock();
            detail.BeginInit();
            header.Children.Add(detail);
            context.PushParent(detail);
            // Column 1 is the auto column, so the detail is right-aligned against the name.
            Grid.SetColumn(detail, 1);
            detail.Classes.Add("muted");
            var detailExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.DriveDetail(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding detailBinding = detailExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            detail.Bind(TextBlock.TextProperty, detailBinding);
            context.PopParent();
            detail.EndInit();

            // The header is popped only after both of its text blocks are closed, which preserves
            // the nesting of push and pop calls.
            context.PopParent();
            header.EndInit();

            var meter = new ProgressBar();
            meter.BeginInit();
            panel.Children.Add(meter);
            context.PushParent(meter);
            meter.Classes.Add("meter");
            meter.Minimum = 0d;
            meter.Maximum = 100d;
            var valueExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.DrivePercent(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = RangeBase.ValueProperty;
            CompiledBinding valueBinding = valueExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            meter.Bind(RangeBase.ValueProperty, valueBinding);
            // A 6-pixel height makes this a thin horizontal usage strip under the header.
            meter.Height = 6d;
            context.PopParent();
            meter.EndInit();

            context.PopParent();
            panel.EndInit();
            return panel;
        }

        /// <summary>
        /// Returns a row grid with three columns: a fixed 260-pixel column for the hardware label,
        /// a star column for the sensor name, and an auto column for the value. The two text
        /// columns are trimmed with an ellipsis, so long text cannot push the value out of view.
        /// </summary>
        public static object BuildSensorRow(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
            var row = new Grid();
            context.IntermediateRoot = row;
            row.BeginInit();
            context.PushParent(row);
            row.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(260d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
            };
            // The 2-pixel top and bottom margins give 4 pixels between adjacent sensor rows.
            row.Margin = new Thickness(0d, 2d, 0d, 2d);

            var label = new TextBlock();
            label.BeginInit();
            row.Children.Add(label);
            context.PushParent(label);
            label.Classes.Add("muted");
            var labelExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.SensorRowHardware(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding labelBinding = labelExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            label.Bind(TextBlock.TextProperty, labelBinding);
            // Text longer than the 260-pixel column is cut and ends with an ellipsis instead of
            // overflowing.
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            label.EndInit();

            var description = new TextBlock();
            description.BeginInit();
            row.Children.Add(description);
            context.PushParent(description);
            Grid.SetColumn(description, 1);
            var descriptionExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.SensorRowName(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding descriptionBinding = descriptionExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            description.Bind(TextBlock.TextProperty, descriptionBinding);
            description.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            description.EndInit();

            var value = new TextBlock();
            value.BeginInit();
            row.Children.Add(value);
            context.PushParent(value);
            // Column 2 is the auto column, so the value keeps its natural width and the name
            // column shrinks to make room.
            Grid.SetColumn(value, 2);
            var valueExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.SensorRowValue(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding valueBinding = valueExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            value.Bind(TextBlock.TextProperty, valueBinding);
            // The font is looked up by resource key "BrandMono" while the value block is the
            // current parent. It is applied through XamlDynamicSetters because ProvideValue
            // returns an untyped object.
            var monoFont = new StaticResourceExtension("BrandMono");
            context.ProvideTargetProperty = TextBlock.FontFamilyProperty;
            object monoFontValue = monoFont.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.SetFontFamily(value, monoFontValue);
            value.FontSize = 12d;
            context.PopParent();
            value.EndInit();

            context.PopParent();
            row.EndInit();
            return row;
        }

        /// <summary>
        /// Returns an empty UniformGrid with four columns; children added elsewhere fill rows of
        /// four, so six gauges take two rows.
        /// </summary>
        public static object BuildGaugePanel(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
            var grid = new UniformGrid();
            context.IntermediateRoot = grid;
            grid.BeginInit();
            // Columns is set at Template priority rather than as a local value, so a locally set
            // Columns on the grid would override it.
            grid.SetValue(UniformGrid.ColumnsProperty, 4, BindingPriority.Template);
            grid.EndInit();
            return grid;
        }
    }
}
