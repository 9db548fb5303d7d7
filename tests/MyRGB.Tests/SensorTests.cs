/*
 * Covers the hardware sensor source on the machine it runs on and the named-pipe sensor protocol.
 * The hardware test reads well-known keys and sets a fan's duty, which shows up in the next Read.
 * The pipe test runs a server over OneFanSource. The typed client must return the reading and the
 * fan, and its fan calls must land on the source. A raw client then sends malformed frames, and
 * each must get an error response instead of breaking the pipe. Afterwards a fresh client can
 * still connect and read.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using MyRGB.Core.Sensors;
using MyRGB.Sensors;

namespace MyRGB.Tests;

public class SensorTests
{
    [Fact]
    public void HardwareSensors_reads_well_known_keys_and_drives_the_fan()
    {
        using var sensors = new HardwareSensors();
        // The source is read once, then again 200 ms later, and the assertions use only the second
        // reading.
        sensors.Read();
        Thread.Sleep(200);
        var readings = sensors.Read();
        // ToDictionary throws on a repeated key, so this also requires every key to be unique.
        var byKey = readings.Where(r => r.Key is not null).ToDictionary(r => r.Key!);
        Assert.Equal(SensorKind.Load, byKey["cpu.load"].Kind);
        Assert.InRange(byKey["cpu.load"].Value!.Value, 0, 100);
        Assert.Equal(SensorKind.Temperature, byKey["gpu.temp"].Kind);
        Assert.Equal(SensorKind.Data, byKey["mem.used"].Kind);
        Assert.True(byKey["mem.total"].Value > byKey["mem.used"].Value);
        Assert.Contains("net.down", byKey.Keys);
        Assert.Contains(readings, r => r.Category == SensorCategory.Storage && r.Name == "Used");

        var fan = Assert.Single(sensors.Fans);
        fan.Set(80);
        // A new fan duty is checked only after a later Read, so the test reads before asserting
        // it.
        sensors.Read();
        Assert.Equal(80, fan.Percent);
        Assert.NotNull(fan.Rpm);
        fan.Reset();
        sensors.Read();
        Assert.NotEqual(80, fan.Percent);
    }

    /// <summary>
    /// The framing is a 4-byte little-endian length followed by that many bytes of UTF-8 JSON, the
    /// same in both directions.
    /// </summary>
    static SensorPipe.Response? Raw(NamedPipeClientStream pipe, byte[] frame)
    {
        pipe.Write(frame);
        var header = new byte[4];
        pipe.ReadExactly(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        pipe.ReadExactly(body);
        return JsonSerializer.Deserialize<SensorPipe.Response>(body);
    }

    [Fact]
    public void Pipe_server_and_client_round_trip_and_a_bad_frame_is_refused()
    {
        var name = "MyRGB.Sensors.Test." + Guid.NewGuid().ToString("N");
        var source = new OneFanSource();
        using var server = new SensorPipeServer(source, name, []);
        server.Start();

        using (var client = SensorPipeClient.TryConnect(name, 3000))
        {
            Assert.NotNull(client);
            Assert.Equal(SensorPipeServer.Version, client.Version);
            var reading = Assert.Single(client.Read());
            Assert.Equal((SensorKind.Temperature, 51.5, SensorKeys.CpuTemp), (reading.Kind, reading.Value, reading.Key));
            var fan = Assert.Single(client.Fans);
            Assert.Equal(("Fan #1", 900.0), (fan.Name, fan.Rpm));
            fan.Set(65);
            Assert.Equal(65, source.Percent);
            fan.Reset();
            Assert.Null(source.Percent);
        }

        using (var raw = new NamedPipeClientStream(".", name, PipeDirection.InOut))
        {
            raw.Connect(3000);
            // The length is right, but the 4-byte body "nope" is not JSON.
            var bad = new byte[] { 4, 0, 0, 0, (byte)'n', (byte)'o', (byte)'p', (byte)'e' };
            Assert.False(Raw(raw, bad)!.Ok);
            var unknown = Encoding.UTF8.GetBytes("{\"op\":\"dance\"}");
            Assert.Contains("Unknown op", Raw(raw, [.. BitConverter.GetBytes(unknown.Length), .. unknown])!.Error);
            // The header claims int.MaxValue bytes and no body follows. The server must still
            // answer with a refusal instead of waiting for the body.
            Assert.False(Raw(raw, [0xFF, 0xFF, 0xFF, 0x7F])!.Ok);
        }

        // The raw client has closed by now, so a new connection shows the server is still
        // accepting after bad frames.
        using var again = SensorPipeClient.TryConnect(name, 3000);
        Assert.NotNull(again);
        Assert.Single(again.Read());
    }
}
