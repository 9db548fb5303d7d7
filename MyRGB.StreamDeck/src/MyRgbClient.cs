/*
 * The client talks to a local HTTP API and keeps the latest LightingState, raising StateChanged
 * only when it changes. A command that succeeds publishes the state the server sends back in its
 * response. A connection failure or timeout publishes null, which makes Online false. FollowAsync
 * reads a long-lived event stream on its own client, and RefreshAsync fetches the state once on
 * demand.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;

namespace MyRGB.StreamDeck;

// Mirror of the slice of the server's models that the keys need.
sealed record LightingState(bool Enabled, double Brightness, string? ActivePresetId, string? ActivePresetName, bool Paused = false);
sealed record PresetSummary(string Id, string Name, string EffectId, bool BuiltIn, List<string> Swatch);

sealed class MyRgbClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Commands time out after 3 s so a dead server shows up quickly; the event client has no
    /// timeout because its response stays open indefinitely.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri("http://localhost:6743/api/"), Timeout = TimeSpan.FromSeconds(3) };
    private readonly HttpClient _events = new() { BaseAddress = new Uri("http://localhost:6743/api/"), Timeout = Timeout.InfiniteTimeSpan };

    public MyRgbClient() => _http.DefaultRequestHeaders.Add("X-MyRGB", "streamdeck");

    public LightingState? State { get; private set; }
    public bool Online => State is not null;
    public event Func<LightingState?, Task>? StateChanged;

    public async Task RefreshAsync()
    {
        try { await Publish(await _http.GetFromJsonAsync<LightingState>("state", Json)); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { await Publish(null); }
    }

    /// <summary>
    /// Errors here are not caught and reach the caller; a null JSON body becomes an empty list.
    /// </summary>
    public async Task<List<PresetSummary>> GetPresetsAsync() =>
        await _http.GetFromJsonAsync<List<PresetSummary>>("presets", Json) ?? new();

    public Task<bool> ActivateAsync(string presetId) => PostAsync($"presets/{Uri.EscapeDataString(presetId)}/activate");
    /// <summary>
    /// A delta of zero counts as forward.
    /// </summary>
    public Task<bool> StepAsync(int delta) => PostAsync(delta >= 0 ? "presets/next" : "presets/previous");
    public Task<bool> TogglePowerAsync() => PostAsync("power");
    public Task<bool> TogglePauseAsync() => PostAsync("pause");
    public Task<bool> ShuffleAsync() => PostAsync("presets/shuffle");
    public Task<bool> SetPowerAsync(bool on) => PostAsync("power", new { value = on });
    /// <summary>
    /// The anonymous object serializes as {"value": ...}; the next line sends {"delta": ...}
    /// instead.
    /// </summary>
    public Task<bool> SetBrightnessAsync(double value) => PostAsync("brightness", new { value });
    public Task<bool> AdjustBrightnessAsync(double delta) => PostAsync("brightness", new { delta });

    private async Task<bool> PostAsync(string path, object? body = null)
    {
        try
        {
            using var res = body is null ? await _http.PostAsync(path, null) : await _http.PostAsJsonAsync(path, body, Json);
            if (!res.IsSuccessStatusCode) return false;
            await Publish(await res.Content.ReadFromJsonAsync<LightingState>(Json));
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { await Publish(null); return false; }
    }

    // Follows the server's event stream, so changes made anywhere re-render the keys.
    // Reconnects with a fixed 3 s back-off until the plugin exits.
    public async Task FollowAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var stream = await _events.GetStreamAsync("events", ct);
                using var reader = new StreamReader(stream);
                // Only lines starting with "data: " carry a state; the six-character prefix is
                // sliced off and the rest parsed, and all other lines are skipped.
                while (await reader.ReadLineAsync(ct) is { } line)
                    if (line.StartsWith("data: ", StringComparison.Ordinal))
                        await Publish(JsonSerializer.Deserialize<LightingState>(line[6..], Json));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) when (e is HttpRequestException or IOException or JsonException) { }
            // Reached when the stream ends or fails: the keys go offline, then the loop waits
            // before reconnecting. Cancellation during this delay throws out of the method.
            await Publish(null);
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
    }

    private async Task Publish(LightingState? state)
    {
        // Records compare by value, so the same state arriving from a command response and from
        // the event stream fires the event only once.
        if (state == State) return;
        State = state;
        // Copying the delegate first means a handler removed between the check and the call cannot
        // cause a null invocation.
        var handler = StateChanged;
        if (handler is not null) await handler(state);
    }

    public void Dispose() { _http.Dispose(); _events.Dispose(); }
}
