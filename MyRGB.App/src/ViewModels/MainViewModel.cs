/*
 * Backs the app's single window by mirroring the host's lighting state, presets, devices,
 * batteries, dock layout and sensor readings into observable properties and collections for the
 * views, and by turning user edits into calls back on the host. Host events are posted to the UI
 * dispatcher before any collection is touched, and the refreshes chain: a device refresh rebuilds
 * the dock and batteries, and both battery and state syncs rebuild the alerts. A _syncing flag
 * keeps values copied from the host from being written back as if the user had changed them. Each
 * tab's child view model is built in the constructor over the same host.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Controls;
using MyRGB.Core;
using MyRGB.Core.Devices;
using MyRGB.Core.Presets;

namespace MyRGB.App.ViewModels;

/// <summary>The whole app, one simple window.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Tab indices; SelectedTab holds one of these and OnSelectedTabChanged, RefreshSensors and
    /// Navigate compare against them, so they must match the tab order in the view.
    /// </summary>
    public const int HomeTab = 0, PresetsTab = 1, CommunityTab = 2, StudioTab = 3, LayoutTab = 4,
        DevicesTab = 5, MonitoringTab = 6, CoolingTab = 7, VendorsTab = 8, SettingsTab = 9;

    public const string WebsiteUrl = "https://www.rgb-studio.example";

    public SupportedDevicesViewModel Supported { get; } = new();

    private readonly MyRGB.App.Services.AppHost _host;
    /// <summary>
    /// True only while SyncState copies host values into Enabled and Brightness; their change
    /// handlers check it so that copy is not sent back to the host.
    /// </summary>
    private bool _syncing;

    public ObservableCollection<PresetCardViewModel> Presets { get; } = new();
    /// <summary>
    /// Holds the same card instances as the first eight entries of Presets, rebuilt each time
    /// RefreshPresets runs.
    /// </summary>
    public ObservableCollection<PresetCardViewModel> QuickPresets { get; } = new();
    public ObservableCollection<DeviceRowViewModel> Devices { get; } = new();
    public ObservableCollection<BatteryOnlyViewModel> OtherBatteries { get; } = new();
    public ObservableCollection<AlertViewModel> Alerts { get; } = new();
    public ObservableCollection<DockTileViewModel> DockItems { get; } = new();

    /// <summary>
    /// Setting this runs OnSelectedTabChanged, which loads or refreshes tab content on demand.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActiveHasEffect))]
    private PresetCardViewModel? _activeCard;
    [ObservableProperty] private bool _showHomeGuide;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private double _brightness;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PauseIcon), nameof(PauseTip), nameof(PlayingLabel))]
    private bool _paused;
    [ObservableProperty] private string _activePresetName = "";
    [ObservableProperty] private IBrush? _activeSwatch;
    [ObservableProperty] private string _providerStatus = "Looking for your devices…";
    [ObservableProperty] private string _homeSummary = "Looking for your devices…";
    [ObservableProperty] private int _fps;
    [ObservableProperty] private bool _startMinimized;
    [ObservableProperty] private bool _checkForUpdates;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private string _openRgbPath;
    [ObservableProperty] private bool _isScanning;
    /// <summary>
    /// Non-null while the welcome tour is on screen; ShowWelcome follows it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWelcome))] private WelcomeViewModel? _welcome;

    public MainViewModel(MyRGB.App.Services.AppHost host)
    {
        _host = host;
        Studio = new StudioViewModel(host);
        Vendors = new VendorAppsViewModel(host);
        Account = new AccountViewModel(host);
        Community = new CommunityViewModel(host, Account);
        Monitoring = new MonitoringViewModel(host);
        Cooling = new CoolingViewModel(host);
        SupportNudge = new SupportNudgeViewModel(host, Account);
        Update = new UpdateViewModel(host);

        Supported.Search();
        // The backing fields are assigned directly so the generated change handlers do not fire
        // and write these same values straight back into settings, the engine or the startup
        // registration.
        _fps = host.Engine.Fps;
        _startMinimized = host.Settings.StartMinimized;
        _checkForUpdates = host.Settings.CheckForUpdates;
        _showHomeGuide = !host.Settings.HideHomeGuide;
        _startWithWindows = MyRGB.App.Services.StartupRegistration.IsEnabled;
        _openRgbPath = host.Settings.OpenRgb.ExecutablePath ?? "";

        // These events are marshalled with Dispatcher.UIThread.Post before bound collections
        // change; Vendors.Updated is attached without posting.
        host.Lights.StateChanged += (_, _) => Dispatcher.UIThread.Post(SyncState);
        host.Presets.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshPresets);
        host.Devices.DevicesChanged += (_, _) => Dispatcher.UIThread.Post(RefreshDevices);
        host.Batteries.Changed += (_, _) => Dispatcher.UIThread.Post(ApplyBatteries);
        Vendors.Updated += RefreshAlerts;
        host.Sensors.Updated += () => Dispatcher.UIThread.Post(RefreshSensors);
        host.Layout.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshLayout);
        // RefreshPresets already ends with SyncState, so the explicit SyncState below syncs again
        // once device rows exist.
        RefreshPresets();
        RefreshDevices();
        SyncState();
        Vendors.Check();
        // The tour opens at startup until its close callback records HasSeenWelcome.
        if (!host.Settings.HasSeenWelcome) OpenTour();

        // Occasionally suggest supporting the project, skipping the first minute.
        var nudge = new DispatcherTimer { Interval = System.TimeSpan.FromMinutes(1) };
        // The first tick comes after one minute; the handler then stretches the interval so every
        // later check is an hour apart.
        nudge.Tick += (_, _) =>
        {
            nudge.Interval = System.TimeSpan.FromHours(1);
            SupportNudge.Check(System.DateTime.Now);
        };
        nudge.Start();

        // Check for an update shortly after startup, then quietly every hour.
        var updateCheck = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(15) };
        // Same pattern: the first check after 15 seconds, then hourly. DispatcherTimer ticks on
        // the UI thread, so these handlers need no posting.
        updateCheck.Tick += (_, _) =>
        {
            Update.CheckOnStart();
            updateCheck.Interval = System.TimeSpan.FromHours(1);
        };
        updateCheck.Start();
    }

    public MyRGB.App.Services.AppHost Host => _host;
    public StudioViewModel Studio { get; }
    public VendorAppsViewModel Vendors { get; }
    public AccountViewModel Account { get; }
    public CommunityViewModel Community { get; }
    public MonitoringViewModel Monitoring { get; }
    public CoolingViewModel Cooling { get; }
    public SupportNudgeViewModel SupportNudge { get; }
    public UpdateViewModel Update { get; }

    private void RefreshSensors()
    {
        // Sensor updates are dropped unless a tab showing them is selected; Home shows both
        // monitoring and cooling.
        if (SelectedTab is HomeTab or MonitoringTab) Monitoring.Refresh();
        if (SelectedTab is HomeTab or CoolingTab) Cooling.Refresh();
    }

    partial void OnSelectedTabChanged(int value)
    {
        // Community content is fetched only the first time its tab opens.
        if (value == CommunityTab && !Community.LoadedOnce) Community.Load();
        if (value is MonitoringTab or CoolingTab) RefreshSensors();
        // The API starts after the window, so its address is read again when Settings opens.
        if (value == SettingsTab) OnPropertyChanged(nameof(ApiUrl));
        if (value == StudioTab && !Studio.HasLoaded)
        {
            // On the first visit to Studio it loads the running preset, or the first built-in
            // preset when nothing is active or the active one is the unsaved "draft"; this needs
            // BuiltIns to hold at least one preset.
            var active = _host.Engine.ActivePreset;
            Studio.Load(active is not null && active.Id != "draft" ? active : _host.Presets.BuiltIns[0]);
        }
    }

    partial void OnEnabledChanged(bool value)
    {
        if (!_syncing) _host.Lights.SetEnabled(value);
    }

    partial void OnBrightnessChanged(double value)
    {
        // The slider works in percent while the host takes a fraction, so 75 becomes 0.75;
        // SyncState does the reverse.
        if (!_syncing) _host.Lights.SetBrightness(value / 100);
    }

    /// <summary>
    /// Has no _syncing guard, since SyncState never assigns Fps.
    /// </summary>
    partial void OnFpsChanged(int value) => _host.SetFps(value);

    partial void OnStartMinimizedChanged(bool value)
    {
        _host.Settings.StartMinimized = value;
        _host.ScheduleSave();
    }

    partial void OnCheckForUpdatesChanged(bool value)
    {
        _host.Settings.CheckForUpdates = value;
        _host.ScheduleSave();
    }

    partial void OnStartWithWindowsChanged(bool value) => MyRGB.App.Services.StartupRegistration.Set(value);

    partial void OnOpenRgbPathChanged(string value)
    {
        // Blank input clears the path to null; otherwise outer spaces and then outer quotes are
        // stripped, so a quoted path pasted with spaces around it is stored bare.
        _host.Settings.OpenRgb.ExecutablePath = string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('"');
        _host.ScheduleSave();
    }

    public bool CloudAvailable => _host.Cloud.IsConfigured;
    /// <summary>
    /// When the host has no API object the text shows its error instead of an address; Settings
    /// re-raises this on opening.
    /// </summary>
    public string ApiUrl => _host.Api is { } api ? api.BaseUrl : "Not running: " + _host.ApiError;
    public string LogPath => _host.LogFile.FilePath;

    public string StreamDeckStatus
    {
        get
        {
            // Read from disk each time the property is evaluated: the plugin's folder present
            // means installed, the parent plugins folder missing means the host software is
            // absent, and anything else means the software is there without the plugin.
            var userPlugins = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Elgato", "StreamDeck", "Plugins");
            if (System.IO.Directory.Exists(System.IO.Path.Combine(
                    userPlugins, "com.myrgb.streamdeck.sdPlugin")))
                return "Plugin installed. Find MyRGB in Stream Deck's action list (restart Stream Deck once if it's not there yet).";
            if (!System.IO.Directory.Exists(userPlugins))
                return "No Stream Deck software found on this PC.";
            return "Stream Deck is installed but the MyRGB plugin isn't. Run MyRGB setup again and tick the Stream Deck plugin.";
        }
    }

    /// <summary>Whether the active preset has a dial-friendly speed control.</summary>
    public bool ActiveHasEffect => ActiveCard?.HasEffect ?? false;

    [RelayCommand]
    private void HideHomeGuide()
    {
        ShowHomeGuide = false;
        _host.Settings.HideHomeGuide = true;
        _host.ScheduleSave();
    }

    /// <summary>The play/pause button's icon and tooltip, which swap around <see cref="Paused"/>.</summary>
    public Avalonia.Media.Geometry PauseIcon => Paused ? NavIcons.Play : NavIcons.Pause;
    /// <summary>
    /// These three are re-raised through the NotifyPropertyChangedFor list on Paused; while paused
    /// the button offers Play, because pressing it resumes.
    /// </summary>
    public string PauseTip => Paused ? "Resume the animation" : "Freeze the animation where it is";
    public string PlayingLabel => Paused ? "PAUSED" : "NOW PLAYING";

    public bool ShowWelcome => Welcome is not null;
    /// <summary>
    /// These counts are not observed automatically; the refresh methods call OnPropertyChanged for
    /// them after rebuilding each collection.
    /// </summary>
    public bool HasOtherBatteries => OtherBatteries.Count > 0;
    public bool HasAlerts => Alerts.Count > 0;
    public bool HasDevices => Devices.Count > 0;

    public void ActivatePreset(string id) => _host.Lights.ActivatePreset(id);
    public void EditPreset(string id)
    {
        var preset = _host.Presets.Find(id);
        // Unknown ids are ignored and the tab stays as it is.
        if (preset is null) return;
        Studio.Load(preset);
        SelectedTab = StudioTab;
    }
    public void DeletePreset(string id) => _host.Presets.Delete(id);

    /// <summary>
    /// Unknown page names leave the tab unchanged, and "account" and "settings" both open Settings.
    /// </summary>
    [RelayCommand]
    private void Navigate(string page) => SelectedTab = page switch
    {
        "home" => HomeTab,
        "presets" => PresetsTab,
        "studio" => StudioTab,
        "layout" => LayoutTab,
        "devices" => DevicesTab,
        "monitoring" => MonitoringTab,
        "cooling" => CoolingTab,
        "vendors" => VendorsTab,
        "community" => CommunityTab,
        "account" or "settings" => SettingsTab,
        _ => SelectedTab,
    };

    // Setup window

    [RelayCommand]
    private static void OpenWebsite() => AccountViewModel.OpenLink(WebsiteUrl);

    [RelayCommand]
    private void OpenTour()
    {
        // The tour gets three callbacks: closing marks the welcome as seen, saves, and navigates
        // to the chosen page if one is given; the colour callback calls Flash with no device id
        // for two minutes, or stops flashing when given null; the last counts device rows that
        // need no setup.
        Welcome = new WelcomeViewModel(
            page =>
            {
                Welcome = null;
                _host.Settings.HasSeenWelcome = true;
                _host.ScheduleSave();
                if (page is not null) Navigate(page);
            },
            color =>
            {
                if (color is { } c)
                    _host.Lights.Flash(null, c, System.TimeSpan.FromMinutes(2));
                else
                    _host.Lights.StopFlash();
            },
            () => Devices.Count(d => !d.NeedsSetup)
        );
    }

    // Commands for rows

    [RelayCommand]
    private void NewPreset()
    {
        // A new preset starts as an unsaved draft with the id "draft", which EditActive and the
        // Studio tab's first load skip when choosing what to open.
        Studio.Load(new Preset { Id = "draft", Name = "My preset", EffectId = "rainbow-wave" });
        SelectedTab = StudioTab;
    }

    [RelayCommand]
    private void NextPreset() => _host.Lights.StepPreset(1);

    [RelayCommand]
    private void PreviousPreset() => _host.Lights.StepPreset(-1);

    [RelayCommand]
    private void OpenDynamicLighting()
    {
        // Any exception while opening the system settings page is swallowed, so the button then
        // does nothing.
        try { MyRGB.App.Services.DynamicLighting.OpenSettings(); }
        catch (System.Exception) { }
    }

    [RelayCommand]
    private void Shuffle() => _host.Lights.Shuffle();

    /// <summary>
    /// Reads the host's current state rather than the bound Paused, so the toggle flips whatever
    /// the host holds even before a sync arrives.
    /// </summary>
    [RelayCommand]
    private void TogglePause() => _host.Lights.SetPaused(!_host.Lights.State.Paused);

    [RelayCommand]
    private void EditActive()
    {
        var active = _host.Engine.ActivePreset;
        // Opens the running preset in Studio; with none or a draft it switches to Studio showing
        // whatever was last loaded there.
        if (active is not null && active.Id != "draft") EditPreset(active.Id);
        else SelectedTab = StudioTab;
    }

    [RelayCommand]
    private void TogglePower() => _host.Lights.SetEnabled(!_host.Lights.State.Enabled);

    [RelayCommand]
    private void ResetLayout() => _host.Layout.Reset();

    [RelayCommand]
    private void TidyLayout() => _host.Layout.Tidy(_host.Devices.Devices.Select(d => d.Id));

    [RelayCommand]
    private async Task Rescan()
    {
        // The refreshes run on a thread-pool task, devices before batteries; the finally block
        // clears the flag and rebuilds rows even when a refresh throws, and the exception still
        // reaches the caller.
        IsScanning = true;
        ProviderStatus = "Looking for your devices…";
        try
        {
            await Task.Run(async () =>
            {
                await _host.Devices.RefreshAsync();
                await _host.Batteries.RefreshAsync();
            });
        }
        finally
        {
            IsScanning = false;
            RefreshDevices();
        }
    }

    // Sync

    private void SyncState()
    {
        var state = _host.Lights.State;
        // The finally below resets the guard even if a setter throws, so later user edits are not
        // silently ignored.
        _syncing = true;
        try
        {
            Enabled = state.Enabled;
            // Host brightness is a fraction; 0.456 shows as 46.
            Brightness = System.Math.Round(state.Brightness * 100);
            ActivePresetName = state.ActivePresetName ?? "None";
            Paused = state.Paused;
        }
        finally { _syncing = false; }

        // Every card whose id equals the active id is marked, and ActiveCard takes the first
        // marked card, or null when none match.
        foreach (var card in Presets)
            card.IsActive = card.Id == state.ActivePresetId;
        ActiveCard = Presets.FirstOrDefault(p => p.IsActive);

        var active = Presets.FirstOrDefault(p => p.IsActive);
        // With an active card its brush is used; with none, the previous swatch stays, and the
        // "RgbGradient" resource is tried only when no swatch has been set yet.
        if (active is not null)
            ActiveSwatch = active.Swatch;
        else if (ActiveSwatch is null &&
                 Application.Current?.TryGetResource("RgbGradient", null, out var res) == true)
            ActiveSwatch = res as IBrush;

        RefreshAlerts();
    }

    private void RefreshPresets()
    {
        // Cards are rebuilt from scratch, so the SyncState call below re-marks the active card on
        // the new instances.
        Presets.Clear();
        foreach (var summary in _host.Lights.GetPresets())
            Presets.Add(new PresetCardViewModel(summary, this));
        QuickPresets.Clear();
        foreach (var card in Presets.Take(8))
            QuickPresets.Add(card);
        SyncState();
    }

    private void RefreshDevices()
    {
        var devices = _host.Devices.Devices;
        // Indexing names throws for an id it lacks, so it has to cover every device in the list.
        var names = DeviceNames.Unique(devices);
        // Exclusions are matched ignoring case.
        var excluded = _host.Settings.ExcludedDevices.ToHashSet(System.StringComparer.OrdinalIgnoreCase);

        Devices.Clear();
        // Things that actually light up come before things without LEDs; within each group,
        // by device type, then alphabetical.
        foreach (var device in devices
            .OrderBy(d => d.Leds.Count == 0)
            .ThenBy(d => DisplayOrder(d.Type))
            .ThenBy(d => names[d.Id]))
        {
            // Each row's callbacks store the inclusion change and rebuild alerts and the dock,
            // pass zone sizes to the host, and flash that one device.
            Devices.Add(new DeviceRowViewModel(device, names[device.Id], !excluded.Contains(device.Id),
                (id, inc) => { _host.SetExcluded(id, !inc); RefreshAlerts(); RefreshLayout(); },
                _host.SetZoneSizeAsync,
                id => _host.Lights.Flash(id)));
        }

        Studio.SetDevices(devices.Select(d => (d.Id, names[d.Id])));
        // Runs after the rows are built because the dock reads each row's name and inclusion.
        RefreshLayout();
        // Only included rows needing no setup count: five rows with four included, one of them
        // needing setup, read "lighting 3 of your 5 devices".
        var included = Devices.Count(d => d.Included && !d.NeedsSetup);
        HomeSummary = Devices.Count == 0 ? "Looking for your devices…"
            : included == Devices.Count ? $"MyRGB is lighting all {Devices.Count} of your devices."
            : $"MyRGB is lighting {included} of your {Devices.Count} devices.";

        // Each provider shows its message, or its status name when the message is null, joined by
        // three spaces.
        ProviderStatus = string.Join("   ",
            _host.Devices.Providers.Select(p => $"{p.DisplayName}: {p.StatusMessage ?? p.Status.ToString()}"));
        OnPropertyChanged(nameof(HasDevices));
        ApplyBatteries();
        // Vendor apps are re-checked only once a first check has finished.
        if (Vendors.CheckedOnce) Vendors.Check();
    }

    /// <summary>The virtual dock: each device where the layout places it, tinted while MyRGB lights it.</summary>
    private void RefreshLayout()
    {
        // Tiles are recreated on every call; GetOrCreate supplies a placement for a device the
        // layout hasn't seen.
        DockItems.Clear();
        foreach (var device in _host.Devices.Devices)
        {
            var place = _host.Layout.GetOrCreate(device);
            // The device rows already hold each device's unique name and whether it is lit.
            var row = Devices.FirstOrDefault(d => d.Id == device.Id);
            // One tint for included rows and another for excluded or rowless devices; the tile
            // fill is the same colour at 14% opacity.
            var tint = new SolidColorBrush(row?.Included == true ? Color.FromRgb(34, 211, 238) : Color.FromRgb(107, 119, 144));
            // The layout stores fractions of the canvas, so X 0.25 draws a quarter of the way
            // across and sizes are floored at 24; the move callback divides back into fractions
            // and saves a copy of the placement.
            DockItems.Add(new DockTileViewModel(row?.Name ?? device.Name,
                place.X * DockTileViewModel.CanvasWidth, place.Y * DockTileViewModel.CanvasHeight,
                System.Math.Max(24, place.Width * DockTileViewModel.CanvasWidth), System.Math.Max(24, place.Height * DockTileViewModel.CanvasHeight),
                new SolidColorBrush(tint.Color, 0.14), tint, new RelayCommand(() => _host.Lights.Flash(device.Id)),
                (x, y) => _host.Layout.Set(place with { X = x / DockTileViewModel.CanvasWidth, Y = y / DockTileViewModel.CanvasHeight })));
        }
    }

    /// <summary>How devices are ordered: keyboards, mice and headsets first, then other lights,
    /// then sensors, then hardware-info devices last.</summary>
    private static int DisplayOrder(DeviceType type) => type switch
    {
        DeviceType.Keyboard => 0,
        DeviceType.Mouse => 1,
        DeviceType.Mousemat => 2,
        DeviceType.Headset => 3,
        DeviceType.Motherboard or DeviceType.Headphones or DeviceType.Speaker or DeviceType.Memory or DeviceType.DramModule => 4,
        DeviceType.Cooler or DeviceType.LedStrip => 5,
        DeviceType.Chipset or DeviceType.Gpu or DeviceType.Storage => 6,
        DeviceType.Temperature => 7,
        // Hardware-info devices from Windows: known but nothing to configure, so below even sensors.
        DeviceType.System => 8,
        DeviceType.MassStorage => 9,
        _ => 10,
    };

    /// <summary>
    /// Percent threshold for the low battery alert: 19 alerts, 20 does not, and a charging battery
    /// never does.
    /// </summary>
    private const int LowBattery = 20;

    /// <summary>Attach charge to each device row by hardware key, and list batteries
    /// that don't map to any device we already know about.</summary>
    private void ApplyBatteries()
    {
        var readings = _host.Batteries.Readings;
        var matched = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var row in Devices)
        {
            // Rows without a hardware key, or with no matching reading, receive null.
            BatteryReading? reading = row.HardwareKey is { } key ? readings.GetValueOrDefault(key) : null;
            row.ApplyBattery(reading);
            // Matched keys are recorded so those batteries aren't listed again below.
            if (reading is not null) matched.Add(reading.HardwareKey);
        }

        OtherBatteries.Clear();
        // Leftover readings that have a status are listed once per name, keeping the first reading
        // for each name.
        foreach (var reading in readings.Values
            .Where(r => !matched.Contains(r.HardwareKey))
            .Where(r => r.Status is not null)
            .DistinctBy(r => r.Name))
        {
            OtherBatteries.Add(new BatteryOnlyViewModel(reading.Name, reading.Status));
        }
        OnPropertyChanged(nameof(HasOtherBatteries));
        RefreshAlerts();
    }

    private void RefreshAlerts()
    {
        Alerts.Clear();
        // Alerts are rebuilt in a fixed order: power, Dynamic Lighting, running vendor apps,
        // installed vendor apps, devices needing setup, then low batteries.
        if (!_host.Lights.State.Enabled)
            Alerts.Add(new AlertViewModel(false, "Your lights are switched off.", "Turn on", TogglePowerCommand));

        // DynamicLightingOn returns a nullable, so only a definite true adds the alert and an
        // unknown result adds none.
        if (_host.DynamicLightingOn() == true)
            Alerts.Add(new AlertViewModel(true,
                "Windows Dynamic Lighting is on. Windows may take over some keyboards and mice and fight MyRGB for them. Turn off \"Use Dynamic Lighting on my devices\".",
                "Open Windows settings", OpenDynamicLightingCommand));

        foreach (var app in Vendors.Apps.Where(a => a.Running))
            Alerts.Add(new AlertViewModel(true,
                $"{app.Name} is running. It can override MyRGB's lighting on its devices.",
                "Vendor apps", NavigateCommand.WithParameter("vendors")));

        // Apps installed but not running: one is named, several are counted.
        var installed = Vendors.Apps.Count(a => !a.Running);
        if (installed > 0)
            Alerts.Add(new AlertViewModel(false,
                installed == 1
                    ? $"{Vendors.Apps.First(a => !a.Running).Name} is still installed. MyRGB may be able to replace it."
                    : $"{installed} vendor lighting apps are still installed. MyRGB may be able to replace them.",
                "Review", NavigateCommand.WithParameter("vendors")));

        // Excluded devices that still need setup raise no alert.
        foreach (var device in Devices.Where(d => d.NeedsSetup && d.Included))
            Alerts.Add(new AlertViewModel(true, $"{device.Name} needs its LED count set before it can light up.",
                "Set up", NavigateCommand.WithParameter("devices")));

        // Matches only rows whose battery is non-null, not charging and below LowBattery; these
        // alerts have no action button.
        foreach (var device in Devices.Where(d => d.Battery is { Charging: false, Percent: < LowBattery }))
            Alerts.Add(new AlertViewModel(true,
                $"{device.Name} battery is low ({device.BatteryText}). Time to charge it."));

        OnPropertyChanged(nameof(HasAlerts));
    }
}
