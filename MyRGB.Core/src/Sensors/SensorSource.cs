namespace MyRGB.Core.Sensors;

/// <summary>Keys of the well-known sensors. A source may expose more.</summary>
public static class SensorKeys
{
    /// <summary>
    /// Keys are matched by exact string, so changing one breaks every setting or feed that stores
    /// the old text.
    /// </summary>
    public const string CpuLoad = "cpu.load";
    public const string CpuTemp = "cpu.temp";
    public const string CpuClock = "cpu.clock";
    public const string CpuPower = "cpu.power";
    /// <summary>
    /// A key with no single hardware sensor behind it; whatever feeds readings has to compute it
    /// and publish it under this key.
    /// </summary>
    public const string AvgTemp = "avg.temp";
    public const string GpuTemp = "gpu.temp";
    public const string GpuHotspot = "gpu.hotspot";
    public const string GpuMemoryTemp = "gpu.memtemp";
    public const string GpuLoad = "gpu.load";
    public const string GpuPower = "gpu.power";
    public const string GpuClock = "gpu.clock";
    public const string GpuMemoryUsed = "gpu.vram.used";
    public const string GpuMemoryTotal = "gpu.vram.total";
    public const string MemoryLoad = "mem.load";
    public const string MemoryUsed = "mem.used";
    public const string MemoryTotal = "mem.total";
    public const string NetDown = "net.down";
    public const string NetUp = "net.up";

    /// <summary>The sensors that can drive a gauge or meter directly.</summary>
    public static IReadOnlyList<(string Key, string Label)> Followable { get; } =
    [
        (AvgTemp, "Average of all temperatures"),
        (CpuTemp, "CPU temperature"),
        (GpuTemp, "GPU temperature"),
        (GpuHotspot, "GPU hot spot"),
        (CpuLoad, "CPU load"),
        (GpuLoad, "GPU load"),
        (MemoryLoad, "Memory use"),
    ];
}

/// <summary>
/// Reports live sensor readings and the fans that can be driven.
/// </summary>
public interface ISensorSource : IDisposable
{
    /// <summary>The latest reading of everything this source knows how to report. Keys are
    /// <see cref="SensorKeys">well-known</see> where one fits.</summary>
    IReadOnlyList<SensorReading> Read();

    /// <summary>The fans that can be driven.</summary>
    IReadOnlyList<IFanChannel> Fans => Array.Empty<IFanChannel>();
}

/// <summary>A source that reads nothing, for a machine with no sensor readers.</summary>
public sealed class NoSensors : ISensorSource
{
    /// <summary>
    /// An empty list rather than null, so callers can enumerate the result without checking.
    /// </summary>
    public IReadOnlyList<SensorReading> Read() => Array.Empty<SensorReading>();
    /// <summary>
    /// Restated even though the interface has the same default, so the fan list is reachable
    /// through the class as well as the interface.
    /// </summary>
    public IReadOnlyList<IFanChannel> Fans => Array.Empty<IFanChannel>();
    public void Dispose() { }
}

/// <summary>The shared sensor feed.</summary>
public static class SensorFeed
{
    // Volatile: the render thread polls this every frame while Use() can be called from any thread.
    private static volatile Func<string, double?> _get = _ => null;

    /// <summary>
    /// Points the feed at a function that returns the latest reading of a sensor by key.
    /// </summary>
    public static void Use(Func<string, double?> get) => _get = get;

    /// <summary>The latest reading of a sensor, or null when it has not been taken.</summary>
    public static double? Get(string key) => _get(key);
}
