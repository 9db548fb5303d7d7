using Microsoft.Extensions.Logging;
using MyRGB.Cloud;
using MyRGB.Core;
using MyRGB.Core.Devices;
using MyRGB.Core.Sensors;
using MyRGB.Core.Vendors;

namespace MyRGB.App.Services;

/// <summary>
/// What a host is built from: optional factories that replace the default providers and services,
/// the data directory, and whether audio and the API start.
/// </summary>
public sealed class AppHostOptions
{
    /// <summary>
    /// Each factory left null keeps the host's default for that part; setting one replaces the
    /// default entirely.
    /// </summary>
    public Func<AppSettings, ILoggerFactory, IEnumerable<IDeviceProvider>>? Providers { get; init; }

    public Func<IEnumerable<IBatteryProvider>>? BatteryProviders { get; init; }

    public Func<IReadOnlyList<DetectedVendorApp>>? DetectVendorApps { get; init; }

    public Func<ISensorSource>? Sensors { get; init; }

    /// <summary>
    /// A null result from the function is distinct from false, so the answer is three-valued.
    /// </summary>
    public Func<bool?>? DynamicLightingOn { get; init; }

    public Func<ICloud>? Cloud { get; init; }

    public Func<UpdateFeed>? Updates { get; init; }

    public string DataDirectory { get; init; } = SettingsStore.DefaultDataDirectory;

    /// <summary>
    /// Audio and the API both start unless turned off here.
    /// </summary>
    public bool ListenToAudio { get; init; } = true;

    public bool EnableApi { get; init; } = true;
}
