/*
 * Drives the cooling page. Each Refresh call reads the host's sensor hub and republishes
 * temperatures, fan rows, a fan summary and the hottest reading as bindable properties. The
 * temperature gauges are fixed at construction. Fan rows are rebuilt only when the hub's fan ids
 * change in count or position, and saved per-fan settings are matched to them case-insensitively.
 * The admin and helper commands run the bundled PowerShell setup script through Program.Elevate
 * and report the result in AdminStatus.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Services;
using MyRGB.Core.Sensors;

namespace MyRGB.App.ViewModels;

public sealed partial class CoolingViewModel : ObservableObject
{
    private readonly AppHost _host;

    public CoolingViewModel(AppHost host)
    {
        _host = host;
        Builder = new CurveBuilderViewModel(host);
        // Assigning the backing field instead of GridView skips OnGridViewChanged, so loading the
        // stored layout doesn't schedule a save.
        _gridView = host.Settings.CoolingGrid;
        Temps = new TempGauge[]
        {
            new("CPU", "cpu.temp"),
            new("GPU", "gpu.temp"),
            new("GPU hot spot", "gpu.hotspot"),
            new("GPU memory", "gpu.memtemp"),
        };
    }

    public IReadOnlyList<TempGauge> Temps { get; }
    public CurveBuilderViewModel Builder { get; }

    [ObservableProperty] private bool _hasFans;
    public ObservableCollection<FanRowViewModel> Fans { get; } = new();

    [ObservableProperty] private string _adminStatus = "";

    /// <summary>False once Windows grants administrator access, so the offer disappears rather than lingering.</summary>
    public bool NeedsAdmin { get; init; } = !Program.IsElevated;
    [ObservableProperty] private string _fanSummary = "";
    [ObservableProperty] private string _hottest = "–";
    [ObservableProperty] private string _hottestLabel = "";
    [ObservableProperty] private IBrush _hottestBrush = Brushes.Gray;

    /// <summary>Whether each control is shown as a card grid or as rows.</summary>
    [ObservableProperty] private bool _gridView;

    /// <summary>
    /// Every toggle is written to settings and queued for saving, so the chosen layout persists
    /// across launches.
    /// </summary>
    partial void OnGridViewChanged(bool value)
    {
        _host.Settings.CoolingGrid = value;
        _host.ScheduleSave();
    }

    [RelayCommand]
    private void AllAutomatic()
    {
        foreach (FanRowViewModel fan in Fans)
            fan.Mode = "Automatic";
    }

    /// <summary>Relaunches MyRGB over UAC.</summary>
    [RelayCommand]
    private void RestartAsAdmin() =>
        AdminStatus = Program.RestartElevated()
            ? "Opening MyRGB as administrator…"
            : "Windows didn't give permission, so MyRGB is still running without it.";

    /// <summary>Installs the sensor helper in one approval, rather than running the whole app elevated.</summary>
    [RelayCommand]
    private void EnableHelper()
    {
        string script = Path.Combine(AppContext.BaseDirectory, "setup", "setup-openrgb-admin.ps1");
        if (!File.Exists(script))
        {
            AdminStatus = "The setup script is missing from MyRGB's folder; reinstall MyRGB to add it.";
            return;
        }

        // Elevate's result reports whether the elevated launch was approved. The install folder
        // loses its trailing backslash because a backslash just before the closing quote would
        // escape the quote when the command line is parsed.
        bool approved = Program.Elevate("powershell.exe",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden "
            + $"-File \"{script}\" -InstallSensors \"{AppContext.BaseDirectory.TrimEnd('\\')}\" "
            + $"-User \"{Environment.UserDomainName}\\{Environment.UserName}\"");
        AdminStatus = approved
            ? "Permission granted; CPU temperatures and the fans appear here within a few seconds."
            : "Windows didn't give permission, so nothing was changed.";
    }

    [RelayCommand]
    private void TurnOffHelper()
    {
        string script = Path.Combine(AppContext.BaseDirectory, "setup", "setup-openrgb-admin.ps1");
        if (!File.Exists(script))
        {
            AdminStatus = "The setup script is missing from MyRGB's folder; reinstall MyRGB to add it.";
            return;
        }
        bool approved = Program.Elevate("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden " + $"-File \"{script}\" -RemoveSensors");
        AdminStatus = approved
            ? "The helper was removed; MyRGB is back to reading what it can without administrator rights."
            : "Windows didn't give permission, so the helper is still running.";
    }

    /// <summary>Whether a helper is providing sensors to this process.</summary>
    [ObservableProperty] private bool _helperConnected;

    /// <summary>Whether the helper already running is an older build than this one.</summary>
    [ObservableProperty] private bool _helperOutdated;

    public void Refresh()
    {
        SensorHub hub = _host.Sensors;

        HelperConnected = _host.SensorHelperConnected;
        // This is true only when a helper is connected and its reported version both parses and is
        // lower than CurrentVersion. A null or unparsable version counts as up to date.
        HelperOutdated = HelperConnected
            && System.Version.TryParse(_host.SensorHelperVersion ?? "", out Version? running)
            && running < UpdateViewModel.CurrentVersion;

        Builder.Tick();
        foreach (TempGauge gauge in Temps)
        {
            double? value = hub.Get(gauge.Key);
            gauge.Available = value is not null;
            gauge.Value = value is null ? "–" : $"{value.Value:0}°";
            // Clamping keeps the bar in range: 104° fills it completely, and a missing reading
            // gives 0.
            gauge.Percent = value is null ? 0 : Math.Clamp(value.Value, 0, 100);
            // A null reading matches neither relational pattern, so it falls through to green.
            // Readings of 80 or more are red and 65 up to 80 are amber, so 72 is amber.
            gauge.Brush = value switch
            {
                >= 80 => new SolidColorBrush(Color.FromRgb(247, 93, 89)),
                >= 65 => new SolidColorBrush(Color.FromRgb(252, 180, 66)),
                _ => new SolidColorBrush(Color.FromRgb(86, 219, 143)),
            };
        }

        IReadOnlyList<IFanChannel> channels = hub.Fans;
        // The indexed Where compares ids position by position, so a reordered list triggers a
        // rebuild just as a changed count does.
        if (channels.Count != Fans.Count || channels.Where((_, i) => channels[i].Id != Fans[i].Id).Any())
        {
            // Only keys ending in "temp", plus the GPU hot spot, are offered as sources a fan can
            // follow.
            List<FollowOption> options = SensorKeys.Followable
                .Where(f => f.Key.EndsWith("temp") || f.Key == "gpu.hotspot")
                .Select(f => new FollowOption(f.Key, f.Label)).ToList();
            // If two saved settings have FanIds that differ only in case, ToDictionary throws
            // because the comparer treats them as the same key.
            Dictionary<string, FanSetting> saved = _host.Settings.Fans.ToDictionary(s => s.FanId, StringComparer.OrdinalIgnoreCase);
            Fans.Clear();
            foreach (IFanChannel channel in channels)
                Fans.Add(new(_host, channel, saved.GetValueOrDefault(channel.Id), options));
            HasFans = Fans.Count > 0;
        }
        // This runs on every refresh, not only after a rebuild, so curves saved since the last
        // refresh reach existing rows.
        foreach (FanRowViewModel row in Fans)
            row.SyncChoices(_host.Settings.SavedCurves);

        IReadOnlyDictionary<string, double> targets = hub.FanTargets;
        // After the check above, Fans and channels line up index by index. A fan with no entry in
        // FanTargets gets null.
        for (int i = 0; i < channels.Count; i++)
            Fans[i].Refresh(channels[i], targets.TryGetValue(channels[i].Id, out double t) ? t : null);

        // For example, three fans with one manual give "3 fans · 1 set by MyRGB", and one
        // automatic fan gives "1 fan · all on automatic".
        int manual = Fans.Count(f => f.Mode != "Automatic");
        FanSummary = Fans.Count == 0
            ? "No fans found yet"
            : $"{Fans.Count} fan{(Fans.Count == 1 ? "" : "s")} · " + (manual == 0 ? "all on automatic" : $"{manual} set by MyRGB");

        // MaxBy re-reads each value from the hub rather than parsing the gauge text. When no gauge
        // is available, the result is null, which shows the dash, the placeholder label and a gray
        // brush.
        TempGauge? hottest = Temps.Where(t => t.Available).MaxBy(t => hub.Get(t.Key));
        Hottest = hottest is null ? "–" : hottest.Value ?? "";
        HottestLabel = hottest is null ? "No temperatures yet" : "Hottest: " + hottest.Label;
        HottestBrush = hottest?.Brush ?? Brushes.Gray;
    }
}
