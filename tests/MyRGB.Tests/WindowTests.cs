/*
 * Renders the real MainWindow headlessly over an AppHost connected to the OpenRGB stub server.
 * Warnings from bindings and properties are collected through a custom log sink. One test walks
 * every tab and the welcome tour. It applies and edits a preset, drags a Layout tile, and saves
 * and removes a fan curve. The results are checked on the stub's LED frames, the host's stored
 * state and the visual tree. It fails if any warning was logged or the host log mentions a failed
 * listener.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Logging;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MyRGB.App;
using MyRGB.App.Services;
using MyRGB.App.ViewModels;
using OpenRgbStub;
using MyRGB.Core.Presets;
using MyRGB.Providers.OpenRgb;

[assembly: AvaloniaTestApplication(typeof(MyRGB.Tests.TestAppBuilder))]

namespace MyRGB.Tests;

public class TestAppBuilder
{
    /// <summary>
    /// Headless drawing is off and Skia renders, so CaptureRenderedFrame returns real images.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<MyRGB.App.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Keeps every binding and property warning the window raises.</summary>
sealed class BindingErrors : ILogSink
{
    public readonly List<string> Seen = [];
    /// <summary>
    /// Only warnings and above are kept.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Add(area, messageTemplate, []);
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] values) => Add(area, messageTemplate, values);
    private void Add(string area, string template, object?[] values)
    {
        // Logging may come from other threads, so adding to the list is locked.
        lock (Seen) Seen.Add($"{area}: {template} {string.Join(", ", values)}");
    }
}

[Collection("Api")]
public class WindowTests
{
    [AvaloniaFact]
    public async Task Main_window_shows_every_tab_and_the_tour_without_binding_errors()
    {
        var dir = Directory.CreateTempSubdirectory("myrgb-window-").FullName;
        using var server = new StubServer(0);
        var host = new AppHost(AppHostTests.Options(dir, providers: [new OpenRgbProvider(new OpenRgbOptions { Port = server.Port })]));
        await host.StartAsync();
        var errors = new BindingErrors();
        // The sink is set before the view model and window are built, so their binding warnings
        // are caught. It is cleared in finally.
        Logger.Sink = errors;
        var vm = new MainViewModel(host);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        try
        {
            // Every tab index from 0 to SettingsTab is selected, rendered and saved as a PNG in
            // the temp directory.
            for (var tab = 0; tab <= MainViewModel.SettingsTab; tab++)
            {
                vm.SelectedTab = tab;
                Dispatcher.UIThread.RunJobs();
                window.CaptureRenderedFrame()?.Save(Path.Combine(dir, $"tab{tab}.png"));
            }
            // The stub serves two controllers, and each becomes a device and a dock tile.
            Assert.Equal(2, vm.Devices.Count);
            Assert.Equal(2, vm.DockItems.Count);

            // A preset card plays its preset; a Studio edit reaches the OpenRGB server.
            vm.Presets.Single(p => p.Id == "arctic-white").ApplyCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Arctic White", vm.ActivePresetName);
            vm.EditPreset("arctic-white");
            vm.Studio.Parameters.OfType<ColorParameterViewModel>().Single().Value = "#FF0000";
            // Controller 1 is the stub keyboard, and its first LED must turn pure red.
            Assert.True(CoreTests.WaitFor(() => { Dispatcher.UIThread.RunJobs(); return server.Frames.TryGetValue(1, out var f) && f[0].SequenceEqual(new byte[] { 255, 0, 0 }); }));

            // The tour opens on first start and runs to its end.
            Assert.True(vm.ShowWelcome);
            // Each Next advances the tour until Welcome becomes null, which marks the welcome as
            // seen.
            while (vm.Welcome is { } tour)
            {
                tour.NextCommand.Execute(null);
                Dispatcher.UIThread.RunJobs();
                window.CaptureRenderedFrame();
            }
            Assert.True(host.Settings.HasSeenWelcome);

            // A dock tile dragged on the Layout tab moves its device, and a still gradient then
            // paints it otherwise.
            host.Lights.Preview(new Preset { Id = "g", Name = "G", EffectId = "gradient", Settings = new() { ["speed"] = "0" } });
            vm.SelectedTab = MainViewModel.LayoutTab;
            Dispatcher.UIThread.RunJobs();
            byte[][]? Strip() => server.Frames.TryGetValue(0, out var f) ? f : null;
            // Waits until the strip's first LED has a third byte above 100 before taking the
            // reference frame.
            Assert.True(CoreTests.WaitFor(() => { Dispatcher.UIThread.RunJobs(); return Strip()?[0][2] > 100; }));
            var before = Strip()![0];
            var tile = window.GetVisualDescendants().OfType<ContentPresenter>()
                .Single(c => c.DataContext is DockTileViewModel { Name: "Stub LED Strip" } && c.GetVisualParent() is Canvas);
            // A point 10 px inside the tile is turned into window coordinates, then dragged 200 px
            // right and 150 px down.
            var from = tile.TranslatePoint(new Point(10, 10), window)!.Value;
            window.MouseDown(from, MouseButton.Left);
            window.MouseMove(from + new Point(200, 150));
            window.MouseUp(from + new Point(200, 150), MouseButton.Left);
            var strip = host.Devices.Devices.Single(d => d.Name == "Stub LED Strip").Id;
            // After the drag, the strip's stored X must be above 0.3.
            Assert.True(host.Layout.Placements.Single(p => p.DeviceId == strip).X > 0.3);
            Assert.True(CoreTests.WaitFor(() => { Dispatcher.UIThread.RunJobs(); return !Strip()![0].SequenceEqual(before); }));

            // A curve saved in the builder is listed and its Remove button deletes it.
            vm.SelectedTab = MainViewModel.CoolingTab;
            vm.Cooling.Builder.Open();
            vm.Cooling.Builder.ShapeName = "Desk";
            vm.Cooling.Builder.SaveShapeCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            // Exactly one Remove button exists after the single save, and running its command with
            // its parameter deletes that curve.
            var remove = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Remove");
            remove.Command!.Execute(remove.CommandParameter);
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(host.Settings.SavedCurves);
            Assert.DoesNotContain(window.GetVisualDescendants().OfType<Button>(), b => b.Content as string == "Remove");

            // On failure the message lists each distinct warning once.
            Assert.True(errors.Seen.Count == 0, string.Join("\n", errors.Seen.Distinct()));
            // The live colour bars read the engine's frames on its own thread without failing.
            Assert.DoesNotContain("listener failed", File.ReadAllText(host.LogFile.FilePath));
        }
        finally
        {
            Logger.Sink = null;
            window.AllowClose = true;
            window.Close();
            host.Shutdown();
        }
    }
}
