// Stand-in for the Stream Deck software, which doesn't run here: one short example host that does
// its part and no more. It listens on a local WebSocket, starts the plug-in the way Stream Deck does
// (-port -pluginUUID -registerEvent -info), checks the registration, shows one key of each action,
// presses them (a dial for brightness), then a brightness key whose settings page saved 40 %, and
// prints what the plug-in sends back.
// Usage: StreamDeckHost <path to MyRGB.StreamDeck.dll> [preset id]
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length < 1) { Console.WriteLine("Usage: StreamDeckHost <MyRGB.StreamDeck.dll> [preset id]"); return 2; }
var preset = args.Length > 1 ? args[1] : "aurora";
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
var uuid = Guid.NewGuid().ToString("N");
var info = """{"application":{"platform":"linux","version":"6.6"},"plugin":{"uuid":"com.myrgb.streamdeck","version":"1.0"},"devices":[{"id":"dev1","type":7,"size":{"columns":4,"rows":2}}]}""";
var plugin = Process.Start(new ProcessStartInfo("dotnet", [args[0], "-port", port.ToString(), "-pluginUUID", uuid, "-registerEvent", "registerPlugin", "-info", info]))!;
Console.WriteLine($"Started the plug-in (pid {plugin.Id}) on port {port}");

var context = await listener.GetContextAsync();
var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
var registration = await ReceiveAsync();
Console.WriteLine($"<- {registration}");
if ((string?)registration?["event"] != "registerPlugin" || (string?)registration["uuid"] != uuid) { Console.WriteLine("Bad registration"); return 1; }

var printer = Task.Run(async () => { while (await ReceiveAsync() is { } m) Console.WriteLine($"<- {Short(m)}"); });

string[] actions = ["preset", "next", "previous", "power", "pause", "shuffle", "brightness"];
foreach (var action in actions)
    await SendAsync("willAppear", action, new JsonObject
    {
        ["settings"] = action == "preset" ? new JsonObject { ["presetId"] = preset } : new JsonObject(),
        ["controller"] = action == "brightness" ? "Encoder" : "Keypad",
    });
await Task.Delay(1500);
foreach (var action in new[] { "preset", "power", "power", "pause", "pause", "next", "shuffle" })
{
    await SendAsync("keyDown", action, new JsonObject { ["settings"] = action == "preset" ? new JsonObject { ["presetId"] = preset } : new JsonObject() });
    await Task.Delay(700);
}
await SendAsync("dialRotate", "brightness", new JsonObject { ["ticks"] = -10 });
await Task.Delay(1500);
// The settings page saved a level; Stream Deck hands it on with didReceiveSettings.
var level = new JsonObject { ["brightness"] = 40 };
await SendAsync("didReceiveSettings", "brightness", new JsonObject { ["settings"] = level.DeepClone(), ["controller"] = "Keypad" }, "ctx-brightness-key");
await SendAsync("keyDown", "brightness", new JsonObject { ["settings"] = level.DeepClone() }, "ctx-brightness-key");
await Task.Delay(1500);

await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
await printer;
plugin.WaitForExit(10_000);
Console.WriteLine($"The plug-in exited with {(plugin.HasExited ? plugin.ExitCode.ToString() : "no exit yet")}");
return 0;

async Task SendAsync(string @event, string action, JsonObject payload, string? context = null)
{
    var message = new JsonObject { ["event"] = @event, ["action"] = "com.myrgb.streamdeck." + action, ["context"] = context ?? "ctx-" + action, ["device"] = "dev1", ["payload"] = payload };
    Console.WriteLine($"-> {message.ToJsonString()}");
    await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
}

async Task<JsonObject?> ReceiveAsync()
{
    var buffer = new byte[256 * 1024];
    var count = 0;
    try
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(count), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            count += result.Count;
            if (result.EndOfMessage) return JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, count)) as JsonObject;
        }
    }
    catch (WebSocketException) { return null; }
}

// Images are long data URIs; only their start is worth printing.
static string Short(JsonObject m)
{
    var text = m.ToJsonString();
    return text.Length > 200 ? text[..200] + "…" : text;
}
