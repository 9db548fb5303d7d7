using System;
using Avalonia.Controls;
using MyRGB.Core;
using MyRGB.Core.Engine;
using System.Text.Json;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Input;



namespace MyRGB.App;

public partial class MainWindow : Window
{

    private MyRGB.App.ViewModels.MainViewModel? VM => DataContext as MyRGB.App.ViewModels.MainViewModel;
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        DataContext = null;
    }


}
