using System.IO.Pipes;
using System.Text.Json;
using MyRGB.Core.Sensors;

namespace MyRGB.Sensors;

/// <summary>
/// The app's side of the sensor helper's pipe: a sensor source whose readings and fans come from
/// the helper. <see cref="Connected"/> turns false when the helper goes away.
/// </summary>
public sealed class SensorPipeClient : ISensorSource
{
    private readonly NamedPipeClientStream _pipe;
    private readonly object _gate = new();
    private List<PipeFan> _fans = [];

    private SensorPipeClient(NamedPipeClientStream pipe) => _pipe = pipe;

    public bool Connected { get; private set; } = true;
    /// <summary>The helper's version, from its answer to "hello".</summary>
    public string? Version { get; private set; }
    public IReadOnlyList<IFanChannel> Fans => _fans;

    /// <summary>Null when no helper answers within the timeout.</summary>
    public static SensorPipeClient? TryConnect(string pipeName = SensorPipe.PipeName, int timeoutMs = 500)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        try
        {
            pipe.Connect(timeoutMs);
            var client = new SensorPipeClient(pipe);
            client.Version = client.Call(new SensorPipe.Request("hello"))?.Version;
            if (client.Connected) return client;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException) { }
        pipe.Dispose();
        return null;
    }

    public IReadOnlyList<SensorReading> Read()
    {
        var response = Call(new SensorPipe.Request("read"));
        if (response is null) return [];
        var fans = response.Fans ?? [];
        // Same ids keep the same instances, as the in-process source does.
        if (fans.Select(f => f.Id).SequenceEqual(_fans.Select(f => f.Id)))
            for (var i = 0; i < fans.Count; i++) _fans[i].Dto = fans[i];
        else _fans = fans.Select(f => new PipeFan(this, f)).ToList();
        return (response.Readings ?? []).Select(r => new SensorReading(r.Id, r.Category, r.Hardware, r.Name, r.Kind, r.Value, r.Key)).ToList();
    }

    private SensorPipe.Response? Call(SensorPipe.Request request)
    {
        lock (_gate)
        {
            if (!Connected) return null;
            try
            {
                SensorPipe.WriteFrame(_pipe, request);
                // Null: the helper closed the pipe.
                var response = SensorPipe.ReadFrame<SensorPipe.Response>(_pipe, default);
                if (response is null) Connected = false;
                return response is { Ok: true } ? response : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException or ObjectDisposedException)
            {
                Connected = false;
                return null;
            }
        }
    }

    private sealed class PipeFan(SensorPipeClient client, SensorPipe.FanDto dto) : IFanChannel
    {
        public SensorPipe.FanDto Dto { get; set; } = dto;
        public string Id => Dto.Id;
        public string Name => Dto.Name;
        public string GuardKey => Dto.GuardKey ?? SensorKeys.CpuTemp;
        public double? Rpm => Dto.Rpm;
        public double? Percent => Dto.Percent;
        public void Set(double percent) => client.Call(new SensorPipe.Request("set", Id, percent));
        public void Reset() => client.Call(new SensorPipe.Request("reset", Id));
    }

    public void Dispose()
    {
        Connected = false;
        _pipe.Dispose();
    }
}
