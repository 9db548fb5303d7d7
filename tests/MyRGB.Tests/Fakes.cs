using MyRGB.Core;
using MyRGB.Core.Devices;
using MyRGB.Core.Sensors;

namespace MyRGB.Tests;

/// <summary>A device that keeps what it was last sent.</summary>
sealed class FakeDevice(string id, int leds, string? hardwareKey = null, DeviceType type = DeviceType.LedStrip) : IRgbDevice
{
    public string Id => id;
    public string Name => id;
    public string Vendor => "Test";
    public DeviceType Type => type;
    public string ProviderId => "fake";
    public string HardwareKey => hardwareKey ?? id;
    public IReadOnlyList<LedInfo> Leds { get; } = Enumerable.Range(0, leds).Select(i => new LedInfo($"L{i}", leds == 1 ? 0 : i / (float)(leds - 1), 0)).ToList();
    public IReadOnlyList<ZoneInfo> Zones => [new ZoneInfo("All", 0, leds)];
    public Rgb[]? Last;
    public int Writes;
    /// <summary>While set, a write stays out until the test completes it.</summary>
    public TaskCompletionSource? Pending;

    public ValueTask ApplyAsync(ReadOnlyMemory<Rgb> colors, CancellationToken ct = default)
    {
        Last = colors.ToArray();
        Writes++;
        return Pending is { } pending ? new ValueTask(pending.Task) : ValueTask.CompletedTask;
    }
}

sealed class FakeProvider(string id, int priority, params IRgbDevice[] devices) : IDeviceProvider
{
    public string Id => id;
    public string DisplayName => id;
    public int Priority => priority;
    public ProviderStatus Status => ProviderStatus.Connected;
    public string StatusMessage => "";
    public event EventHandler? DevicesChanged;
    public Task<IReadOnlyList<IRgbDevice>> DiscoverAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<IRgbDevice>>(devices);
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    public void Changed() => DevicesChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A sensor source with one CPU temperature and one fan that keeps the duty it was set to.</summary>
sealed class OneFanSource : ISensorSource, IFanChannel
{
    public IReadOnlyList<IFanChannel> Fans => [this];
    public IReadOnlyList<SensorReading> Read() => [new("t", SensorCategory.Cpu, "CPU", "Package", SensorKind.Temperature, 51.5, SensorKeys.CpuTemp)];
    public string Id => "fan/0";
    public string Name => "Fan #1";
    public string GuardKey => SensorKeys.CpuTemp;
    public double? Rpm => 900;
    public double? Percent { get; set; }
    public void Set(double percent) => Percent = percent;
    public void Reset() => Percent = null;
    public void Dispose() { }
}

/// <summary>Sends requests on to the server, first awaiting the task <c>hold</c> gives for a request (a held or failed reply).</summary>
sealed class HeldHandler(Func<HttpRequestMessage, Task?> hold) : DelegatingHandler(new HttpClientHandler())
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (hold(request) is { } wait) await wait;
        return await base.SendAsync(request, ct);
    }
}

/// <summary>The audio and sensor feeds are process-wide, so the tests that read them run alone.</summary>
[CollectionDefinition("Audio feed", DisableParallelization = true)]
public sealed class AudioFeedCollection;
