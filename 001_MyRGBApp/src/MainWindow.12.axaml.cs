using Avalonia.Controls;

namespace MyRGB.App;

public partial class MainWindow : Window
{
}
