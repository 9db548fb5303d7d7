/*
 * Runs the app as a tray program: at startup it builds the host, the main view model and the
 * window, sends host events to the UI thread, builds the tray menu and starts the host without
 * awaiting it. Closing the window leaves the process running. Real shutdown comes from the tray
 * Exit item, a shutdown request or a signal on Program.Handover, and each of these sets AllowClose
 * on the window first. When the desktop lifetime exits, the host is shut down.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using MyRGB.App.Services;
using MyRGB.App.ViewModels;

namespace MyRGB.App;

public class App : Application
{
    private AppHost? _host;
    private MainWindow? _window;
    private NativeMenuItem? _powerItem;
    private NativeMenuItem? _pauseItem;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // keep running in the tray when the window is closed
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _host = new AppHost();
            var viewModel = new MainViewModel(_host);
            _window = new MainWindow { DataContext = viewModel };

            // Posting to the dispatcher keeps window and tray changes on the UI thread, whatever
            // thread raises these events.
            _host.ShowRequested += () => Dispatcher.UIThread.Post(ShowWindow);
            _host.Lights.StateChanged += (_, _) => Dispatcher.UIThread.Post(UpdateTray);
            CreateTray(desktop);

            // The window stays hidden if either the command-line flag or the saved setting asks to
            // start minimized, leaving the tray as the only way in.
            if (!Program.StartMinimized && !_host.Settings.StartMinimized)
            {
                _window.Show();
            }

            // AllowClose is set here for shutdowns that start outside the tray menu and the
            // handover watcher.
            desktop.ShutdownRequested += (_, _) => _window.AllowClose = true;
            desktop.Exit += (_, _) => _host.Shutdown();
            WatchForHandover(desktop);

            // The returned task is discarded, so startup continues in the background and its
            // exceptions are not observed here.
            _ = _host.StartAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void WatchForHandover(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var handover = Program.Handover;
        if (handover is null)
        {
            return;
        }

        // Blocks a dedicated thread until the handover handle is signalled, then shuts down on the
        // UI thread the same way the tray Exit item does.
        var watcher = new Thread(() =>
        {
            handover.WaitOne();
            Dispatcher.UIThread.Post(() =>
            {
                _window!.AllowClose = true;
                desktop.Shutdown();
            });
        })
        {
            // As a background thread, it does not keep the process alive while it is still
            // waiting.
            IsBackground = true,
            Name = "Handover"
        };
        watcher.Start();
    }

    private void CreateTray(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var menu = new NativeMenu();

        var show = new NativeMenuItem("Open MyRGB");
        show.Click += (_, _) => ShowWindow();

        _powerItem = new NativeMenuItem("Turn lights off");
        // Toggles against the current state, and the StateChanged event then renames this item
        // through UpdateTray.
        _powerItem.Click += (_, _) => _host!.Lights.SetEnabled(!_host.Lights.State.Enabled);

        var next = new NativeMenuItem("Next preset");
        next.Click += (_, _) => _host!.Lights.StepPreset(1);

        var shuffle = new NativeMenuItem("Random preset");
        shuffle.Click += (_, _) => _host!.Lights.Shuffle();

        _pauseItem = new NativeMenuItem("Pause animation");
        _pauseItem.Click += (_, _) => _host!.Lights.SetPaused(!_host.Lights.State.Paused);

        var exit = new NativeMenuItem("Exit");
        exit.Click += (_, _) =>
        {
            _window!.AllowClose = true;
            desktop.Shutdown();
        };

        menu.Items.Add(show);
        menu.Items.Add(_powerItem);
        menu.Items.Add(next);
        menu.Items.Add(shuffle);
        menu.Items.Add(_pauseItem);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(exit);

        var icon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://MyRGB/Assets/icon.ico"))),
            ToolTipText = "MyRGB",
            Menu = menu
        };
        icon.Clicked += (_, _) => ShowWindow();

        TrayIcon.SetIcons(this, new TrayIcons { icon });
    }

    private void UpdateTray()
    {
        if (_powerItem is not null && _host is not null)
        {
            // Each header names the action the next click will take, so it shows the opposite of
            // the current state.
            _powerItem.Header = _host.Lights.State.Enabled ? "Turn lights off" : "Turn lights on";
        }

        if (_pauseItem is not null && _host is not null)
        {
            _pauseItem.Header = _host.Lights.State.Paused ? "Resume animation" : "Pause animation";
        }
    }

    private void ShowWindow()
    {
        if (_window is null)
        {
            return;
        }

        _window.Show();
        // A minimized window is restored to Normal so that Activate brings it forward where it can
        // be seen.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }
}
