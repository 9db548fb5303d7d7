using Avalonia.Controls;
using MyRGB.App.Controls;
using MyRGB.App.ViewModels;

namespace MyRGB.App;

public partial class MainWindow : Window
{
}
