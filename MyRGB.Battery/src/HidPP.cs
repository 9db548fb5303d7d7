namespace MyRGB.Battery;

/// <summary>
/// A bare HID++ 2.0 conversation over an open device stream, using long reports.
/// </summary>
internal sealed class HidPP(FileStream stream)
{
    public const int LongLength = 20;
    private const byte LongReportId = 0x11;
    private const byte DeviceIndex = 0xFF;
    private const byte SoftwareId = 0x0B;
    private const byte ErrorFeature = 0xFF;

    /// <summary>
    /// Send one function call and wait for its reply. Null on an error reply or
    /// if none comes back in time; an empty array is never returned.
    /// </summary>
    public async Task<byte[]?> Call(byte featureIndex, int function, byte[] args, CancellationToken ct)
    {
        var request = new byte[LongLength];
        request[0] = LongReportId;
        request[1] = DeviceIndex;
        request[2] = featureIndex;
        // High nibble carries the function number, low nibble the software id, so replies can be
        // matched to this request.
        request[3] = (byte)((function << 4) | SoftwareId);
        // Arguments start after the four header bytes and must fit in the remaining 16 bytes of
        // the long report.
        args.CopyTo(request, 4);
        await stream.WriteAsync(request, ct);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A linked source so that the caller's cancellation still applies while the 800 ms limit
        // ends only this wait.
        timeout.CancelAfter(TimeSpan.FromMilliseconds(800));
        var buf = new byte[LongLength];
        try
        {
            while (true)
            {
                var n = await stream.ReadAsync(buf, timeout.Token);
                // Short reads and other report types, such as unrelated notifications, are skipped
                // while waiting.
                if (n < 7 || buf[0] != LongReportId) continue;
                // An error reply names the failing feature index and function byte in place of the
                // usual header, so it is matched on those.
                if (buf[2] == ErrorFeature && buf[3] == featureIndex && buf[4] == request[3])
                    return null; // NOT_SUPPORTED / INVALID / DOES_NOT_EXIST / BUSY
                if (buf[2] != featureIndex || buf[3] != request[3]) continue;
                // Returns the 16 payload bytes after the header, so the result is never empty.
                return buf[4..];
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null; // timed out
        }
    }
}
