/*
 * Drives MainViewModel over a real AppHost, built from test options with fakes for providers,
 * sensors, batteries, cloud, vendor detection and the update feed. Each test starts the host in
 * its own temp directory and pumps the Avalonia dispatcher while it polls, because view-model
 * updates are posted to the UI thread. The restart test starts a second host on the same directory
 * to check that fan settings persist. Dispose shuts down whichever host was started last and
 * deletes the directory. The cloud tests use an in-process backend and a delegating handler that
 * can hold or fail chosen requests.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CloudStub;
using MyRGB.App.Services;
using MyRGB.App.ViewModels;
using MyRGB.Cloud;
using MyRGB.Core;
using MyRGB.Core.Sensors;
using MyRGB.Core.Vendors;

namespace MyRGB.Tests;

/// <summary>The window's jobs through MainViewModel over an AppHost, as the app joins them.</summary>
[Collection("Api")]
public class ViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("myrgb-vm-").FullName;
    private AppHost? _host;

    public void Dispose()
    {
        // The host is null when a test never called Start.
        _host?.Shutdown();
        Directory.Delete(_dir, true);
    }

    async Task<MainViewModel> Start(AppHostOptions options)
    {
        // The field is replaced on each Start, so a test that restarts must shut the earlier host
        // down itself.
        _host = new AppHost(options);
        await _host.StartAsync();
        return new MainViewModel(_host);
    }

    /// <summary>
    /// Runs queued UI jobs before every check, polling for up to 5000 ms.
    /// </summary>
    static bool Until(Func<bool> done) => CoreTests.WaitFor(() => { Dispatcher.UIThread.RunJobs(); return done(); }, 5000);

    [AvaloniaFact]
    public async Task A_running_vendor_app_gets_its_verdict_a_Home_alert_and_says_when_it_has_no_uninstaller()
    {
        // Vendor detection reports one installed iCUE program, and it is also listed as running.
        var vm = await Start(AppHostTests.Options(_dir, providers: [new FakeProvider("fake", 0, new FakeDevice("strip", 4))],
            vendors: () => VendorAppCatalog.Detect([new InstalledProgram("Corsair iCUE 5 Software", "Corsair", "5.1", "")], ["iCUE"])));
        Assert.True(Until(() => vm.Vendors.CheckedOnce));
        var card = Assert.Single(vm.Vendors.Apps);
        Assert.Equal((Readiness.Unknown, "Check first"), (card.Readiness, card.VerdictTitle));
        Assert.StartsWith("MyRGB isn't controlling any Corsair devices.", card.Verdict);
        Assert.Equal(1, vm.Vendors.RunningCount);
        Assert.Contains(vm.Alerts, a => a.Text == "Corsair iCUE is running. It can override MyRGB's lighting on its devices.");
        card.UninstallCommand.Execute(null);
        // The fake program was given no uninstall command, so the card reports that instead of
        // starting anything.
        Assert.Equal("Corsair iCUE 5 Software doesn't register an uninstaller. Remove it from Windows Settings › Apps.", card.Status);
    }

    [AvaloniaFact]
    public async Task A_fan_mode_chosen_on_a_row_reaches_the_fan_fixed_then_as_a_curve()
    {
        var fan = new OneFanSource();
        var vm = await Start(AppHostTests.Options(_dir, sensors: () => fan));
        Assert.True(Until(() => vm.Cooling.Fans.Count == 1));
        var row = vm.Cooling.Fans[0];
        // The percentage is set before the mode so that switching to fixed sends 35 rather than an
        // earlier value.
        row.FixedPercent = 35;
        row.Mode = FanRowViewModel.FixedMode;
        Assert.True(Until(() => fan.Percent == 35));
        row.QuickCurveCommand.Execute("full");
        Assert.True(Until(() => fan.Percent == 100));

        // After a restart the row still holds the single full-speed point.
        _host!.Shutdown();
        vm = await Start(AppHostTests.Options(_dir, sensors: () => fan));
        Assert.True(Until(() => vm.Cooling.Fans.Count == 1));
        Assert.Equal([new CurvePoint(25, 100)], vm.Cooling.Fans[0].Points);
    }

    [AvaloniaFact]
    public async Task A_battery_that_never_answered_shows_no_figure()
    {
        var vm = await Start(AppHostTests.Options(_dir, batteries: () => [new CoreTests.FlakyBattery { Fail = true }]));
        Assert.True(Until(() => _host!.Batteries.Readings.Count == 1));
        // Gives any late reading a chance to reach the UI before the list is checked as still
        // empty.
        Thread.Sleep(100);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(vm.OtherBatteries);
    }

    [AvaloniaFact]
    public async Task A_search_changed_while_an_earlier_one_is_slow_keeps_the_latest_results_and_a_share_that_times_out_says_so()
    {
        using var server = new CloudBackendServer(CloudTests.FreePort(), "test-key");
        var config = new CloudConfig(server.Url, "test-key");
        using (var authorCloud = new SupabaseCloud(config, Directory.CreateDirectory(Path.Combine(_dir, "author")).FullName))
        {
            ICloud author = authorCloud;
            await author.SignInAsync("google", CancellationToken.None);
            // The author shares from its own directory, so the shares exist on the server before
            // the app's cloud signs in.
            await author.ShareAsync(CloudTests.Mine("Old Glow"), [], "");
            await author.ShareAsync(CloudTests.Mine("New Glow"), [], "");
        }
        var slow = new TaskCompletionSource();
        var held = false;
        var vm = await Start(AppHostTests.Options(_dir, cloud: () => new SupabaseCloud(config, _dir, new HeldHandler(r =>
            r.RequestUri!.AbsolutePath.EndsWith("/shared_presets") ? Task.FromException(new TaskCanceledException())
            : r.RequestUri.Query.Contains("ilike.*old", StringComparison.OrdinalIgnoreCase) && (held = true) ? slow.Task : null))));

        vm.Community.Search = "old";
        Assert.True(Until(() => held));
        vm.Community.Search = "new";
        Assert.True(Until(() => vm.Community.Items.SingleOrDefault()?.Name == "New Glow"));
        // The old search is released only after the newer results are shown. For one second the
        // stale results must not replace them.
        slow.SetResult();
        Assert.False(CoreTests.WaitFor(() => { Dispatcher.UIThread.RunJobs(); return vm.Community.Items.Any(i => i.Name == "Old Glow"); }, 1000));

        // A share that times out says so instead of throwing.
        await _host!.Cloud.SignInAsync("google", CancellationToken.None);
        // Saving a user preset is what makes ToShare available, and the share command then hits
        // the failing handler.
        _host.Presets.Save(CloudTests.Mine("Mine"));
        Assert.True(Until(() => vm.Community.ToShare is not null));
        await vm.Community.ShareCommand.ExecuteAsync(null);
        Assert.Equal("Couldn't reach the MyRGB service.", vm.Community.ShareStatus);
    }

    [AvaloniaFact]
    public async Task A_Studio_edit_with_a_device_override_saves_as_a_user_preset_and_Revert_plays_it_again()
    {
        var strip = new FakeDevice("strip", 4);
        var other = new FakeDevice("other", 2);
        var vm = await Start(AppHostTests.Options(_dir, providers: [new FakeProvider("fake", 0, strip, other)]));
        var lights = _host!.Lights;

        // On a fresh profile Revert goes back to the default preset.
        vm.EditPreset("arctic-white");
        // Editing a built-in preset switches the active preset to the draft. On a fresh profile
        // Revert goes back to rainbow-wave, not the edited preset.
        Assert.Equal("draft", lights.State.ActivePresetId);
        vm.Studio.RevertCommand.Execute(null);
        Assert.Equal("rainbow-wave", lights.State.ActivePresetId);

        vm.Studio.SelectedTarget = vm.Studio.Targets.Single(t => t.DeviceId == "other");
        vm.Studio.TargetMode = StudioViewModel.OffMode;
        vm.Studio.PresetName = "Desk";
        vm.Studio.SaveCommand.Execute(null);
        var saved = Assert.Single(_host.Presets.UserPresets);
        Assert.Equal(("Desk", "static"), (saved.Name, saved.EffectId));
        Assert.True(Assert.Single(saved.Overrides) is { DeviceId: "other", Off: true });
        Assert.Equal(saved.Id, lights.State.ActivePresetId);
        // The overridden device must be written black while the other follows the static colour.
        Assert.True(CoreTests.WaitFor(() => other.Last is [{ R: 0, G: 0, B: 0 }, ..] && strip.Last?[0] == Rgb.Parse("#DDEEFF")));

        vm.Studio.TargetMode = StudioViewModel.FollowMode;
        // Changing the target mode starts a new draft, and Revert then goes back to the preset
        // just saved.
        Assert.Equal("draft", lights.State.ActivePresetId);
        vm.Studio.RevertCommand.Execute(null);
        Assert.Equal(saved.Id, lights.State.ActivePresetId);
    }

    /// <summary>
    /// Answers every request with reply(). When reply throws, the exception leaves SendAsync
    /// directly.
    /// </summary>
    sealed class Feed(Func<string> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply()) });
    }

    [AvaloniaFact]
    public async Task A_newer_release_shows_the_update_strip_and_an_unreachable_feed_leaves_a_status()
    {
        var reachable = true;
        // Version 99.0.0 is newer than the app's, so the strip must show.
        var release = """{"version":"99.0.0","notes":"notes.html","installer":"MyRGB-setup.exe","sha256":null}""";
        var http = new HttpClient(new Feed(() => reachable ? release : throw new HttpRequestException("Connection refused")));
        var vm = await Start(AppHostTests.Options(_dir, updates: () => new UpdateFeed(new Uri("http://127.0.0.1:9/feed.json"), http)));

        await vm.Update.CheckCommand.ExecuteAsync(null);
        Assert.True(vm.Update.ShowStrip);
        Assert.Equal(new Version(99, 0, 0), vm.Update.Available!.Version);

        reachable = false;
        await vm.Update.CheckCommand.ExecuteAsync(null);
        Assert.False(vm.Update.Busy);
        Assert.Equal("Couldn't check for updates. Check your connection and try again.", vm.Update.Status);
    }
}
