/*
 * Builds and parses the 90-byte Razer report behind a zeroed report id byte, so each buffer is 91
 * bytes long. Build sets the fields and then the checksum, and Parse reads the status byte and
 * checks the echoed command.
 */
namespace MyRGB.Battery;

/// <summary>90-byte Razer HID report, sent behind a report id byte.</summary>
internal static class RazerReport
{
    public const int Length = 90;

    public static byte[] Build(byte transactionId, byte commandClass, byte commandId, byte dataSize)
    {
        var report = new byte[RazerReport.Length + 1];
        var r = report.AsSpan(1);
        r[1] = transactionId;
        r[5] = dataSize;
        r[6] = commandClass;
        r[7] = commandId;
        // The checksum has to be computed last, after every byte it covers is set.
        r[88] = Crc(r);
        return report;
    }

    public static byte Crc(ReadOnlySpan<byte> report)
    {
        byte crc = 0;
        // XOR of bytes 2 through 87, which leaves out the status and transaction id at 0 and 1 and
        // the checksum itself at 88.
        for (int i = 2; i < 88; i++) crc ^= report[i];
        return crc;
    }

    private const byte Busy = 0x01, Success = 0x02;
    private const byte Failure = 0x03, Timeout = 0x04, NotSupported = 0x05;

    public readonly record struct Reply(bool Ok, bool NoResponse, byte Argument1);

    public static Reply Parse(ReadOnlySpan<byte> withReportId, byte commandClass, byte commandId)
    {
        var r = withReportId[1..];
        bool echo = r[6] == commandClass && r[7] == commandId;
        // Busy and any other status fall to the last arm, with neither Ok nor NoResponse set, so
        // the caller keeps polling.
        return r[0] switch
        {
            Success when echo => new(true, false, r[9]),
            Failure or Timeout or NotSupported when echo => new(false, true, 0),
            _ => new(false, false, 0),
        };
    }
}
