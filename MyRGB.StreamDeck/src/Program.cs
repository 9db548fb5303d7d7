using System.IO;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using MyRGB.StreamDeck;

// Stream Deck launches the executable with: -port N -pluginUUID U -registerEvent registerPlugin -info {...}
// The process must open the websocket in response and talk JSON both ways.
static async Task<int> Run(string[] args)
{
    var argv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Arguments are read as flag/value pairs. A trailing unpaired argument is dropped, and a
    // repeated flag keeps its last value.
    for (var i = 0; i + 1 < args.Length; i += 2)
        argv[args[i].TrimStart('-')] = args[i + 1];

    if (!argv.TryGetValue("port", out var portArg) || !int.TryParse(portArg, out var port)
        || !argv.TryGetValue("pluginUUID", out var uuid) || !argv.TryGetValue("registerEvent", out var register))
    {
        Log.Write("Bad launch arguments: " + string.Join(' ', args));
        return 1;
    }
    Log.Write($"Starting (Stream Deck port {port})");

    using var cts = new CancellationTokenSource();
    using var rgb = new MyRgbClient();
    await using var deck = new StreamDeckConnection(port, uuid, register);
    var plugin = new Plugin(deck, rgb);

    deck.MessageReceived += plugin.OnMessage;
    rgb.StateChanged += plugin.OnStateChanged;
    // Not awaited, so the event stream runs alongside the Stream Deck socket. It stops only
    // through the shared token.
    var follow = rgb.FollowAsync(cts.Token);

    try
    {
        await deck.RunAsync(cts.Token);
    }
    catch (Exception e)
    {
        Log.Write("Stream Deck connection ended: " + e.Message);
    }

    cts.Cancel();   // reload/exit: stop following and quit with Stream Deck
    // After cancellation the follow loop ends by throwing OperationCanceledException, which is
    // expected here.
    try { await follow; } catch (OperationCanceledException) { }
    Log.Write("Stopped");
    return 0;
}

return Run(args).GetAwaiter().GetResult();
