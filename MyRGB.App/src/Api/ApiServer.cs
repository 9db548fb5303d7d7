using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using MyRGB.Core;

namespace MyRGB.Api;

/// <summary>
/// The local HTTP API under http://localhost:6743/api/ that the Stream Deck plug-in and a second
/// launch of the app call. A POST must carry the X-MyRGB header, so a web page can't drive it; each
/// POST answers the new state; GET events streams the state as server-sent events.
/// </summary>
public sealed class ApiServer(ILightingController lights, Action show, ILogger log) : IDisposable
{
    public const int Port = 6743;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();

    public string BaseUrl { get; } = $"http://localhost:{Port}/api/";

    /// <summary>Throws <see cref="HttpListenerException"/> when the port is taken.</summary>
    public void Start()
    {
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var req = context.Request;
        var res = context.Response;
        try
        {
            var path = req.Url!.AbsolutePath["/api/".Length..].Trim('/');
            if (req.HttpMethod == "GET")
            {
                switch (path)
                {
                    case "state": await ReplyAsync(res, 200, lights.State); return;
                    case "presets": await ReplyAsync(res, 200, lights.GetPresets()); return;
                    case "events": await StreamAsync(res); return;
                }
                await ReplyAsync(res, 404, new { error = "Not found" });
                return;
            }
            if (req.HttpMethod != "POST") { await ReplyAsync(res, 405, new { error = "Method not allowed" }); return; }
            // A browser can't add a custom header to a cross-site request without asking first.
            if (string.IsNullOrEmpty(req.Headers["X-MyRGB"])) { await ReplyAsync(res, 403, new { error = "Missing X-MyRGB header" }); return; }

            var body = req.HasEntityBody ? JsonNode.Parse(await new StreamReader(req.InputStream).ReadToEndAsync()) as JsonObject : null;
            switch (path.Split('/'))
            {
                case ["presets", "next"]: lights.StepPreset(1); break;
                case ["presets", "previous"]: lights.StepPreset(-1); break;
                case ["presets", "shuffle"]: lights.Shuffle(); break;
                case ["presets", var id, "activate"]:
                    if (!lights.ActivatePreset(Uri.UnescapeDataString(id))) { await ReplyAsync(res, 404, new { error = "No such preset" }); return; }
                    break;
                case ["power"]: lights.SetEnabled(body?["value"]?.GetValue<bool>() ?? !lights.State.Enabled); break;
                case ["pause"]: lights.SetPaused(!lights.State.Paused); break;
                case ["brightness"]:
                    var value = body?["value"]?.GetValue<double>() ?? lights.State.Brightness + (body?["delta"]?.GetValue<double>() ?? 0);
                    lights.SetBrightness(Math.Clamp(value, 0, 1));
                    break;
                case ["app", "show"]: show(); break;
                default: await ReplyAsync(res, 404, new { error = "Not found" }); return;
            }
            await ReplyAsync(res, 200, lights.State);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            await ReplyAsync(res, 400, new { error = ex.Message });
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            log.LogDebug(ex, "API client went away");
        }
    }

    /// <summary>Sends the state now and after every change until the client hangs up or the server stops.</summary>
    private async Task StreamAsync(HttpListenerResponse res)
    {
        res.ContentType = "text/event-stream";
        res.SendChunked = true;
        res.Headers["Cache-Control"] = "no-cache";
        var changed = new SemaphoreSlim(0);
        EventHandler onChange = (_, _) => changed.Release();
        lights.StateChanged += onChange;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var line = Encoding.UTF8.GetBytes($"data: {JsonSerializer.Serialize(lights.State, Json)}\n\n");
                await res.OutputStream.WriteAsync(line, _cts.Token);
                await res.OutputStream.FlushAsync(_cts.Token);
                await changed.WaitAsync(_cts.Token);
                // Several changes in a burst are sent as one.
                while (changed.CurrentCount > 0) await changed.WaitAsync();
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            lights.StateChanged -= onChange;
            try { res.Close(); } catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    private static async Task ReplyAsync(HttpListenerResponse res, int status, object body)
    {
        res.StatusCode = status;
        res.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);
        await res.OutputStream.WriteAsync(bytes);
        res.Close();
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _listener.Close(); } catch (ObjectDisposedException) { }
    }
}
