/*
 * Tests of AppHost driven from outside. Each test builds a host from Options with a temporary data
 * directory and fake or stub providers, starts it, drives it through Lights, Presets, Settings,
 * Devices or the local HTTP API, and shuts it down. The persistence tests then start a second host
 * on the same directory and check what the first one wrote. The class sits in the "Api" xUnit
 * collection, so it never runs in parallel with other classes in that collection; the API test
 * binds a port that a second host then finds taken.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MyRGB.App.Services;
using MyRGB.Cloud;
using MyRGB.Core;
using MyRGB.Core.Devices;
using MyRGB.Core.Presets;
using MyRGB.Core.Sensors;
using MyRGB.Core.Vendors;
using MyRGB.Providers.OpenRgb;
using OpenRgbStub;

namespace MyRGB.Tests;

[Collection("Api")]
public class AppHostTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory; Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("myrgb-host-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The defaults keep the host offline and silent: no providers, batteries or vendor apps,
    /// NoSensors, OfflineCloud, no audio, and the API off unless api is true. The providers
    /// delegate ignores both its arguments, and Updates stays null unless it is given.
    /// </summary>
    internal static AppHostOptions Options(string dir, bool api = false, IDeviceProvider[]? providers = null, Func<ISensorSource>? sensors = null,
        Func<IReadOnlyList<DetectedVendorApp>>? vendors = null, Func<UpdateFeed>? updates = null, Func<ICloud>? cloud = null,
        Func<IEnumerable<IBatteryProvider>>? batteries = null) => new()
    {
        DataDirectory = dir,
        Providers = (_, _) => providers ?? [],
        BatteryProviders = batteries ?? (() => []),
        Sensors = sensors ?? (() => new NoSensors()),
        Cloud = cloud ?? (() => new OfflineCloud()),
        DetectVendorApps = vendors ?? (() => []),
        Updates = updates,
        ListenToAudio = false,
        EnableApi = api,
    };

    [Fact]
    public async Task Presets_activate_step_and_shuffle_through_the_lights()
    {
        var host = new AppHost(Options(_dir, providers: [new FakeProvider("fake", 0, new FakeDevice("strip", 4))]));
        await host.StartAsync();
        var changes = 0;
        // Subscribing after StartAsync keeps the startup preset out of the count.
        host.Lights.StateChanged += (_, _) => changes++;

        Assert.Equal("rainbow-wave", host.Lights.State.ActivePresetId);
        Assert.True(host.Lights.ActivatePreset("aurora"));
        Assert.Equal(("aurora", "Aurora"), (host.Lights.State.ActivePresetId, host.Lights.State.ActivePresetName));
        Assert.False(host.Lights.ActivatePreset("no-such-preset"));
        // The steps show the stepping order: from aurora, +1 gives matrix, then -2 gives
        // neon-dreams, and lights-off comes right before rainbow-wave.
        host.Lights.StepPreset(1);
        Assert.Equal("matrix", host.Lights.State.ActivePresetId);
        host.Lights.StepPreset(-2);
        Assert.Equal("neon-dreams", host.Lights.State.ActivePresetId);
        host.Lights.ActivatePreset("rainbow-wave");
        host.Lights.StepPreset(-1);
        Assert.Equal("lights-off", host.Lights.State.ActivePresetId);
        host.Lights.Shuffle();
        Assert.NotEqual("lights-off", host.Lights.State.ActivePresetId);
        // Six changes: the aurora activation, three steps, the rainbow-wave activation and the
        // shuffle; the failed activation of no-such-preset raises none.
        Assert.Equal(6, changes);
        Assert.Equal(host.Presets.All.Count, host.Lights.GetPresets().Count);
        host.Shutdown();
    }

    [Fact]
    public async Task Settings_and_user_presets_survive_a_restart_and_excluded_devices_get_no_frames()
    {
        var strip = new FakeDevice("strip", 4);
        var other = new FakeDevice("other", 2);
        var host = new AppHost(Options(_dir, providers: [new FakeProvider("fake", 0, strip, other)]));
        await host.StartAsync();
        var mine = host.Presets.Save(new Preset { Id = PresetLibrary.NewId("Desk"), Name = "Desk", EffectId = "static", Settings = new() { ["color"] = "#102030" } });
        host.Lights.ActivatePreset(mine.Id);
        host.Lights.SetBrightness(0.5);
        host.Lights.SetPaused(true);
        host.SetFps(60);
        host.SetExcluded("other", true);
        // #102030 at brightness 0.5 gives (0x10, 0x20, 0x30) / 2 = (8, 16, 24), and the test
        // expects this frame even with the lights paused.
        Assert.True(CoreTests.WaitFor(() => strip.Last?[0] == new Rgb(8, 16, 24)));
        // The excluded device's write count is taken and must not change over the next 1.3 s.
        var writes = other.Writes;
        Thread.Sleep(1300);
        Assert.Equal(writes, other.Writes);
        host.Shutdown();

        // The new host sees only "strip", yet "other" must still be listed as excluded, read back
        // from the saved settings.
        var again = new AppHost(Options(_dir, providers: [new FakeProvider("fake", 0, new FakeDevice("strip", 4))]));
        await again.StartAsync();
        Assert.Equal(new LightingState(true, 0.5, mine.Id, "Desk", true), again.Lights.State);
        Assert.Equal(60, again.Engine.Fps);
        Assert.Equal(["other"], again.Settings.ExcludedDevices);
        Assert.Equal("#102030", again.Presets.Find(mine.Id)!.Settings["color"]);
        again.Shutdown();
    }

    [Fact]
    public async Task Zone_sizes_reach_the_OpenRGB_server_and_are_restored()
    {
        // Port 0 lets the stub take a free port; its strip zone is resizable from 1 to 60 LEDs and
        // starts at 8.
        using var server = new StubServer(0);
        var options = new OpenRgbOptions { Port = server.Port };
        var host = new AppHost(Options(_dir, providers: [new OpenRgbProvider(options)]));
        await host.StartAsync();
        var strip = host.Devices.Devices.Single(d => d.Name == "Stub LED Strip");
        await host.SetZoneSizeAsync(strip.Id, "Strip", 20);
        // The resize is accepted because 20 lies within 1..60; the server then pushes
        // device-list-updated, and the host re-reads the strip, which has one zone and therefore
        // 20 LEDs.
        Assert.True(CoreTests.WaitFor(() => host.Devices.Devices.Single(d => d.Name == "Stub LED Strip").Leds.Count == 20));
        Assert.Equal(20u, server.Controllers[0].Zones[0].Count);
        host.Shutdown();

        // Putting the server back at 8 shows that the new host reapplies the saved size of 20 on
        // start.
        server.Controllers[0].Zones[0].Count = 8;
        var again = new AppHost(Options(_dir, providers: [new OpenRgbProvider(new OpenRgbOptions { Port = server.Port })]));
        await again.StartAsync();
        Assert.True(CoreTests.WaitFor(() => server.Controllers[0].Zones[0].Count == 20));

        // OpenRGB going away is noticed; back again (at its default sizes), a rescan restores them.
        server.Dispose();
        var openRgb = again.Devices.Providers[0];
        Assert.True(CoreTests.WaitFor(() => again.Devices.Devices.Count == 0 && openRgb.StatusMessage.Contains("isn't running")));
        // The new server listens on the same port but starts at its default of 8 LEDs, so reaching
        // 20 again proves that RefreshAsync reconnected and re-sent the saved size.
        using var restarted = new StubServer(server.Port);
        await again.Devices.RefreshAsync();
        Assert.True(CoreTests.WaitFor(() => restarted.Controllers[0].Zones[0].Count == 20));
        again.Shutdown();
    }

    [Fact]
    public async Task Local_api_answers_each_route_and_refuses_a_post_without_its_header()
    {
        var host = new AppHost(Options(_dir, true));
        await host.StartAsync();
        var shown = 0;
        host.ShowRequested += () => shown++;
        try
        {
            Assert.NotNull(host.Api);
            using var http = new HttpClient { BaseAddress = new Uri(host.Api.BaseUrl) };
            var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            // Without the X-MyRGB header the POST is refused and the power stays on.
            Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsync("power", null)).StatusCode);
            Assert.True(host.Lights.State.Enabled);
            http.DefaultRequestHeaders.Add("X-MyRGB", "test");

            async Task<LightingState> Post(string path, object? body = null)
            {
                var reply = await http.PostAsync(path, body is null ? null : JsonContent.Create(body));
                reply.EnsureSuccessStatusCode();
                return (await reply.Content.ReadFromJsonAsync<LightingState>(json))!;
            }

            Assert.Equal("rainbow-wave", (await http.GetFromJsonAsync<LightingState>("state", json))!.ActivePresetId);
            var presets = await http.GetFromJsonAsync<List<PresetSummary>>("presets", json);
            // Every built-in preset is listed; aurora is expected with five swatch colours.
            Assert.Contains(presets!, p => p.Id == "aurora" && p.Swatch.Count == 5);
            Assert.Equal("aurora", (await Post("presets/aurora/activate")).ActivePresetId);
            Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsync("presets/nope/activate", null)).StatusCode);
            // From aurora, next gives matrix and previous returns to aurora, matching the order
            // seen in the presets test.
            Assert.Equal("matrix", (await Post("presets/next")).ActivePresetId);
            Assert.Equal("aurora", (await Post("presets/previous")).ActivePresetId);
            Assert.NotEqual("aurora", (await Post("presets/shuffle")).ActivePresetId);
            Assert.False((await Post("power")).Enabled);
            Assert.True((await Post("power", new { value = true })).Enabled);
            Assert.True((await Post("pause")).Paused);
            Assert.Equal(0.6, (await Post("brightness", new { value = 0.6 })).Brightness, 3);
            Assert.Equal(0.4, (await Post("brightness", new { delta = -0.2 })).Brightness, 3);
            // A value of 7 is clamped to full brightness, 1; the delta of -0.2 before it is
            // applied to 0.6, giving 0.4.
            Assert.Equal(1, (await Post("brightness", new { value = 7 })).Brightness);
            await Post("app/show");
            Assert.Equal(1, shown);

            using var events = await http.GetStreamAsync("events");
            using var reader = new StreamReader(events);
            // The event stream opens with the current state as a "data:" line followed by a blank
            // line; the pause set earlier is then toggled off, so the next event shows Paused
            // false.
            Assert.StartsWith("data: {", await reader.ReadLineAsync());
            await reader.ReadLineAsync();
            await Post("pause");
            var next = (await reader.ReadLineAsync())!;
            Assert.False(JsonSerializer.Deserialize<LightingState>(next["data: ".Length..], json)!.Paused);

            // A second app can't have the port: it says why instead of failing.
            var second = new AppHost(Options(Directory.CreateTempSubdirectory("myrgb-second-").FullName, true));
            await second.StartAsync();
            Assert.Null(second.Api);
            Assert.False(string.IsNullOrEmpty(second.ApiError));
            second.Shutdown();
        }
        finally { host.Shutdown(); }
    }
}
