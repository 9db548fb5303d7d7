using System;
using Avalonia.Controls;
using MyRGB.Core;
using MyRGB.Core.Engine;
using MyRGB.Core.Services;
using MyRGB.Services;
using MyRGB.Core.Analyzers;
using MyRGB.Core.Providers;
using MyRGB.Core.Scenes;
using System.Text.Json;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using MyRGB.Core.Models;



namespace MyRGB.App;

public partial class MainWindow : Window
{

    public MainWindow()
    {



        InitializeComponent();

        GridVisible.ColumnDefinitions[0].Width = new GridLength(0);
        GridVisible.ColumnDefinitions[1].Width = new GridLength(0);
        GridVisible.ColumnDefinitions[2].Width = new GridLength(0);

    }

    private MyRGB.App.ViewModels.MainViewModel? VM => DataContext as MyRGB.App.ViewModels.MainViewModel;
    private void Knob_PointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        // Zoom vs Scroll
        if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control) ||
            e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Meta))
        {
            // Left unhandled so the gesture passes on.
            return;
        }

        const double ticks = 0.1;
        // One notch moves 0.1% of the range; with min 0 and max 1000 that is 1.
        double stepPerTick = (VM!.EffectMax - VM!.EffectMin) * (ticks / 100.0);
        // An empty or inverted range gives no usable step, so a tiny fixed one is used.
        if (stepPerTick <= 0) stepPerTick = 0.0001;

        // Only the wheel's direction counts, not its delta size.
        VM.EffectValue += Math.Sign(e.Delta.Y) * stepPerTick;
        e.Handled = true;
    }
    private void BackButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        DataContext = null;
    }


}
