// Stand-in for an OpenRGB SDK server: the protocol side. Answers protocol version (40), controller
// count (0) and controller data (1); records client name (50), custom mode (1100), update-LEDs (1050)
// and resize-zone (1000), and after a resize pushes device-list-updated (100) to every client.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OpenRgbStub;

public sealed class StubZone(string name, int type, uint min, uint max, uint count, uint height = 0, uint width = 0)
{
    public string Name = name;
    public int Type = type;
    public uint Min = min, Max = max, Count = count, Height = height, Width = width;
}

public sealed class StubController(string name, int type, string location, params StubZone[] zones)
{
    public string Name = name;
    public int Type = type;
    public string Location = location;
    public StubZone[] Zones = zones;
    public int LedCount => Zones.Sum(z => (int)z.Count);
}

public sealed class StubServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly uint _version;
    private readonly bool _answerVersion;
    private readonly Action<string> _print;
    private readonly ConcurrentDictionary<TcpClient, SemaphoreSlim> _clients = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Dictionary<uint, DateTime> _printedFrame = new();

    public List<StubController> Controllers { get; } =
    [
        new("Stub LED Strip", 4, "HID: vid_1234&pid_5678", new StubZone("Strip", 1, 1, 60, 8)),
        new("Stub Keyboard", 5, "HID: vid_1234&pid_5679", new StubZone("Keys", 2, 8, 8, 8, 2, 4)),
    ];

    /// <summary>The last colours each controller was sent, by controller index.</summary>
    public ConcurrentDictionary<uint, byte[][]> Frames { get; } = new();
    public ConcurrentBag<uint> CustomMode { get; } = [];
    public ConcurrentQueue<string> Received { get; } = new();
    public int Port { get; }

    public StubServer(int port, uint version = 4, bool answerVersion = true, Action<string>? print = null)
    {
        _version = version;
        _answerVersion = answerVersion;
        _print = print ?? (_ => { });
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _clients[client] = new SemaphoreSlim(1, 1);
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header, _cts.Token);
                if (Encoding.ASCII.GetString(header, 0, 4) != "ORGB") throw new InvalidDataException("bad magic");
                var dev = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                var id = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
                var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
                await stream.ReadExactlyAsync(payload, _cts.Token);
                await HandleAsync(client, dev, id, payload);
            }
        }
        catch { }
        finally
        {
            _clients.TryRemove(client, out _);
            client.Dispose();
        }
    }

    private async Task HandleAsync(TcpClient client, uint dev, uint id, byte[] p)
    {
        switch (id)
        {
            case 50:
                Log($"client name: {Encoding.ASCII.GetString(p).TrimEnd('\0')}");
                break;
            case 40:
                var asked = p.Length >= 4 ? BinaryPrimitives.ReadUInt32LittleEndian(p) : 0;
                Log($"protocol version asked: {asked}");
                // With answerVersion off no reply is sent, as from an OpenRGB server that predates
                // protocol versioning; current OpenRGB servers always answer.
                if (_answerVersion) await SendAsync(client, 0, 40, U32(Math.Min(asked, _version)));
                break;
            case 0:
                await SendAsync(client, 0, 0, U32((uint)Controllers.Count));
                break;
            case 1:
                var version = p.Length >= 4 ? BinaryPrimitives.ReadUInt32LittleEndian(p) : 0;
                if (dev < Controllers.Count) await SendAsync(client, dev, 1, Serialize(Controllers[(int)dev], version));
                break;
            case 1100:
                // Custom mode is only recorded here, whereas OpenRGB switches the controller to
                // its direct mode.
                CustomMode.Add(dev);
                Log($"custom mode: controller {dev}");
                break;
            case 1050:
                var n = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(4));
                var colors = Enumerable.Range(0, n).Select(i => p.AsSpan(6 + 4 * i, 3).ToArray()).ToArray();
                Frames[dev] = colors;
                lock (_printedFrame)
                {
                    // One line a second per controller keeps a running log readable.
                    if (_printedFrame.GetValueOrDefault(dev) > DateTime.UtcNow.AddSeconds(-1)) break;
                    _printedFrame[dev] = DateTime.UtcNow;
                }
                _print($"update-leds: controller {dev}, {n} LEDs: {string.Join(" ", colors.Take(8).Select(c => $"#{c[0]:X2}{c[1]:X2}{c[2]:X2}"))}");
                break;
            case 1000:
                var zone = BinaryPrimitives.ReadInt32LittleEndian(p);
                var size = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(4));
                Log($"resize-zone: controller {dev}, zone {zone}, {size} LEDs");
                if (dev < Controllers.Count && zone >= 0 && zone < Controllers[(int)dev].Zones.Length
                    && Controllers[(int)dev].Zones[zone] is { } z && size >= z.Min && size <= z.Max && z.Min != z.Max)
                {
                    z.Count = (uint)size;
                    foreach (var other in _clients.Keys) await SendAsync(other, 0, 100, []);
                }
                break;
            default:
                // Other requests that OpenRGB acts on, such as mode updates, single-zone or
                // single-LED updates and profile commands, are only logged here.
                Log($"packet {id} for controller {dev} ignored");
                break;
        }
    }

    private void Log(string line)
    {
        Received.Enqueue(line);
        _print(line);
    }

    private async Task SendAsync(TcpClient client, uint dev, uint id, byte[] payload)
    {
        if (!_clients.TryGetValue(client, out var gate)) return;
        var packet = new byte[16 + payload.Length];
        "ORGB"u8.CopyTo(packet);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), dev);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), id);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)payload.Length);
        payload.CopyTo(packet, 16);
        await gate.WaitAsync();
        try { await client.GetStream().WriteAsync(packet); }
        catch { }
        finally { gate.Release(); }
    }

    /// <summary>A controller in the SDK's controller-data layout for the given protocol version.</summary>
    public static byte[] Serialize(StubController c, uint version)
    {
        var w = new BinaryWriter(new MemoryStream());
        void Str(string s) { var b = Encoding.ASCII.GetBytes(s); w.Write((ushort)(b.Length + 1)); w.Write(b); w.Write((byte)0); }
        w.Write(0u); // size, filled in below
        w.Write(c.Type);
        Str(c.Name);
        if (version >= 1) Str("MyRGB");
        Str("Stand-in controller");
        Str("1.0");
        Str(c.Name.Replace(' ', '-') + "-0001");
        Str(c.Location);
        // Every controller offers the same two modes, Direct and Static, with Direct active,
        // whatever the device type.
        string[] modes = ["Direct", "Static"];
        w.Write((ushort)modes.Length);
        w.Write(0); // active mode
        foreach (var mode in modes)
        {
            Str(mode);
            w.Write(mode == "Direct" ? 0 : 1);
            w.Write(0x20u); // flags
            w.Write(0u); w.Write(0u); // speed min, max
            if (version >= 3) { w.Write(0u); w.Write(100u); } // brightness min, max
            w.Write(0u); w.Write(0u); // colours min, max
            w.Write(0u); // speed
            if (version >= 3) w.Write(100u); // brightness
            w.Write(0u); w.Write(1u); // direction, colour mode
            w.Write((ushort)0); // colours
        }
        w.Write((ushort)c.Zones.Length);
        foreach (var z in c.Zones)
        {
            Str(z.Name);
            w.Write(z.Type);
            w.Write(z.Min); w.Write(z.Max); w.Write(z.Count);
            if (z.Height > 0)
            {
                w.Write((ushort)(8 + 4 * z.Height * z.Width));
                w.Write(z.Height); w.Write(z.Width);
                for (var cell = 0u; cell < z.Height * z.Width; cell++) w.Write(cell);
            }
            else w.Write((ushort)0);
            if (version >= 4) w.Write((ushort)0); // segments
        }
        w.Write((ushort)c.LedCount);
        for (var i = 0; i < c.LedCount; i++) { Str($"LED {i + 1}"); w.Write((uint)i); }
        w.Write((ushort)c.LedCount);
        // Colours are always sent as zero, even after an update-leds packet has been recorded in
        // Frames, whereas OpenRGB reports each LED's current colour.
        for (var i = 0; i < c.LedCount; i++) w.Write(0u);
        var bytes = ((MemoryStream)w.BaseStream).ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)bytes.Length);
        return bytes;
    }

    private static byte[] U32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); return b; }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        foreach (var c in _clients.Keys) c.Dispose();
    }
}
