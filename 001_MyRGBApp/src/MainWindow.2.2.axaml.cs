using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using MyRGB.App.Services;
using MyRGB.App.ViewModels;

namespace MyRGB.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        var prefs = App.Services.GetRequiredService<PreferencesStore>();
        ViewLocator.Register<MainViewModel>(new MainWindowView(prefs, App.ModeController, App.UpdateService));
        ViewLocator.Register<ModesViewModel>(new ModesView(prefs));
        ViewLocator.Register<AudioViewModel>(new AudioView(App.AudioService, prefs));
        ViewLocator.Register<SensorsViewModel>(new SensorsView(App.SensorService, prefs));
        ViewLocator.Register<BatteryViewModel>(new BatteryView(App.BatteryService, prefs));
        // A null App.ApiClient throws here and stops the window from being constructed.
        ViewLocator.Register<RemoteViewModel>(new RemoteView(App.ApiClient ?? throw new System.InvalidOperationException("Remote API client not initialised."), App.ApiLogBuffer, prefs, App.Services.GetRequiredService<MyRGB.App.Services.IAppLicenseService>()));
        // Settings gets its own UpdateService with useChannel false rather than the shared
        // App.UpdateService.
        ViewLocator.Register<SettingsViewModel>(new SettingsView(prefs, App.StartupService, App.AutostartService, new UpdateService(useChannel: false), App.Bridge, App.PluginLoader, App.Services.GetRequiredService<MyRGB.App.Services.ICloudAccountService>()));
        ViewLocator.Register<RealtimeViewModel>(new RealtimeView(App.Services.GetRequiredService<MyRGB.App.Interop.IColorSessionClient>(), prefs));
        ViewLocator.Register<GlassesViewModel>(new GlassesView(App.GlassesService, App.GlassesClock, prefs));

        // The lambda reads App.PluginLoader on every call, so a loader set after this constructor
        // is still seen; a null loader or status gives a null path.
        MyRGB.App.Pages.PluginsPage.StatusFileProvider = () =>
            App.PluginLoader?.CurrentStatus?.FilePath;
    }
}
