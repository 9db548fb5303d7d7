/*
 * Holds one TCP connection to an OpenRGB server; instances come only from ConnectAsync, which
 * connects, starts the background read loop and then runs the name and version handshake. Writes
 * go through one semaphore so packets never interleave on the stream. Each request queues a
 * completion source under its packet id, and the read loop completes the oldest waiter for each
 * reply's id. When the loop ends, every pending waiter fails with an IOException and the socket
 * closes. Disconnected is raised only if the end did not come from DisposeAsync.
 */
using System.Buffers;
using System.Net.Sockets;
using MyRGB.Core;

namespace MyRGB.Providers.OpenRgb;

/// <summary>
/// Minimal client for the <see href="https://openrgb.org/sdk_documentation.html">OpenRGB SDK</see>
/// binary protocol. Requests expect a reply carrying the same packet id; the read loop matches them
/// up in order.
/// </summary>
internal sealed class OpenRgbClient : IAsyncDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Dictionary<PacketId, Queue<TaskCompletionSource<byte[]>>> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    private Task _readLoop = Task.CompletedTask;

    private OpenRgbClient(TcpClient tcp)
    {
        _tcp = tcp;
        _tcp.NoDelay = true;
        _stream = tcp.GetStream();
    }

    /// <summary>Negotiated protocol version; higher versions expose more of the protocol.</summary>
    public uint ProtocolVersion { get; private set; }

    public bool Connected => _tcp.Connected && !_readLoop.IsCompleted;

    /// <summary>Fires whenever the server reports that devices were added, removed or changed.</summary>
    public event Action? DeviceListUpdated;

    /// <summary>Fires when the connection to the server is lost.</summary>
    public event Action<Exception?>? Disconnected;

    /// <summary>
    /// Connects and negotiates the protocol version.
    /// Throws <see cref="OperationCanceledException"/> if the connection isn't made within 3 seconds.
    /// Throws <see cref="SocketException"/> if the server isn't there.
    /// </summary>
    public static async Task<OpenRgbClient> ConnectAsync(string host, int port, string clientName,
        CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The caller's token still cancels the connect, and the linked source adds a three
            // second limit on top of it.
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            await tcp.ConnectAsync(host, port, timeout.Token);
        }
        catch
        {
            // The client does not exist yet, so the bare socket is released here before the
            // exception propagates.
            tcp.Dispose();
            throw;
        }

        var client = new OpenRgbClient(tcp);
        try
        {
            // The loop must be running before the first request, or its reply would never be read.
            client._readLoop = Task.Run(client.ReadLoopAsync);

            await client.SendAsync(0, PacketId.SetClientName, Protocol.NullTerminated(clientName), ct);

            try
            {
                var data = await client.RequestAsync(0, PacketId.RequestProtocolVersion,
                    Protocol.UInt32(Protocol.ClientVersion), TimeSpan.FromSeconds(1), ct);
                // Takes the lower of the two versions, so a server that reports a higher version
                // than Protocol.ClientVersion is held to the client's version.
                client.ProtocolVersion = Math.Min(Protocol.ClientVersion, BitConverter.ToUInt32(data));
            }
            catch (TimeoutException)
            {
                // Servers that don't answer RequestProtocolVersion speak version 0.
                client.ProtocolVersion = 0;
            }
        }
        catch
        {
            // A handshake that fails after the connect releases the socket and the read loop too.
            await client.DisposeAsync();
            throw;
        }

        return client;
    }

    public async Task<int> GetControllerCountAsync(CancellationToken ct)
    {
        var data = await RequestAsync(0, PacketId.RequestControllerCount, [], TimeSpan.FromSeconds(5), ct);
        return (int)BitConverter.ToUInt32(data);
    }

    public async Task<ControllerData> GetControllerAsync(uint index, CancellationToken ct)
    {
        // Version 0 sends an empty payload; higher versions send the negotiated version, which
        // Protocol.ParseController also receives to read the reply.
        var payload = ProtocolVersion > 0 ? Protocol.UInt32(ProtocolVersion) : [];
        var data = await RequestAsync(index, PacketId.RequestControllerData, payload, TimeSpan.FromSeconds(5), ct);
        return Protocol.ParseController(data, ProtocolVersion);
    }

    public ValueTask SetCustomModeAsync(uint index, CancellationToken ct) =>
        SendAsync(index, PacketId.SetCustomMode, [], ct);

    public ValueTask ResizeZoneAsync(uint index, int zone, int newSize, CancellationToken ct) =>
        WriteAsync(Protocol.ResizeZone(index, zone, newSize), ct);

    public async ValueTask UpdateLedsAsync(uint index, ReadOnlyMemory<Rgb> colors, CancellationToken ct)
    {
        var size = Protocol.UpdateLedsSize(colors.Length);
        // The rented array may be longer than size, so only its first size bytes are filled and
        // written.
        var buf = ArrayPool<byte>.Shared.Rent(size);
        try
        {
            Protocol.WriteUpdateLeds(buf.AsSpan(0, size), index, colors.Span);
            await WriteAsync(buf.AsMemory(0, size), ct);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf);
        }
    }

    private ValueTask SendAsync(uint index, PacketId id, byte[] payload, CancellationToken ct) =>
        WriteAsync(Protocol.Packet(index, id, payload), ct);

    private async ValueTask WriteAsync(ReadOnlyMemory<byte> packet, CancellationToken ct)
    {
        // Holding the lock for the whole write keeps concurrent callers from splicing packets into
        // one another.
        await _writeLock.WaitAsync(ct);
        try
        {
            await _stream.WriteAsync(packet, ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task<byte[]> RequestAsync(uint index, PacketId id, byte[] payload, TimeSpan timeout,
        CancellationToken ct)
    {
        // Asynchronous continuations keep the caller's code from running inline on the read loop
        // when it calls TrySetResult.
        var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The lock covers both the enqueue and the write, so the order of waiters in each queue
        // matches the order of requests on the wire.
        await _writeLock.WaitAsync(ct);
        try
        {
            // Register before writing so the waiter is in place when the reply lands.
            lock (_pending)
            {
                if (!_pending.TryGetValue(id, out var queue))
                    _pending[id] = queue = new();
                queue.Enqueue(tcs);
            }
            await _stream.WriteAsync(Protocol.Packet(index, id, payload), ct);
        }
        finally
        {
            _writeLock.Release();
        }

        try
        {
            // A timeout or cancellation lands in the catch below, which withdraws this waiter only
            // while it is still at the head of its queue.
            return await tcs.Task.WaitAsync(timeout, ct);
        }
        catch
        {
            lock (_pending)
            {
                if (_pending.TryGetValue(id, out var queue) &&
                    queue.Count > 0 && ReferenceEquals(queue.Peek(), tcs))
                {
                    queue.Dequeue();
                }
            }
            throw;
        }
    }

    private async Task ReadLoopAsync()
    {
        Exception? error = null;
        var header = new byte[Protocol.HeaderSize];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await _stream.ReadExactlyAsync(header, _cts.Token);
                // The header's device index is discarded; replies are matched by packet id alone.
                var (_, id, length) = Protocol.ReadHeader(header);

                var payload = await ReadPayloadAsync(length, _cts.Token);

                // Server notifications have no waiter, so they are raised as an event and never
                // touch the queues.
                if (id == PacketId.DeviceListUpdated)
                {
                    DeviceListUpdated?.Invoke();
                    continue;
                }

                TaskCompletionSource<byte[]>? waiter = null;
                lock (_pending)
                {
                    // A reply whose id has no queued waiter is read and then dropped.
                    if (_pending.TryGetValue(id, out var queue) && queue.Count > 0)
                        waiter = queue.Dequeue();
                }
                waiter?.TrySetResult(payload);
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // Every waiter still queued fails, so no RequestAsync call is left waiting until its
        // timeout.
        lock (_pending)
        {
            foreach (var queue in _pending.Values)
                while (queue.Count > 0)
                    queue.Dequeue().TrySetException(new IOException("OpenRGB connection closed.", error));
        }

        // The loop is over, so the socket goes first: Disconnected's handlers see Connected false.
        _tcp.Close();

        // During disposal _cts is already cancelled, so handlers are not called for a close the
        // owner asked for.
        if (!_cts.IsCancellationRequested)
            Disconnected?.Invoke(error);
    }

    private async Task<byte[]> ReadPayloadAsync(long length, CancellationToken ct)
    {
        // A length of 0 passes the check, skips the read loop below and yields an empty array.
        if (length < 0 || length > Array.MaxLength)
            throw new InvalidDataException($"OpenRGB packet length {length} is out of range.");

        // Grow the buffer as data arrives instead of allocating the whole declared length up front.
        var payload = new byte[(int)Math.Min(length, 64 * 1024)];
        var read = 0;
        while (read < length)
        {
            if (read == payload.Length)
                Array.Resize(ref payload, (int)Math.Min(length, (long)payload.Length * 2));
            var n = await _stream.ReadAsync(payload.AsMemory(read), ct);
            // A zero-byte read means the peer closed in the middle of a payload.
            if (n == 0)
                throw new EndOfStreamException();
            read += n;
        }
        return payload;
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Disposing the socket ends any read the loop is blocked on, so the await below can
        // finish.
        _tcp.Dispose();
        try
        {
            await _readLoop;
        }
        catch
        {
        }

        // Disposed only after the loop has ended, because the loop reads _cts.Token and
        // IsCancellationRequested until it exits.
        _cts.Dispose();
    }
}
