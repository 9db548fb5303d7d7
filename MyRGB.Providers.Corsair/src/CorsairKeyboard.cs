/*
 * Drives one keyboard over a HID file stream. OpenAsync opens a session, switches lighting to
 * software mode and opens the lighting handle; a refused or unanswered step disposes the
 * half-built keyboard and rethrows. A background read loop queues incoming reports in a bounded
 * channel. TryCommandAsync, serialized by a semaphore, drains old reports, writes one command and
 * waits up to one second for the reply whose target and command match. Read errors mark the device
 * faulted and raise Lost once. DisposeAsync undoes setup in reverse (hardware mode, close the
 * lighting handle, close the session), then stops the reader and closes the stream.
 */
using System.Buffers.Binary;
using System.IO;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MyRGB.Core;
using MyRGB.Core.Devices;
using MyRGB.Hid;

namespace MyRGB.Providers.Corsair;

/// <summary>Corsair's Vanguard PRO keyboards, per-key color through iCUE protocol.</summary>
internal sealed partial class CorsairKeyboard : IRgbDevice, IDeviceCommands, IAsyncDisposable
{
    /// <summary>"MyRG" in ASCII. Any value works as long as nothing else holds that token.</summary>
    private const uint SessionToken = 0x4D795247;
    /// <summary>
    /// Applies to each command separately; TryCommandAsync turns its expiry into a
    /// TimeoutException, while cancellation by the caller's own token propagates unchanged.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(1);

    private readonly FileStream _stream;
    private readonly ILogger _log;
    private readonly int[] _slots;
    /// <summary>
    /// Only one command may be in flight, because replies are matched by target and command alone,
    /// so two concurrent commands of the same kind could take each other's reply.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);
    /// <summary>
    /// With DropOldest the reader never waits on a full queue: once 64 reports sit unread, the
    /// oldest is discarded, and TryCommandAsync flushes any backlog before each write anyway.
    /// </summary>
    private readonly Channel<byte[]> _replies = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
    });
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _reader;
    private readonly byte[] _frame = new byte[Bragi.ReportLength];
    private readonly byte[] _rgb = new byte[VanguardPro96Layout.SlotCount * 3];
    /// <summary>
    /// Stays zero until OpenAsync stores the id from the session reply; DisposeAsync skips the
    /// release sequence while it is zero.
    /// </summary>
    private byte _session;
    /// <summary>
    /// Set only after the lighting handle opened, so disposal sends CloseHandle only for a handle
    /// that exists.
    /// </summary>
    private bool _lightingOpen;
    private KeyboardControls? _controls;

    private CorsairKeyboard(FileStream stream, string serialHint, ILogger log)
    {
        _stream = stream;
        _log = log;
        _slots = VanguardPro96Layout.Keys.Select(k => k.Slot).ToArray();
        Leds = VanguardPro96Layout.Leds();
        Zones = [new ZoneInfo("Keys", 0, Leds.Count)];
        Id = "corsair:vanguard-pro-96:" + serialHint;
        // The reader starts before any command is sent, so the reply to the session request can be
        // queued.
        _reader = Task.Run(ReadLoopAsync);
    }

    public string Id { get; }
    public string Name => "Corsair Vanguard Pro 96";
    public string Vendor => "Corsair";
    public DeviceType Type => DeviceType.Keyboard;
    public string ProviderId => CorsairProvider.ProviderId;
    public string HardwareKey => "usb:1b1c:2b0e";
    public IReadOnlyList<LedInfo> Leds { get; }
    public IReadOnlyList<ZoneInfo> Zones { get; }
    public bool Faulted { get; private set; }
    public event Action? Lost;
    public event Action<IRgbDevice, DeviceCommand>? Command;

    public static async Task<CorsairKeyboard> OpenAsync(HidInterface iface, ILogger log, CancellationToken ct)
    {
        var stream = HidDevices.Open(iface.Path);
        var keyboard = new CorsairKeyboard(stream, SerialHint(iface.Path), log);
        try
        {
            // Byte 10 of the session reply is the new session id, which every later command uses
            // as its target.
            var reply = await keyboard.CommandAsync(Bragi.OpenSession(SessionToken), Bragi.SessionTarget, Bragi.Session, ct);
            keyboard._session = Bragi.SessionId(reply);
            log.LogDebug("Corsair keyboard session {Session}", keyboard._session);

            // Software mode takes lighting over from the internal controller.
            await keyboard.CommandAsync(Bragi.Set(keyboard._session, Bragi.PropertyMode, Bragi.ModeSoftware), keyboard._session, Bragi.SetProperty, ct);
            await keyboard.CommandAsync(Bragi.Open(keyboard._session, Bragi.LightingHandle, Bragi.LightingResource), keyboard._session, Bragi.OpenHandle, ct);
            keyboard._lightingOpen = true;
            // Commands reported by KeyboardControls are raised through the Command event with this
            // keyboard as sender; TryOpen may yield null, which DisposeAsync checks.
            keyboard._controls = KeyboardControls.TryOpen(log, c => keyboard.Command?.Invoke(keyboard, c));
        }
        catch
        {
            // Releases whatever setup already succeeded, so a keyboard left halfway is not stuck
            // in software mode, then stops the reader.
            await keyboard.DisposeAsync();
            throw;
        }
        return keyboard;
    }

    /// <summary>Send a command and wait for the device to accept it.</summary>
    private async Task<byte[]> CommandAsync(byte[] report, byte target, byte command, CancellationToken ct) =>
        await TryCommandAsync(report, target, command, ct)
        ?? throw new IOException($"Keyboard rejected command 0x{command:X2}.");

    /// <summary>
    /// One command, serialized with the reader. Null means the device refused it
    /// with a non-zero status.
    /// </summary>
    private async Task<byte[]?> TryCommandAsync(byte[] report, byte target, byte command, CancellationToken ct)
    {
        await _io.WaitAsync(ct);
        try
        {
            // Stale replies can linger from late polls this instance no longer awaited.
            while (_replies.Reader.TryRead(out _)) { }

            // Written only after the flush, so every reply read below arrived after this command
            // went out.
            await _stream.WriteAsync(report, ct);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Cancels on either the caller's token or after ReplyTimeout, whichever comes first.
            timeout.CancelAfter(ReplyTimeout);
            byte[] reply;
            do
            {
                // Reports that do not answer this command are skipped; the timeout still bounds
                // the total wait.
                reply = await _replies.Reader.ReadAsync(timeout.Token);
            } while (!Bragi.IsReplyTo(reply, target, command));

            byte status = Bragi.Status(reply);
            if (status == 0) return reply;
            _log.LogDebug("Command 0x{Command:X2} on target {Target} returned status 0x{Status:X2}", command, target, status);
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter tells the two sources apart: if the caller's token did not fire, the
            // linked timeout did.
            throw new TimeoutException($"No reply to command 0x{command:X2}.");
        }
        finally { _io.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        var buffer = new byte[Bragi.ReportLength];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                int read = await _stream.ReadAsync(buffer, _cts.Token);
                if (read <= 0) break;
                // Slicing copies the bytes into a new array, which matters because buffer is
                // reused on the next read.
                _replies.Writer.TryWrite(buffer[..read]);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // Errors after cancellation come from DisposeAsync closing the stream, so they are not
            // reported as a lost device.
            if (!_cts.IsCancellationRequested) Fault(ex);
        }
    }

    private void Fault(Exception ex)
    {
        // Lost is raised at most once per instance.
        if (Faulted) return;
        Faulted = true;
        _log.LogWarning(ex, "Lost the Corsair keyboard");
        Lost?.Invoke();
    }

    /// <summary>Distinguishes two keyboards of the same model from their serial in the path.</summary>
    private static string SerialHint(string path)
    {
        // \\?\hid#vid_1b1c&pid_2b0e&mi_02#a&1b25da5f&0&0000#{4d1e55b2-...}
        string[] parts = path.Split('#');
        // The third '#'-separated segment is used, e.g. "a&1b25da5f&0&0000" becomes
        // "a1b25da5f00000"; a path with fewer segments is used whole.
        string s = parts.Length > 2 ? parts[2] : path;
        return new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    public async ValueTask DisposeAsync()
    {
        if (_controls != null) await _controls.DisposeAsync();
        // No release is attempted on a faulted device, which no longer answers, or when no session
        // was opened.
        if (!Faulted && _session != 0)
        {
            try
            {
                // A single three-second budget covers all three release commands together.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // Back to internal control, then release and close the session.
                await TryCommandAsync(Bragi.Set(_session, Bragi.PropertyMode, Bragi.ModeHardware), _session, Bragi.SetProperty, cts.Token);
                if (_lightingOpen)
                    await TryCommandAsync(Bragi.Close(_session, Bragi.LightingHandle), _session, Bragi.CloseHandle, cts.Token);
                // TryCommandAsync returns null on a refusal instead of throwing, so a refused step
                // does not stop the later ones.
                await TryCommandAsync(Bragi.CloseSession(_session), _session, Bragi.Session, cts.Token);
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
            {
                _log.LogDebug(ex, "Releasing the keyboard failed");
            }
        }
        // Cancelling and then closing the stream unblocks the pending read; the reader's ending
        // exception is swallowed, and the token source is disposed only after the reader has
        // finished with it.
        _cts.Cancel();
        await _stream.DisposeAsync();
        try { await _reader; } catch { }
        _cts.Dispose();
    }
}
