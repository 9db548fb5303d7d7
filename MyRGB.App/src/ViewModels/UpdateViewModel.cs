/*
 * Checks an update feed for a newer release, shows it in a dismissible strip, and installs it by
 * downloading the installer to the temp folder, calling SaveNow, starting the installer with
 * silent arguments and shutting the app down. CheckOnStart runs a quiet check, while the Check
 * command reports every outcome in Status. Busy guards both paths: a manual check or an install
 * sets it, and neither path starts while it is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MyRGB.App.Services;
using MyRGB.Core;

namespace MyRGB.App.ViewModels;

/// <summary>
/// Looks for a newer release, offers it in a strip, and downloads and runs its installer.
/// </summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private const string InstallerArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /TASKS=\"!streamdeck,!smbus,!desktopicon\" /UPDATED";

    private readonly AppHost _host;
    private readonly ILogger _log;

    /// <summary>
    /// The version the user dismissed; a release with any other version makes ShowStrip true again.
    /// </summary>
    private System.Version? _dismissed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStrip))]
    public partial UpdateInfo? Available { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }

    [ObservableProperty]
    public partial bool Busy { get; set; }

    [ObservableProperty]
    public partial double Progress { get; set; }

    public static System.Version CurrentVersion { get; } = ReadVersion();

    public UpdateViewModel(AppHost host)
    {
        _host = host;
        _log = host.Logs.CreateLogger<UpdateViewModel>();
    }

    /// <summary>True while a release is known and the user hasn't dismissed that version.</summary>
    public bool ShowStrip => Available is not null && _dismissed != Available.Version;

    public string VersionText => $"MyRGB {CurrentVersion}";

    public void CheckOnStart()
    {
        if (_host.Settings.CheckForUpdates && _host.Updates is not null)
        {
            // The task is discarded; failures from the feed are caught and logged inside
            // CheckAsync.
            _ = CheckAsync(false);
        }
    }

    [RelayCommand]
    private Task Check() => CheckAsync(true);

    private async Task CheckAsync(bool notify)
    {
        var feed = _host.Updates;
        if (feed is null || Busy)
        {
            return;
        }
        // A quiet check leaves Busy and Status alone, so a background check shows nothing unless
        // it finds a release.
        if (notify)
        {
            Busy = true;
            Status = "Checking…";
        }

        UpdateInfo? found;
        try
        {
            found = await feed.FindUpdateAsync(CurrentVersion, default);
        }
        catch (Exception ex)
        {
            // A feed that can't be reached or read is logged and, on a manual check, reported;
            // Busy is cleared so later checks and installs still run.
            _log.LogWarning(ex, "Checking for updates failed");
            Busy = false;
            Status = notify ? "Couldn't check for updates. Check your connection and try again." : null;
            return;
        }
        Busy = false;
        if (found is not null)
        {
            // Setting Available also raises ShowStrip through its attribute, so the strip appears
            // without further calls.
            Available = found;
            Status = null;
        }
        else
        {
            Status = notify ? $"MyRGB {CurrentVersion} is up to date." : null;
        }
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        var update = Available;
        if (update is null || Busy)
        {
            return;
        }
        var feed = _host.Updates;
        if (feed is null)
        {
            return;
        }
        // Without a checksum nothing is downloaded; the release page opens instead.
        if (update.InstallerSha256 is null)
        {
            Status = "This release publishes no checksum, so it opens in your browser instead.";
            AccountViewModel.OpenLink(update.ReleaseUrl.ToString());
            return;
        }

        try
        {
            Busy = true;
            Progress = 0;
            Status = "Downloading…";
            var installer = Path.Combine(Path.GetTempPath(), update.InstallerName);
            await feed.DownloadAsync(update, installer, new Progress<double>(p => Progress = p), default);

            Status = "Installing…";
            // Saved before the installer starts, because QuitForInstaller shuts the app down right
            // after.
            _host.SaveNow();
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, Arguments = InstallerArgs });
            QuitForInstaller();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Updating to {Version} failed", update.Version);
            // An InvalidOperationException's message is shown as-is; any other failure gets the
            // generic connection text.
            Status = ex is InvalidOperationException
                ? ex.Message
                : "The download didn't complete. Check your connection and try again.";
            Busy = false;
        }
    }

    [RelayCommand]
    private void OpenNotes()
    {
        if (Available is { } update)
        {
            AccountViewModel.OpenLink(update.ReleaseUrl.ToString());
        }
    }

    [RelayCommand]
    private void Dismiss()
    {
        _dismissed = Available?.Version;
        // ShowStrip is computed and has no setter, so its change must be raised by hand.
        OnPropertyChanged(nameof(ShowStrip));
    }

    private static void QuitForInstaller()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (desktop.MainWindow is MainWindow window)
            {
                window.AllowClose = true;
            }
            desktop.Shutdown(0);
        }
    }

    private static System.Version ReadVersion()
    {
        var version = typeof(App).Assembly.GetName().Version!;
        return new System.Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }
}
