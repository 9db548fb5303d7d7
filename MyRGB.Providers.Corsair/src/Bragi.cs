using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace MyRGB.Providers.Corsair;

/// <summary>
/// The iCUE protocol ("bragi") spoken by Corsair's keyboards. The main
/// interface always uses 1025-byte HID reports. Host commands are sent
/// report-ID 01 &lt;target&gt; &lt;command&gt; &lt;data&gt;; replies come back 00 &lt;target&gt; &lt;command&gt; &lt;status&gt;,
/// and any non-zero status means the command was refused.
/// </summary>
internal static class Bragi
{
    /// <summary>
    /// Replies are read back at the same fixed offsets.
    /// </summary>
    public const int ReportLength = 1025;

    public const byte
        HostToDevice = 0x01,
        SessionTarget = 0x00,
        SetProperty = 0x01,
        GetProperty = 0x02,
        CloseHandle = 0x05,
        Write = 0x06,
        OpenHandle = 0x0D,
        Session = 0x1B,
        PropertyMode = 0x03,
        PropertyVendorId = 0x11,
        PropertyProductId = 0x12;

    public const uint
        ModeHardware = 1,
        ModeSoftware = 2;

    /// <summary>Keyboard RGB: WRITE lighting, then low u16 0x12 and the colors.</summary>
    public const ushort LightingResource = 0x22;
    public const byte LightingHandle = 0x01;
    public const ushort ColorDataType = 0x12;

    // 6 bytes of header into a 2-byte data type, then RGB data.
    public const int ColorOffset = 12;

    /// <summary>
    /// Bytes 0 and 1 stay zero. Direction goes at 2, target at 3, command at 4 and arguments from
    /// 5. IsReplyTo and Status read these same positions. Arguments longer than 1020 bytes make
    /// CopyTo throw.
    /// </summary>
    public static byte[] Command(byte target, byte command, ReadOnlySpan<byte> args)
    {
        var c = new byte[ReportLength];
        c[2] = HostToDevice;
        c[3] = target;
        c[4] = command;
        args.CopyTo(c.AsSpan(5));
        return c;
    }

    /// <summary>
    /// Open a session. Commands before this are all rejected.
    /// </summary>
    public static byte[] OpenSession(uint token)
    {
        Span<byte> args = stackalloc byte[5];
        args[0] = 0x01;
        // The token is big-endian, unlike the little-endian values in Set; 0x4D795247 goes out as
        // 4D 79 52 47.
        BinaryPrimitives.WriteUInt32BigEndian(args[1..], token);
        return Command(SessionTarget, Session, args);
    }

    /// <summary>
    /// The reply must be at least 11 bytes or this throws.
    /// </summary>
    public static byte SessionId(ReadOnlySpan<byte> reply) => reply[10];

    /// <summary>
    /// The session id is both the target and the last argument byte.
    /// </summary>
    public static byte[] CloseSession(byte session) => Command(session, Session, [0x02, 0, 0, 0, 0, session]);

    public static byte[] Set(byte target, byte property, uint value)
    {
        Span<byte> a = stackalloc byte[6];
        a[0] = property;
        // Byte 1 stays zero. ModeSoftware (2) becomes 02 00 00 00 at bytes 2 to 5.
        BinaryPrimitives.WriteUInt32LittleEndian(a[2..], value);
        return Command(target, SetProperty, a);
    }

    public static byte[] Get(byte target, byte property) => Command(target, GetProperty, [property, 0]);

    /// <summary>
    /// The resource goes out low byte first: 0x22 becomes 22 00.
    /// </summary>
    public static byte[] Open(byte target, byte handle, ushort resource) =>
        Command(target, OpenHandle, [handle, (byte)resource, (byte)(resource >> 8)]);

    public static byte[] Close(byte target, byte handle) => Command(target, CloseHandle, [0x01, handle]);

    /// <summary>Stage one block of lighting data.</summary>
    public static void WriteColors(Span<byte> report, byte target, byte handle, ReadOnlySpan<byte> rgb)
    {
        if (report.Length < ReportLength) throw new ArgumentException("Report buffer too small.", nameof(report));
        if (ColorOffset + rgb.Length > ReportLength) throw new ArgumentException("Too many colors for one report.", nameof(rgb));

        // The caller may reuse the buffer, so clearing stops a shorter payload from leaving old
        // colors behind.
        report[..ReportLength].Clear();
        report[2] = HostToDevice;
        report[3] = target;
        report[4] = Write;
        report[5] = handle;
        // The length counts the 2-byte data type plus the colors. 411 color bytes give 413,
        // written 9D 01 00 00. At most 1013 color bytes fit.
        BinaryPrimitives.WriteUInt32LittleEndian(report[6..], (uint)(2 + rgb.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(report[10..], ColorDataType);
        rgb.CopyTo(report[ColorOffset..]);
    }

    public static bool IsReplyTo(ReadOnlySpan<byte> reply, byte target, byte command) =>
        reply.Length > 5 && reply[2] == 0x00 && reply[3] == target && reply[4] == command;

    public static byte Status(ReadOnlySpan<byte> reply) => reply[5];
}
