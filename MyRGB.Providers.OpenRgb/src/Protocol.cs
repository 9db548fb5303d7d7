using System.Buffers.Binary;
using System.Text;
using MyRGB.Core;

namespace MyRGB.Providers.OpenRgb;

/// <summary>OpenRGB's downstream (SDK) server protocol — packet ids and the controller-data layout.</summary>
internal enum PacketId : uint
{
    RequestControllerCount = 0,
    RequestControllerData = 1,
    RequestProtocolVersion = 40,
    SetClientName = 50,
    DeviceListUpdated = 100,
    ResizeZone = 1000,
    UpdateLeds = 1050,
    SetCustomMode = 1100,
}

/// <summary>
/// The protocol's wire encoding: a 16-byte packet header followed by a payload, where controller data is the
/// server's own length-prefixed strings and zone position matrices. Versions are explicit so older and newer
/// servers are both read exactly; fields this app doesn't use are skipped, not parsed.
/// </summary>
internal static class Protocol
{
    /// <summary>The packet header: "ORGB", the target device, the packet id, and the payload size.</summary>
    public const int HeaderSize = 16;

    /// <summary>The protocol version this client speaks.</summary>
    public const uint ClientVersion = 4;

    private static ReadOnlySpan<byte> Magic => "ORGB"u8;

    public static byte[] Packet(uint deviceIndex, PacketId id, ReadOnlySpan<byte> payload)
    {
        var packet = new byte[HeaderSize + payload.Length];
        // The header size field counts only the payload, not the 16 header bytes.
        WriteHeader(packet, deviceIndex, id, (uint)payload.Length);
        payload.CopyTo(packet.AsSpan(HeaderSize));
        return packet;
    }

    public static void WriteHeader(Span<byte> dest, uint deviceIndex, PacketId id, uint payloadSize)
    {
        Magic.CopyTo(dest);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[4..], deviceIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[8..], (uint)id);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[12..], payloadSize);
    }

    public static (uint DeviceIndex, PacketId Id, uint PayloadSize) ReadHeader(ReadOnlySpan<byte> header)
    {
        // The span must hold at least the full header. A shorter one throws from the slice or read
        // before any field is returned.
        if (!header[..4].SequenceEqual(Magic))
        {
            throw new InvalidDataException("Bad OpenRGB packet magic.");
        }

        return (
            BinaryPrimitives.ReadUInt32LittleEndian(header[4..]),
            (PacketId)BinaryPrimitives.ReadUInt32LittleEndian(header[8..]),
            BinaryPrimitives.ReadUInt32LittleEndian(header[12..]));
    }

    public static byte[] UInt32(uint value)
    {
        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        return bytes;
    }

    /// <summary>An ASCII protocol string followed by a trailing zero.</summary>
    public static byte[] NullTerminated(string s)
    {
        // Encoding.ASCII replaces characters outside ASCII with '?', so the terminator stays the
        // only zero byte unless s itself contains '\0'.
        var a = Encoding.ASCII.GetBytes(s);
        var buf = new byte[1 + a.Length];
        a.CopyTo(buf, 0);
        buf[a.Length] = 0;
        return buf;
    }

    public static byte[] ResizeZone(uint deviceIndex, int zone, int newSize)
    {
        // Packet copies the payload into a new array, so the stack buffer does not outlive this
        // call.
        Span<byte> payload = stackalloc byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(payload, zone);
        BinaryPrimitives.WriteInt32LittleEndian(payload[4..], newSize);
        return Packet(deviceIndex, PacketId.ResizeZone, payload);
    }

    /// <summary>Total size of an UPDATELEDS packet: the header, a data size, an LED count, and one colour per LED.</summary>
    public static int UpdateLedsSize(int ledCount) => HeaderSize + 4 + 2 + (4 * ledCount);

    /// <summary>Writes an UPDATELEDS packet of <see cref="UpdateLedsSize"/> bytes: R, G, B and a zero pad per LED.</summary>
    public static void WriteUpdateLeds(Span<byte> dest, uint deviceIndex, ReadOnlySpan<Rgb> colors)
    {
        var dataSize = (uint)(4 + 2 + 4 * colors.Length);
        WriteHeader(dest, deviceIndex, PacketId.UpdateLeds, dataSize);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[HeaderSize..], dataSize);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[(HeaderSize + 4)..], (ushort)colors.Length);
        var at = HeaderSize + 6;
        foreach (var c in colors)
        {
            dest[at++] = c.R;
            dest[at++] = c.G;
            dest[at++] = c.B;
            dest[at++] = 0;
        }
    }

    public static ControllerData ParseController(ReadOnlySpan<byte> data, uint version)
    {
        var reader = new Reader(data);
        // The closing check compares Position against this value, so the size counts from the
        // start of data and includes these 4 bytes.
        var size = reader.U32();
        var type = reader.I32();
        var name = reader.Str();
        // Servers before v1 send no vendor, so it is reported as an empty string.
        var vendor = version >= 1 ? reader.Str() : "";
        var description = reader.Str();
        var ctlVersion = reader.Str();
        var serial = reader.Str();
        var location = reader.Str();

        var modeCount = reader.U16();
        var activeMode = reader.I32();
        var modes = new List<ModeData>(modeCount);
        for (var index = 0; index < modeCount; index++)
        {
            var modeName = reader.Str();
            var value = reader.I32();
            var flags = reader.U32();
            // The skipped widths depend on the version. From v3 on, each mode carries an extra 8
            // and 4 bytes, and a wrong width shifts every later field.
            reader.Skip(8);
            if (version >= 3)
            {
                reader.Skip(8);
            }

            reader.Skip(8);
            reader.Skip(4);
            if (version >= 3)
            {
                reader.Skip(4);
            }

            reader.Skip(8);
            // A u16 count followed by 4 bytes per entry. A count of zero skips nothing.
            reader.Skip(reader.U16() * 4);
            modes.Add(new ModeData(modeName, value, flags));
        }

        var zoneCount = reader.U16();
        var zones = new List<ZoneData>(zoneCount);
        for (var index = 0; index < zoneCount; index++)
        {
            var zoneName = reader.Str();
            var zoneType = reader.I32();
            var min = reader.U32();
            var max = reader.U32();
            var count = reader.U32();
            var matrix = reader.U16();
            uint height = 0, width = 0;
            uint[]? grid = null;
            if (matrix > 0)
            {
                height = reader.U32();
                width = reader.U32();
                // Multiply in ulong so a hostile height and width cannot wrap around. Each cell is
                // 4 bytes, so a 1000x1000 matrix needs 4,000,000 bytes left, and anything larger
                // throws before the array is allocated.
                if ((ulong)height * width > (ulong)(data.Length - reader.Position) / 4)
                {
                    throw new InvalidDataException($"Controller '{name}': zone '{zoneName}' matrix {height}x{width} exceeds the remaining payload.");
                }

                // After the check above, this product fits within the remaining payload, so the
                // uint multiplication cannot overflow.
                grid = new uint[height * width];
                for (var cell = 0; cell < grid.Length; cell++)
                {
                    grid[cell] = reader.U32();
                }
            }

            // Segments exist only from v4. Older servers send the next zone straight after the
            // matrix.
            if (version >= 4)
            {
                var segments = reader.U16();
                for (var segment = 0; segment < segments; segment++)
                {
                    reader.Str(); // segment name
                    reader.Skip(12);
                }
            }

            zones.Add(new ZoneData(zoneName, zoneType, min, max, count, height, width, grid));
        }

        var pointCount = reader.U16();
        var ledNames = new List<string>(pointCount);
        for (var index = 0; index < pointCount; index++)
        {
            ledNames.Add(reader.Str());
            // Each LED name is followed by 4 bytes that are not kept.
            reader.Skip(4);
        }

        var colorCount = reader.U16();
        var colors = new Rgb[colorCount];
        for (var index = 0; index < colorCount; index++)
        {
            // 0x00BBGGRR from the server.
            var color = reader.U32();
            // The casts keep the low byte of each shift. For example, 0x00332211 becomes R=0x11,
            // G=0x22 and B=0x33, and the top byte is ignored.
            colors[index] = new Rgb((byte)color, (byte)(color >> 8), (byte)(color >> 16));
        }

        // Cross-check the server's own size field against what was just read: drift means the layout above is wrong
        // (an unversioned field this client doesn't know about), so fail loudly rather than address the wrong LEDs.
        if (reader.Position != size)
        {
            throw new InvalidDataException($"Controller '{name}': parsed {reader.Position} of {size} bytes (protocol v{version}).");
        }

        return new ControllerData(type, name, vendor, description, ctlVersion, serial, location, activeMode, modes, zones, ledNames, colors);
    }

    /// <summary>A bounds-checked little-endian reader over a controller-data payload.</summary>
    private ref struct Reader(ReadOnlySpan<byte> data)
    {
        private readonly ReadOnlySpan<byte> _data = data;

        public int Position { get; private set; }

        public uint U32()
        {
            // Slicing past the end throws, so a truncated payload fails here instead of reading
            // stale bytes.
            var value = BinaryPrimitives.ReadUInt32LittleEndian(_data[Position..]);
            Position += 4;
            return value;
        }

        public int I32()
        {
            var value = BinaryPrimitives.ReadInt32LittleEndian(_data[Position..]);
            Position += 4;
            return value;
        }

        public ushort U16()
        {
            var value = BinaryPrimitives.ReadUInt16LittleEndian(_data[Position..]);
            Position += 2;
            return value;
        }

        /// <summary>
        /// Skip does no bounds check. An overrun surfaces at the next read or at the final size
        /// check.
        /// </summary>
        public void Skip(int n) => Position += n;

        /// <summary>A u16 length (including the null terminator) followed by that many bytes of UTF-8.</summary>
        public string Str()
        {
            // The length includes the terminator, so zero gives an empty string. If no zero byte
            // is present, the whole span is decoded.
            var len = U16();
            var span = _data.Slice(Position, len);
            Position += len;
            var nul = span.IndexOf((byte)0);
            return Encoding.UTF8.GetString(nul >= 0 ? span[..nul] : span);
        }
    }
}
