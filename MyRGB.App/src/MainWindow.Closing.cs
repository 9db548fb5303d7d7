using Avalonia.Controls;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Closing the window hides it to the tray; only a real exit (tray Exit, shutdown, the
    /// installer's restart) sets this first and lets it close.
    /// </summary>
    public bool AllowClose { get; set; }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (AllowClose) return;
        e.Cancel = true;
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        DataContext = null;
    }
}
