using Avalonia.Controls;
using MyRGB.App.Controls;
using MyRGB.App.ViewModels;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Compiled XAML bindings expect MainViewModel as the data context.
        DataContext = new MainViewModel();
    }
}
