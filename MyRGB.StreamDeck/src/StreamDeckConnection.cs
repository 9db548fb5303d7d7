using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace MyRGB.StreamDeck;

/// <summary>
/// The plug-in's side of the Stream Deck software's local WebSocket: registers with the event and
/// uuid it was started with, raises each JSON message, and sends messages back.
/// </summary>
sealed class StreamDeckConnection(int port, string uuid, string registerEvent) : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _send = new(1, 1);

    public event Func<JsonObject, Task>? MessageReceived;

    /// <summary>Connects, registers, and handles messages until the socket closes.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        await _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), ct);
        await SendAsync(new JsonObject { ["event"] = registerEvent, ["uuid"] = uuid }, ct);
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (_socket.State == WebSocketState.Open)
        {
            var result = await _socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Answering the close completes the handshake, so the other side isn't left waiting.
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                break;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            if (JsonNode.Parse(text) is not JsonObject json) continue;
            try
            {
                if (MessageReceived is { } handler) await handler(json);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log.Write($"Handling {json["event"]} failed: {e.Message}");
            }
        }
    }

    /// <summary>Sends one message; messages from several callers never interleave.</summary>
    public async Task SendAsync(JsonObject message, CancellationToken ct = default)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await _send.WaitAsync(ct);
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
        }
        finally { _send.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (_socket.State == WebSocketState.Open)
        {
            // Stream Deck gets two seconds to answer; a peer that never does can't hold the exit.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", wait.Token); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        }
        _socket.Dispose();
    }
}
