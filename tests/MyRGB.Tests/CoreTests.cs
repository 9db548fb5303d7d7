/*
 * Tests the core services against small in-file fakes. The lighting engine renders through a
 * DeviceManager to FakeDevice outputs, and the device manager removes duplicate hardware by
 * provider priority. Further tests cover the preset library, canvas layout tidying, fan curves and
 * the fan controller's hysteresis and guard, the sensor hub's ring-buffer history, battery
 * monitoring through failures, and vendor app detection. WaitFor is a polling helper that the
 * audio tests also use. The class shares the "Audio feed" collection with the effect and audio
 * tests, so xUnit runs them one after another rather than in parallel.
 */
using MyRGB.Core;
using MyRGB.Core.Devices;
using MyRGB.Core.Effects;
using MyRGB.Core.Effects.BuiltIn;
using MyRGB.Core.Engine;
using MyRGB.Core.Layout;
using MyRGB.Core.Presets;
using MyRGB.Core.Sensors;
using MyRGB.Core.Vendors;

namespace MyRGB.Tests;

[Collection("Audio feed")]
public class CoreTests
{
    /// <summary>
    /// Polls every 10 ms until the condition holds or the deadline passes; it returns false on
    /// timeout so the calling assertion fails rather than hanging. TickCount64 keeps counting even
    /// if the wall clock is changed.
    /// </summary>
    internal static bool WaitFor(Func<bool> done, int ms = 3000)
    {
        var until = Environment.TickCount64 + ms;
        while (!done()) { if (Environment.TickCount64 > until) return false; Thread.Sleep(10); }
        return true;
    }

    /// <summary>
    /// Every preset built here has the id "s", so each call to Activate replaces the same preset.
    /// </summary>
    static Preset Static(string hex) => new() { Id = "s", Name = "S", EffectId = "static", Settings = new() { ["color"] = hex } };

    [Fact]
    public async Task Engine_renders_the_active_preset_to_devices_with_brightness_flash_and_exclusion()
    {
        var strip = new FakeDevice("strip", 4);
        var other = new FakeDevice("other", 2);
        var devices = new DeviceManager();
        devices.AddProvider(new FakeProvider("fake", 0, strip, other));
        await devices.RefreshAsync();
        using var engine = new LightingEngine(devices, new EffectRegistry(), new CanvasLayout());
        engine.Activate(Static("#C86400"));
        engine.Start();

        // #C86400 is 200,100,0; the engine renders on its own thread, so the test polls the
        // strip's last write.
        Assert.True(WaitFor(() => strip.Last?.All(c => c == new Rgb(200, 100, 0)) == true));
        engine.Brightness = 0.5;
        // At brightness 0.5 each channel halves: 200,100,0 becomes 100,50,0.
        Assert.True(WaitFor(() => strip.Last?[0] == new Rgb(100, 50, 0)));
        engine.Flash(["strip"], new Rgb(0, 0, 255), TimeSpan.FromMilliseconds(400));
        // The blue flash is matched by pattern because brightness may scale its blue channel.
        Assert.True(WaitFor(() => strip.Last?[0] is { R: 0, G: 0, B: > 0 }));
        Assert.True(WaitFor(() => !engine.Flashing && strip.Last?[0] == new Rgb(100, 50, 0)));

        engine.ExcludedDevices = new HashSet<string> { "other" };
        Thread.Sleep(100);
        var writes = other.Writes;
        engine.Activate(Static("#00FF00"));
        // #00FF00 at half brightness gives 127.5 for green, which comes out as 128.
        Assert.True(WaitFor(() => strip.Last?[0] == new Rgb(0, 128, 0)));
        Thread.Sleep(1200);
        // Over 1.2 s an excluded device receives no writes at all.
        Assert.Equal(writes, other.Writes);

        // A preset activated while a write is still out waits for it rather than starting a second one.
        strip.Pending = new TaskCompletionSource();
        writes = strip.Writes;
        engine.Activate(Static("#0000FF"));
        Assert.True(WaitFor(() => strip.Writes == writes + 1));
        engine.Activate(Static("#FF0000"));
        Thread.Sleep(300);
        // While the blue write is still open, activating red starts no second write.
        Assert.Equal(writes + 1, strip.Writes);
        var pending = strip.Pending;
        strip.Pending = null;
        pending.SetResult();
        // Once the open write completes, the latest preset, red, is drawn at half brightness
        // (128,0,0), and blue is never shown.
        Assert.True(WaitFor(() => strip.Last?[0] == new Rgb(128, 0, 0)));
        engine.Stop();
    }

    [Fact]
    public async Task DeviceManager_keeps_the_higher_priority_provider_for_the_same_hardware()
    {
        // The keyboard appears under two providers with the same hardware key; the mouse's key is
        // unique.
        var generic = new FakeDevice("openrgb:kb", 10, "usb:1b1c:2b0e");
        var native = new FakeDevice("corsair:kb", 137, "usb:1b1c:2b0e");
        var mouse = new FakeDevice("openrgb:mouse", 1, "usb:046d:c539");
        var manager = new DeviceManager();
        manager.AddProvider(new FakeProvider("openrgb", 0, generic, mouse));
        manager.AddProvider(new FakeProvider("corsair", 10, native));
        await manager.RefreshAsync();
        // Priority 10 beats priority 0, so the native keyboard replaces the generic one while the
        // mouse stays.
        Assert.Equal(["corsair:kb", "openrgb:mouse"], manager.Devices.Select(d => d.Id));
    }

    [Fact]
    public void PresetLibrary_saves_finds_deletes_and_renders_swatches()
    {
        var library = new PresetLibrary();
        var changes = 0;
        library.Changed += (_, _) => changes++;
        var mine = library.Save(Static("#112233") with { Id = PresetLibrary.NewId("My Scene"), Name = "My Scene" });
        // NewId turns the name "My Scene" into an id beginning with "user-my-scene-".
        Assert.StartsWith("user-my-scene-", mine.Id);
        // Find matches ids regardless of case.
        Assert.Same(mine, library.Find(mine.Id.ToUpperInvariant()));
        Assert.Equal(mine.Id, library.All[0].Id);
        // With a count of 1, a static preset's swatch is its single colour.
        Assert.Equal(["#112233"], PresetLibrary.Swatch(mine, new EffectRegistry(), 1).Select(c => c.ToHex()));
        Assert.False(library.Delete("rainbow-wave"));
        Assert.True(library.Delete(mine.Id));
        Assert.Null(library.Find(mine.Id));
        // Changed fired once for the save and once for the successful delete; the refused delete
        // raised nothing.
        Assert.Equal(2, changes);
        // A preset naming an unknown effect gets a black swatch.
        Assert.Equal([Rgb.Black], PresetLibrary.Swatch(Static("#FFFFFF") with { EffectId = "nope" }, new EffectRegistry()));
    }

    [Fact]
    public void CanvasLayout_tidies_overlaps_and_resets_custom_places()
    {
        var layout = new CanvasLayout();
        var a = new FakeDevice("a", 5);
        var b = new FakeDevice("b", 5);
        layout.GetOrCreate(a);
        layout.GetOrCreate(b);
        layout.Set(new DevicePlacement("a", 0.4, 0.4, 0.2, 0.1));
        layout.Set(new DevicePlacement("b", 0.4, 0.4, 0.2, 0.1));
        // Two devices on the same rectangle overlap, so Tidy moves at least one and returns a
        // positive count.
        Assert.True(layout.Tidy(["a", "b"]) > 0);
        var p = layout.Placements.ToDictionary(x => x.DeviceId);
        // Afterwards they are apart by at least the width 0.2 horizontally or the height 0.1
        // vertically.
        Assert.True(Math.Abs(p["a"].X - p["b"].X) >= 0.2 - 1e-9 || Math.Abs(p["a"].Y - p["b"].Y) >= 0.1 - 1e-9);
        // With nothing overlapping, a second Tidy moves nothing.
        Assert.Equal(0, layout.Tidy(["a", "b"]));
        layout.Reset();
        Assert.Empty(layout.Placements);
    }

    [Fact]
    public void FanCurve_and_FanController_follow_the_curve_guard_and_hysteresis()
    {
        var points = new List<CurvePoint> { new(40, 20), new(80, 100) };
        // Below the first point the curve holds 20, above the last it holds 100, and in between it
        // is linear: at 60 °C, halfway from 40 to 80, it gives 20 + 80 × 0.5 = 60.
        Assert.Equal(20, FanCurve.Evaluate(points, 30));
        Assert.Equal(60, FanCurve.Evaluate(points, 60));
        Assert.Equal(100, FanCurve.Evaluate(points, 90));
        var gentle = FanCurve.Generate(40, 80, 10, FanCurve.CurveShape.Gentle);
        var steep = FanCurve.Generate(40, 80, 10, FanCurve.CurveShape.Steep);
        // Both shapes span 40–80 °C; at 60 °C the gentle curve asks for less than the steep one.
        Assert.True(FanCurve.Evaluate(gentle, 60) < FanCurve.Evaluate(steep, 60));

        var temps = new Dictionary<string, double?> { ["gpu.temp"] = 60, ["cpu.temp"] = 50 };
        var fan = new FakeFan();
        var settings = new Dictionary<string, FanSetting> { ["fan1"] = new() { FanId = "fan1", Mode = FanMode.Curve, Points = points } };
        var controller = new FanController();
        var t0 = DateTime.UtcNow;
        controller.Apply([fan], settings, k => temps.GetValueOrDefault(k), t0);
        // GPU 60 °C reads 60 % off the curve.
        Assert.Equal(60, fan.Percent);
        // At 55 °C the curve gives 20 + 80 × 15/40 = 50.
        temps["gpu.temp"] = 55; // asks for 50: held by the hysteresis
        controller.Apply([fan], settings, k => temps.GetValueOrDefault(k), t0.AddSeconds(1));
        Assert.Equal(60, fan.Percent);
        controller.Apply([fan], settings, k => temps.GetValueOrDefault(k), t0.AddSeconds(10));
        // Nine seconds later the lower speed is applied.
        Assert.Equal(50, fan.Percent);
        // The fan's GuardKey is cpu.temp, so 90 °C there overrides the curve.
        temps["cpu.temp"] = 90; // the guard sends every driven fan to full
        controller.Apply([fan], settings, k => temps.GetValueOrDefault(k), t0.AddSeconds(11));
        Assert.Equal(100, fan.Percent);
        settings["fan1"] = new() { FanId = "fan1", Mode = FanMode.Auto };
        controller.Apply([fan], settings, k => temps.GetValueOrDefault(k), t0.AddSeconds(12));
        // Switching to Auto hands the fan back through Reset.
        Assert.True(fan.WasReset);
    }

    sealed class FakeFan : IFanChannel
    {
        public string Id => "fan1";
        public string Name => "Fan 1";
        public string GuardKey => "cpu.temp";
        public double? Rpm => null;
        public double? Percent { get; private set; }
        public bool WasReset;
        public void Set(double percent) => Percent = percent;
        public void Reset() { WasReset = true; Percent = null; }
    }

    sealed class FakeSensors : ISensorSource
    {
        /// <summary>
        /// Setting GpuGone drops the GPU reading from Read, as if that sensor vanished.
        /// </summary>
        public bool GpuGone;
        public IReadOnlyList<SensorReading> Read() =>
        [
            new("cpu/temp", SensorCategory.Cpu, "CPU", "Package", SensorKind.Temperature, 40, SensorKeys.CpuTemp),
            .. GpuGone ? [] : new SensorReading[] { new("gpu/temp", SensorCategory.Gpu, "GPU", "Core", SensorKind.Temperature, 60, SensorKeys.GpuTemp) },
            new("cpu/load", SensorCategory.Cpu, "CPU", "Total", SensorKind.Load, 25, SensorKeys.CpuLoad),
        ];
        public void Dispose() { }
    }

    [Fact]
    public void SensorHub_publishes_readings_by_key_with_history_and_the_average_temperature()
    {
        var sensors = new FakeSensors();
        using var hub = new SensorHub(sensors);
        hub.Poll();
        hub.Poll();
        Assert.Equal(25, hub.Get(SensorKeys.CpuLoad));
        // The average temperature is (40 + 60) / 2 = 50; load readings are not counted.
        Assert.Equal(50, hub.Get(SensorKeys.AvgTemp));
        // After two polls the GPU history holds two 60s, and its unfilled slots are NaN.
        Assert.Equal([60f, 60f], hub.History(SensorKeys.GpuTemp).Where(v => !float.IsNaN(v)));

        // A sensor that stops reporting reads NaN from then on, also once the history has wrapped.
        for (var i = 0; i < SensorHub.HistoryLength; i++) hub.Poll();
        sensors.GpuGone = true;
        hub.Poll();
        Assert.True(float.IsNaN(hub.History(SensorKeys.GpuTemp)[^1]));
    }

    /// <summary>
    /// One object acts as both provider and its only battery; with Fail set, ReadAsync throws
    /// synchronously instead of returning a faulted task.
    /// </summary>
    internal sealed class FlakyBattery : IBatteryProvider, IBatterySource
    {
        public bool Fail;
        public IReadOnlyList<IBatterySource> Discover() => [this];
        public string HardwareKey => "usb:046d:0ab5";
        public string Name => "Headset";
        public Task<BatteryStatus> ReadAsync(CancellationToken ct) =>
            Fail ? throw new IOException("gone") : Task.FromResult(new BatteryStatus(55, false));
    }

    [Fact]
    public async Task BatteryMonitor_holds_the_last_good_reading_through_a_failure()
    {
        var battery = new FlakyBattery();
        await using var monitor = new BatteryMonitor([battery]);
        await monitor.RefreshAsync();
        Assert.Equal(55, monitor.Readings["usb:046d:0ab5"].Status!.Percent);
        battery.Fail = true;
        await monitor.RefreshAsync();
        // The failed read leaves the last good 55 % in place.
        Assert.Equal(55, monitor.Readings["usb:046d:0ab5"].Status!.Percent);
    }

    [Fact]
    public void VendorAppCatalog_detects_installed_apps_with_components_and_rewrites_msi_uninstall()
    {
        var icue = new InstalledProgram("Corsair iCUE5 Software", "Corsair", "5.0", "MsiExec.exe /I{12345678-1234-1234-1234-123456789012}");
        var driver = new InstalledProgram("Corsair VHID Drivers", "Corsair", "1.0", "");
        // Notepad++ matches no catalog app; with "iCUE" in the second list, iCUE is reported as
        // running.
        var found = VendorAppCatalog.Detect([icue, driver, new("Notepad++", null, null, "x")], ["iCUE"]);
        var app = Assert.Single(found);
        Assert.Equal("icue", app.App.Id);
        Assert.True(app.Running);
        // The Corsair driver package is attached to iCUE as a component.
        Assert.Equal([driver], app.Components);
        // The MSI install switch /I is rewritten to the uninstall switch /X, with the product code
        // kept.
        Assert.Equal("MsiExec.exe /X{12345678-1234-1234-1234-123456789012}", VendorAppCatalog.UninstallCommand(icue));
        // A driver alone, with nothing running, doesn't count as an installed app.
        Assert.Empty(VendorAppCatalog.Detect([driver], []));
    }
}
