/*
 * Builds the main window either bare, with markup only, or bound to a view model with optional
 * logging.
 */
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using MyRGB.Api;
using MyRGB.App.ViewModels;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used or no logger is passed.
    /// </summary>
    private readonly ILogger<MainWindow>? _logger;

    public MainWindow() => InitializeComponent();

    public MainWindow(MainViewModel vm, ILogger<MainWindow>? logger = null)
    {
        _logger = logger;
        InitializeComponent();
        DataContext = vm;
    }
}
