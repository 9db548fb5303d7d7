using System.Diagnostics;
using Microsoft.Extensions.Logging;
using MyRGB.Api;
using MyRGB.Audio;
using MyRGB.Battery;
using MyRGB.Cloud;
using MyRGB.Core.Devices;
using MyRGB.Core.Effects;
using MyRGB.Core.Engine;
using MyRGB.Core.Layout;
using MyRGB.Core.Presets;
using MyRGB.Core.Sensors;
using MyRGB.Core.Vendors;
using MyRGB.Providers.Corsair;
using MyRGB.Providers.OpenRgb;
using MyRGB.Sensors;

namespace MyRGB.App.Services;

/// <summary>
/// Everything behind the window: builds the devices, engine, presets, sensors, batteries, cloud and
/// local API from the saved settings, starts them, keeps the settings saved and shuts them down.
/// </summary>
public sealed class AppHost
{
    private readonly AppHostOptions _options;
    private readonly SettingsStore _store;
    private readonly ISensorSource _sensorSource;
    private readonly Timer _saveTimer;
    private readonly Timer _syncTimer;
    private AudioListener? _audio;

    public AppHost(AppHostOptions? options = null)
    {
        _options = options ?? new AppHostOptions();
        var dataDirectory = _options.DataDirectory;
        Directory.CreateDirectory(dataDirectory);
        LogFile = new FileLoggerProvider(Path.Combine(dataDirectory, "logs", "myrgb.log"));
        Logs = LoggerFactory.Create(b => b.AddProvider(LogFile).SetMinimumLevel(LogLevel.Information));
        _store = new SettingsStore(dataDirectory);
        Settings = _store.Load();

        Effects = new EffectRegistry();
        Presets = new PresetLibrary(Settings.UserPresets);
        Layout = new CanvasLayout(Settings.Layout);
        Devices = new DeviceManager(Logs.CreateLogger<DeviceManager>());
        var providers = _options.Providers?.Invoke(Settings, Logs) ??
            [new OpenRgbProvider(Settings.OpenRgb, Logs.CreateLogger<OpenRgbProvider>()), new CorsairProvider(Logs.CreateLogger<CorsairProvider>())];
        foreach (var provider in providers) Devices.AddProvider(provider);
        Engine = new LightingEngine(Devices, Effects, Layout, Logs.CreateLogger<LightingEngine>())
        {
            Fps = Settings.Fps, Enabled = Settings.Enabled, Brightness = Settings.Brightness, Paused = Settings.Paused,
        };
        Lights = new LightingController(Engine, Presets, Effects, Devices, Settings, ScheduleSave);

        Batteries = new BatteryMonitor(_options.BatteryProviders?.Invoke() ?? [new RazerBatteryProvider(), new LogitechBatteryProvider()],
            Logs.CreateLogger<BatteryMonitor>());
        // The elevated helper reads more sensors when it runs; otherwise this process reads them.
        _sensorSource = _options.Sensors?.Invoke() ?? (ISensorSource?)SensorPipeClient.TryConnect() ?? new HardwareSensors();
        Sensors = new SensorHub(_sensorSource, Logs.CreateLogger<SensorHub>());
        Sensors.SetFanSettings(Settings.Fans);
        SensorFeed.Use(Sensors.Get);

        Cloud = _options.Cloud?.Invoke() ?? (CloudConfig.Load() is { } config ? new SupabaseCloud(config, dataDirectory) : new OfflineCloud());
        Sync = new PresetSync(Cloud, Presets, dataDirectory);
        Updates = _options.Updates?.Invoke() ?? UpdateFeed.Load();
        DetectVendorApps = _options.DetectVendorApps
            ?? (() => VendorAppCatalog.Detect(InstalledPrograms.Read(), Process.GetProcesses().Select(p => p.ProcessName)));
        DynamicLightingOn = _options.DynamicLightingOn ?? DynamicLighting.IsOn;

        _saveTimer = new Timer(_ => SaveNow());
        _syncTimer = new Timer(_ => _ = Sync.SyncAsync());
    }

    public LightingController Lights { get; }
    public LightingEngine Engine { get; }
    public PresetLibrary Presets { get; }
    public DeviceManager Devices { get; }
    public BatteryMonitor Batteries { get; }
    public SensorHub Sensors { get; }
    public CanvasLayout Layout { get; }
    public EffectRegistry Effects { get; }
    public AppSettings Settings { get; }
    public ICloud Cloud { get; }
    public PresetSync Sync { get; }
    public ILoggerFactory Logs { get; }
    public FileLoggerProvider LogFile { get; }
    public ApiServer? Api { get; private set; }
    public string? ApiError { get; private set; }
    public UpdateFeed? Updates { get; }
    public Func<IReadOnlyList<DetectedVendorApp>> DetectVendorApps { get; }
    public Func<bool?> DynamicLightingOn { get; }
    public bool SensorHelperConnected => _sensorSource is SensorPipeClient { Connected: true };
    public string? SensorHelperVersion => (_sensorSource as SensorPipeClient)?.Version;

    /// <summary>Raised when a second launch or the API asks for the window.</summary>
    public event Action? ShowRequested;

    public async Task StartAsync()
    {
        var log = Logs.CreateLogger<AppHost>();
        Devices.DevicesChanged += async (_, _) =>
        {
            WatchCommands();
            await RestoreZoneSizesAsync(log);
        };
        await Devices.RefreshAsync();
        Engine.ExcludedDevices = Settings.ExcludedDevices.ToHashSet();
        // On a first start the default preset is the active one, so the Studio's Revert has one to go back to.
        var first = Presets.Find(Settings.ActivePresetId ?? "") ?? Presets.BuiltIns[0];
        Settings.ActivePresetId = first.Id;
        Lights.Preview(first);
        Engine.Start();
        Batteries.Start();
        Sensors.Start();

        if (_options.EnableApi)
        {
            var api = new ApiServer(Lights, () => ShowRequested?.Invoke(), Logs.CreateLogger<ApiServer>());
            try
            {
                api.Start();
                Api = api;
            }
            catch (System.Net.HttpListenerException ex)
            {
                api.Dispose();
                ApiError = ex.Message;
                log.LogWarning("The local API could not start: {Reason}", ex.Message);
            }
        }
        if (_options.ListenToAudio) _audio = new AudioListener(Logs.CreateLogger<AudioListener>());

        Presets.Changed += (_, _) =>
        {
            ScheduleSave();
            ScheduleSync(TimeSpan.FromSeconds(5));
        };
        Layout.Changed += (_, _) => ScheduleSave();
        Cloud.UserChanged += (_, _) => ScheduleSync(TimeSpan.Zero);
        if (Settings.SyncPresets) ScheduleSync(TimeSpan.Zero);
    }

    /// <summary>
    /// Gives each (re)found device its saved zone sizes; the resized device is reported again and
    /// then matches, so this settles.
    /// </summary>
    private async Task RestoreZoneSizesAsync(ILogger log)
    {
        foreach (var size in Settings.ZoneSizes.ToList())
        {
            if (Devices.Devices.FirstOrDefault(d => d.Id == size.DeviceId) is IResizableDevice device
                && device.ResizableZones.FirstOrDefault(z => z.Name == size.Zone) is { } zone && zone.LedCount != size.LedCount)
            {
                try { await device.ResizeZoneAsync(size.Zone, size.LedCount); }
                catch (Exception ex) when (ex is IOException or ArgumentException or ObjectDisposedException) { log.LogWarning(ex, "Restoring the size of {Zone} failed", size.Zone); }
            }
        }
    }

    private readonly HashSet<IDeviceCommands> _watched = [];

    /// <summary>
    /// Keyboard keys and dials drive brightness and presets; each device is hooked once.
    /// </summary>
    private void WatchCommands()
    {
        foreach (var device in Devices.Devices.OfType<IDeviceCommands>())
        {
            lock (_watched)
                if (!_watched.Add(device)) continue;
            device.Command += (_, command) =>
            {
                switch (command)
                {
                    case DeviceCommand.BrightnessUp: Lights.SetBrightness(Lights.State.Brightness + 0.1); break;
                    case DeviceCommand.BrightnessDown: Lights.SetBrightness(Lights.State.Brightness - 0.1); break;
                    case DeviceCommand.BrightnessNudgeUp: Lights.SetBrightness(Lights.State.Brightness + 0.02); break;
                    case DeviceCommand.BrightnessNudgeDown: Lights.SetBrightness(Lights.State.Brightness - 0.02); break;
                    case DeviceCommand.NextPreset: Lights.StepPreset(1); break;
                }
            };
        }
    }

    /// <summary>Saves half a second after the last change, so a dragged slider writes once.</summary>
    public void ScheduleSave() => _saveTimer.Change(500, Timeout.Infinite);

    public void SaveNow()
    {
        lock (_store)
        {
            Settings.UserPresets = Presets.UserPresets.ToList();
            Settings.Layout = Layout.Placements.ToList();
            _store.Save(Settings);
        }
    }

    /// <summary>Syncs presets after <paramref name="delay"/>, when signed in and sync is on.</summary>
    public void ScheduleSync(TimeSpan delay)
    {
        if (Settings.SyncPresets && Cloud.User is not null) _syncTimer.Change(delay, Timeout.InfiniteTimeSpan);
    }

    public void SetFps(int fps)
    {
        Engine.Fps = fps;
        Settings.Fps = Engine.Fps;
        ScheduleSave();
    }

    public void SetExcluded(string deviceId, bool excluded)
    {
        Settings.ExcludedDevices.RemoveAll(id => id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
        if (excluded) Settings.ExcludedDevices.Add(deviceId);
        Engine.ExcludedDevices = Settings.ExcludedDevices.ToHashSet();
        ScheduleSave();
    }

    public async Task SetZoneSizeAsync(string deviceId, string zone, int ledCount)
    {
        if (Devices.Devices.FirstOrDefault(d => d.Id == deviceId) is not IResizableDevice device) return;
        await device.ResizeZoneAsync(zone, ledCount);
        Settings.ZoneSizes.RemoveAll(z => z.DeviceId == deviceId && z.Zone == zone);
        Settings.ZoneSizes.Add(new ZoneSize(deviceId, zone, ledCount));
        ScheduleSave();
        await Devices.RefreshAsync();
    }

    public void SetFan(FanSetting setting)
    {
        Settings.Fans.RemoveAll(f => f.FanId.Equals(setting.FanId, StringComparison.OrdinalIgnoreCase));
        Settings.Fans.Add(setting);
        Sensors.SetFanSettings(Settings.Fans);
        ScheduleSave();
    }

    public void Shutdown()
    {
        _saveTimer.Dispose();
        _syncTimer.Dispose();
        SaveNow();
        Api?.Dispose();
        Api = null;
        Engine.Stop();
        // Hands the fans back to the board.
        Sensors.Dispose();
        Batteries.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
        Devices.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
        _audio?.Dispose();
        (Cloud as IDisposable)?.Dispose();
        LogFile.Dispose();
    }
}
