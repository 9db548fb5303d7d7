/*
 * Runs the Stream Deck plugin end to end between a real AppHost and a fake Stream Deck
 * application. An HttpListener takes the plugin's WebSocket, and the test reads the registration
 * message. It then sends a willAppear for a preset key and expects a setImage with an SVG data URI
 * for that key. A keyDown follows, and the test waits for showOk, skipping image and title
 * updates. The preset must then be active in the app. Closing the socket ends the plugin's run
 * loop, and the finally block cancels and shuts the host down.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using MyRGB.App.Services;
using MyRGB.StreamDeck;

namespace MyRGB.Tests;

[Collection("Api")]
public class StreamDeckTests
{
    [Fact]
    public async Task Plugin_registers_and_a_preset_key_activates_its_preset_in_the_app()
    {
        var host = new AppHost(AppHostTests.Options(Directory.CreateTempSubdirectory("myrgb-deck-").FullName, true));
        await host.StartAsync();
        // A random port from 40000–49999, shared by the listener and the plugin connection.
        var port = new Random().Next(40000, 50000);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var rgb = new MyRgbClient();
        await using var deck = new StreamDeckConnection(port, "plugin-uuid", "registerPlugin");
        var plugin = new Plugin(deck, rgb);
        deck.MessageReceived += plugin.OnMessage;
        rgb.StateChanged += plugin.OnStateChanged;
        var run = deck.RunAsync(cts.Token);
        try
        {
            // The first HTTP request on the listener is the plugin's WebSocket upgrade.
            var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            var registration = await Receive(socket);
            Assert.Equal(("registerPlugin", "plugin-uuid"), ((string?)registration["event"], (string?)registration["uuid"]));

            var settings = new JsonObject { ["presetId"] = "aurora" };
            await Send(socket, new JsonObject { ["event"] = "willAppear", ["action"] = "com.myrgb.streamdeck.preset", ["context"] = "k1", ["payload"] = new JsonObject { ["settings"] = settings.DeepClone() } });
            var image = await Receive(socket);
            Assert.Equal(("setImage", "k1"), ((string?)image["event"], (string?)image["context"]));
            Assert.StartsWith("data:image/svg+xml", (string?)image["payload"]!["image"]);

            await Send(socket, new JsonObject { ["event"] = "keyDown", ["action"] = "com.myrgb.streamdeck.preset", ["context"] = "k1", ["payload"] = new JsonObject { ["settings"] = settings.DeepClone() } });
            JsonObject reply;
            // After a key press the plugin may send image or title refreshes first, so these are
            // skipped until a different event arrives.
            do reply = await Receive(socket); while ((string?)reply["event"] is "setImage" or "setTitle");
            Assert.Equal("showOk", (string?)reply["event"]);
            Assert.Equal("aurora", host.Lights.State.ActivePresetId);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
            // The close frame sent above is what lets RunAsync complete.
            await run;
        }
        finally
        {
            cts.Cancel();
            host.Shutdown();
        }
    }

    static Task Send(WebSocket socket, JsonObject message) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    static async Task<JsonObject> Receive(WebSocket socket)
    {
        // Fragments are added into one 256 KiB buffer until EndOfMessage, so a large setImage data
        // URI can arrive in several pieces.
        var buffer = new byte[256 * 1024];
        var count = 0;
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(count), CancellationToken.None);
            count += result.Count;
            if (result.EndOfMessage) return (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, count))!;
        }
    }
}
