using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MyRGB.App.Controls;

namespace MyRGB.App
{
    public partial class MainWindow : Avalonia.Controls.Window
    {
        private partial class TemplateBuilders
        {
            public static object BuildEffectPanel(System.IServiceProvider p)
            {
                var panel = new WrapPanel();
                panel.SetValue(WrapPanel.ItemWidthProperty, 134d, BindingPriority.Template);
                return panel;
            }

            public static object BuildEffectCard(System.IServiceProvider p)
            {
                var card = new StackPanel();
                card.Bind(ToolTip.TipProperty, new Binding("Id"));
                card.Spacing = 1;

                var preview = new EffectPreview();
                card.Children.Add(preview);
                preview.Bind(EffectPreview.DefinitionProperty, new Binding("Definition"));
                preview.Height = 40;
                preview.Margin = new Thickness(0, 0, 0, 7);

                var name = new TextBlock();
                card.Children.Add(name);
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                name.FontWeight = FontWeight.SemiBold;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                name.Margin = new Thickness(4, 0, 4, 0);

                var description = new TextBlock();
                card.Children.Add(description);
                description.Classes.Add("muted");
                description.FontSize = 11;
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                description.Margin = new Thickness(4, 0, 4, 0);

                return card;
            }

            public static object BuildColorEditor(System.IServiceProvider p)
            {
                var grid = new Grid();
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                };
                grid.Margin = new Thickness(0, 4, 0, 10);

                var hex = new TextBlock();
                grid.Children.Add(hex);
                hex.Bind(TextBlock.TextProperty, new Binding("Label"));
                hex.VerticalAlignment = VerticalAlignment.Center;

                var picker = new ColorPicker();
                grid.Children.Add(picker);
                Grid.SetColumn(picker, 1);
                picker.Bind(ColorView.ColorProperty, new Binding("Color"));
                picker.IsAlphaVisible = false;

                return grid;
            }

            public static object BuildNumberEditor(System.IServiceProvider p)
            {
                var grid = new Grid();
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                };
                grid.RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto))
                };
                grid.Margin = new Thickness(0, 4, 0, 6);

                var label = new TextBlock();
                grid.Children.Add(label);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));

                var accent = new TextBlock();
                grid.Children.Add(accent);
                Grid.SetColumn(accent, 1);
                accent.Bind(TextBlock.TextProperty, new Binding("Text"));
                var mono = new StaticResourceExtension("BrandMono").ProvideValue(p);
                if (mono is FontFamily family)
                    accent.FontFamily = family;
                accent.FontSize = 12;
                var ink = new StaticResourceExtension("InkSecondaryBrush").ProvideValue(p);
                if (ink is IBrush brush)
                    accent.Foreground = brush;

                var slider = new Slider();
                grid.Children.Add(slider);
                Grid.SetRow(slider, 1);
                Grid.SetColumnSpan(slider, 2);
                slider.Bind(Avalonia.Controls.Primitives.RangeBase.MinimumProperty, new Binding("Min"));
                slider.Bind(Avalonia.Controls.Primitives.RangeBase.MaximumProperty, new Binding("Max"));
                slider.Bind(Avalonia.Controls.Primitives.RangeBase.SmallChangeProperty, new Binding("Step"));
                slider.Bind(Slider.TickFrequencyProperty, new Binding("Step"));
                slider.IsSnapToTickEnabled = true;
                slider.Bind(Avalonia.Controls.Primitives.RangeBase.ValueProperty, new Binding("Number"));

                return grid;
            }
        }
    }
}
