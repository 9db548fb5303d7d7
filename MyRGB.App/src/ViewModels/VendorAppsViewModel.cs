using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Services;
using MyRGB.Core.Devices;
using MyRGB.Core.Vendors;

namespace MyRGB.App.ViewModels;

/// <summary>
/// The Vendor Apps page: which RGB vendor programs are installed, what each was
/// doing, and whether leaving it is safe.
/// </summary>
public sealed partial class VendorAppsViewModel : ObservableObject
{
    private readonly AppHost _host;

    public ObservableCollection<VendorAppViewModel> Apps { get; } = [];

    [ObservableProperty]
    public partial bool IsChecking { get; set; }

    /// <summary>
    /// False until the first scan has finished, so the page opens with "Looking…"
    /// rather than flashing "Nothing found" while it is still reading the PC.
    /// </summary>
    [ObservableProperty]
    public partial bool CheckedOnce { get; set; }

    /// <summary>
    /// Stays false before the first scan even though the list is empty then, so the page never
    /// claims nothing was found while it is still looking.
    /// </summary>
    public bool NothingFound => CheckedOnce && Apps.Count == 0;

    public int RunningCount => Apps.Count(a => a.Running);

    public VendorAppsViewModel(AppHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Fires after every scan, once the list has been filled.
    /// </summary>
    public event Action? Updated;

    [RelayCommand]
    public async Task Check()
    {
        // A second call while a scan runs returns at once instead of queuing; the watch timer
        // relies on this, since its ticks can land mid-scan.
        if (IsChecking)
        {
            return;
        }
        IsChecking = true;
        try
        {
            // Reading installed programs runs off the UI thread; everything after the await
            // touches the observable collection and so stays on the caller's context.
            var found = await Task.Run(() => _host.DetectVendorApps());

            // Matched once against the names MyRGB shows for its own devices: how
            // many of those a vendor's gear governs is the line that decides whether
            // uninstalling it is safe, and a card keeps no handle on the list it came from.
            var devices = _host.Devices.Devices;
            // Built once per scan and shared by every card, so each vendor's device names agree
            // with the labels MyRGB shows elsewhere.
            var names = DeviceNames.Unique(devices);
            // Device ids in settings compare case-insensitively, so an exclusion saved with
            // different casing still counts.
            var excluded = _host.Settings.ExcludedDevices.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The list is rebuilt from scratch each scan; cards removed here lose any Status or
            // Confirming state they held.
            Apps.Clear();
            foreach (var app in found)
            {
                Apps.Add(new VendorAppViewModel(app, devices, names, excluded, this));
            }

            CheckedOnce = true;
            // NothingFound and RunningCount are computed, so nothing raises their change notices
            // unless they are raised by hand after the list changes.
            OnPropertyChanged(nameof(NothingFound));
            OnPropertyChanged(nameof(RunningCount));

            // after the list is real: the badge reads the collection itself
            Updated?.Invoke();
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// <summary>
    /// A Windows uninstaller takes its time and its window is modal in its own
    /// way; this page notices the app is gone and stops asking, rather than trusting
    /// that the uninstaller left us a chance to look.
    /// </summary>
    internal void WatchForUninstall()
    {
        // Polls every 10 seconds. The count check stops the timer after the 31st tick, about five
        // minutes, yet that tick still runs its scan.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        var ticks = 0;
        // Each launch starts its own timer, so uninstalling twice polls on two timers until both
        // run out.
        timer.Tick += async (_, _) =>
        {
            if (++ticks > 30)
            {
                timer.Stop();
            }
            await Check();
        };
        timer.Start();
    }
}

/// <summary>
/// One detected vendor program and its state.
/// </summary>
public sealed partial class VendorAppViewModel : ObservableObject
{
    private readonly DetectedVendorApp _found;
    private readonly VendorAppsViewModel _owner;

    [ObservableProperty]
    public partial string Status { get; set; } = "";

    [ObservableProperty]
    public partial bool Confirming { get; set; }

    public string Name => _found.App.Name;

    public string Version => _found.Program.Version is { } v ? "Version " + v : "";

    public bool Running => _found.Running;

    public System.Collections.Generic.IReadOnlyList<string> YouWouldLose => _found.App.YouWouldLose;

    public bool HasLosses => YouWouldLose.Count > 0;

    public string? Tip => _found.App.Tip;

    public bool HasTip => !string.IsNullOrEmpty(Tip);

    /// <summary>
    /// The names of the attached devices from this vendor that MyRGB controls.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> ControlledDevices { get; }

    public bool HasControlledDevices => ControlledDevices.Count > 0;

    /// <summary>
    /// The related programs detected alongside this one.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ComponentViewModel> Components =>
        _found.Components.Select(c => new ComponentViewModel(c, this)).ToList();

    public bool HasComponents => _found.Components.Count > 0;

    public bool CanUninstall => VendorAppCatalog.UninstallCommand(_found.Program) is not null;

    public Readiness Readiness { get; }

    /// <summary>One sentence: the verdict, the reason, and what to do first.</summary>
    public string Verdict { get; }

    public string VerdictTitle => Readiness switch
    {
        Readiness.Ready => HasLosses ? "Safe to uninstall for lighting" : "Safe to uninstall",
        Readiness.Caution => "Not yet",
        _ => "Check first",
    };

    public IBrush VerdictBrush => new SolidColorBrush(Readiness switch
    {
        Readiness.Ready => Color.FromRgb(86, 219, 143),
        Readiness.Caution => Color.FromRgb(252, 180, 66),
        _ => Color.FromRgb(130, 146, 152),
    });

    public string RunningText => Running
        ? "Running now. While it runs it can override MyRGB's lighting on its devices."
        : "Installed, not running.";

    public VendorAppViewModel(DetectedVendorApp found,
                              System.Collections.Generic.IReadOnlyList<Core.Devices.IRgbDevice> devices,
                              System.Collections.Generic.IReadOnlyDictionary<string, string> names,
                              System.Collections.Generic.IReadOnlySet<string> excluded,
                              VendorAppsViewModel owner)
    {
        _found = found;
        _owner = owner;

        // A catalog entry with no vendor matches no device and is treated below as always safe to
        // remove.
        var controlled = found.App.Vendor is null
            ? []
            : devices.Where(d => d.Vendor.Contains(found.App.Vendor, StringComparison.OrdinalIgnoreCase)).ToList();

        // An excluded device or one reporting no LEDs is one MyRGB cannot light, so it blocks the
        // Ready verdict.
        var unreachable = controlled.Where(d => excluded.Contains(d.Id) || d.Leds.Count == 0).ToList();
        // Only reachable devices are listed; a name missing from the shared map falls back to the
        // device's own name.
        ControlledDevices = [.. controlled.Except(unreachable).Select(d => names.GetValueOrDefault(d.Id, d.Name))];

        (Readiness Readiness, string Verdict) verdict = found.App.Vendor is null
            ? (Readiness.Ready, "MyRGB does everything this app was doing for your lighting.")
            : controlled.Count == 0
                ? (Readiness.Unknown, $"MyRGB isn't controlling any {found.App.Vendor} devices. If you have {found.App.Vendor} RGB gear that isn't on the Devices page, keep {found.App.Name} until it shows up.")
                : unreachable.Count > 0
                    ? (Readiness.Caution, $"{unreachable.Count} of your {found.App.Vendor} devices aren't controlled by MyRGB yet: {string.Join(", ", unreachable.Select(d => names.GetValueOrDefault(d.Id, d.Name)))}. Set them up on the Devices page first.")
                    : (Readiness.Ready, controlled.Count == 1
                        ? $"MyRGB controls your {found.App.Vendor} device."
                        : $"MyRGB controls all {controlled.Count} of your {found.App.Vendor} devices.");

        Readiness = verdict.Readiness;
        Verdict = verdict.Verdict;
    }

    [RelayCommand]
    private void AskUninstall() => Confirming = true;

    [RelayCommand]
    private void CancelUninstall() => Confirming = false;

    [RelayCommand]
    private void Uninstall()
    {
        Confirming = false;
        Launch(_found.Program);
    }

    internal void Launch(InstalledProgram program)
    {
        try
        {
            Status = InstalledPrograms.LaunchUninstaller(program)
                ? $"{program.Name}'s uninstaller is open. Follow its steps; this page updates when it's gone."
                : $"{program.Name} doesn't register an uninstaller. Remove it from Windows Settings › Apps.";
            // Polling starts even when no uninstaller was registered, so the page still notices
            // removal through Windows Settings.
            _owner.WatchForUninstall();
        }
        catch (Exception ex)
        {
            Status = "Couldn't start the uninstaller: " + ex.Message;
        }
    }
}
