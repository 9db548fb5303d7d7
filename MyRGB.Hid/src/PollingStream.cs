using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MyRGB.Hid;

/// <summary>
/// A file stream over a device node or socket whose reads wait with poll(2) in short slices, so a
/// cancellation token ends a read that no data will ever answer (a plain read on Linux ignores it).
/// </summary>
internal sealed class PollingStream(SafeFileHandle handle) : FileStream(handle, FileAccess.ReadWrite, 0)
{
    private const short PollIn = 1;
    private const int SliceMs = 50;

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => new(Task.Run(() =>
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (SafeFileHandle.IsClosed) throw new ObjectDisposedException(nameof(PollingStream));
            var fd = new PollFd { Fd = (int)SafeFileHandle.DangerousGetHandle(), Events = PollIn };
            var ready = poll(ref fd, 1, SliceMs);
            if (ready < 0) throw new IOException($"poll failed ({Marshal.GetLastPInvokeError()}).");
            // Data, end of file or an error: the read itself reports which.
            if (ready > 0) return Read(buffer.Span);
        }
    }, ct));

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int poll(ref PollFd fd, nuint count, int timeoutMs);
}
