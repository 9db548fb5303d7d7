/*
 * Turns Stream Deck events into calls on the MyRGB app and draws each visible action from the
 * app's state. A key or dial is recorded in _keys under its context when it appears or its
 * settings change and removed when it disappears; presses and dial turns then call the app and
 * show OK or an alert. OnStateChanged redraws every recorded context through RenderAsync. _keys is
 * locked because events and state changes can come in at the same time, and _presets is a cache
 * filled by LoadPresetsAsync for swatches, titles and the property inspector.
 */
using System.Text.Json.Nodes;

namespace MyRGB.StreamDeck;

/// <summary>
/// The actions: a preset key, next and previous preset, power, pause, shuffle and brightness (a
/// key, or a dial on Stream Deck +). Keys are drawn from the app's state and redrawn on every change;
/// while the app can't be reached, a pressed key shows the alert.
/// </summary>
sealed class Plugin(StreamDeckConnection deck, MyRgbClient rgb)
{
    /// <summary>
    /// Stripped from incoming action ids and put back on outgoing ones, so the switches below see
    /// short names such as "preset".
    /// </summary>
    public const string Prefix = "com.myrgb.streamdeck.";
    /// <summary>
    /// One dial tick changes brightness by 0.02 on its 0 to 1 scale: three ticks down give -0.06,
    /// two points of percent per tick.
    /// </summary>
    private const double DialStep = 0.02;

    private sealed record Key(string Action, JsonObject Settings, bool Dial);

    private readonly Dictionary<string, Key> _keys = new();
    /// <summary>
    /// Empty until the app first answers; see LoadPresetsAsync.
    /// </summary>
    private List<PresetSummary> _presets = [];

    public async Task OnMessage(JsonObject message)
    {
        var context = (string?)message["context"] ?? "";
        var action = ((string?)message["action"] ?? "").Replace(Prefix, "");
        var payload = message["payload"] as JsonObject;
        switch ((string?)message["event"])
        {
            case "willAppear" or "didReceiveSettings":
                lock (_keys)
                    _keys[context] = new Key(action, payload?["settings"]?.DeepClone() as JsonObject ?? new(), (string?)payload?["controller"] == "Encoder");
                // A key that appears while the app is offline tries once to fetch state, so it can
                // be drawn right away.
                if (!rgb.Online) await rgb.RefreshAsync();
                await RenderAsync(context);
                break;
            case "willDisappear":
                lock (_keys) _keys.Remove(context);
                break;
            case "keyDown":
                // An unknown context gives null settings, so a preset key then falls to the
                // default case and shows the alert.
                await RunAsync(context, action, Find(context)?.Settings);
                break;
            case "dialRotate":
                var ticks = (int?)payload?["ticks"] ?? 0;
                // Ticks are signed; on a non-brightness dial they step presets, so two ticks move
                // two presets forward.
                var ok = action == "brightness" ? await rgb.AdjustBrightnessAsync(ticks * DialStep) : await rgb.StepAsync(ticks);
                if (!ok) await SendAsync("showAlert", context);
                break;
            // A dial press or screen tap toggles power whatever the dial's action is.
            case "dialDown" or "touchTap":
                if (!await rgb.TogglePowerAsync()) await SendAsync("showAlert", context);
                break;
            case "propertyInspectorDidAppear":
                await LoadPresetsAsync();
                // The action is sent along so the list reaches that action's inspector; if presets
                // could not be loaded, the list is empty.
                await SendAsync("sendToPropertyInspector", context, new JsonObject
                {
                    ["presets"] = new JsonArray(_presets.Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name }).ToArray()),
                }, action);
                break;
            case "systemDidWakeUp":
                await rgb.RefreshAsync();
                break;
        }
    }

    private async Task RunAsync(string context, string action, JsonObject? settings)
    {
        // An unset or empty presetId and an unknown action both give false, so the key shows the
        // alert.
        var done = action switch
        {
            "preset" when (string?)settings?["presetId"] is { Length: > 0 } id => await rgb.ActivateAsync(id),
            "next" => await rgb.StepAsync(1),
            "previous" => await rgb.StepAsync(-1),
            "power" => await rgb.TogglePowerAsync(),
            "pause" => await rgb.TogglePauseAsync(),
            "shuffle" => await rgb.ShuffleAsync(),
            // A brightness key sets the level in its settings, in percent (full when unset).
            "brightness" => await rgb.SetBrightnessAsync(((double?)settings?["brightness"] ?? 100) / 100),
            _ => false,
        };
        await SendAsync(done ? "showOk" : "showAlert", context);
    }

    public async Task OnStateChanged(LightingState? state)
    {
        List<string> contexts;
        // Keys are copied under the lock and drawn outside it, since the drawing awaits.
        lock (_keys) contexts = _keys.Keys.ToList();
        foreach (var context in contexts) await RenderAsync(context);
    }

    private Key? Find(string context)
    {
        lock (_keys) return _keys.GetValueOrDefault(context);
    }

    private async Task RenderAsync(string context)
    {
        // A context removed after the state change was raised is skipped.
        if (Find(context) is not { } key) return;
        // Without state from the app, the key shows the alert instead of a drawing.
        if (rgb.State is not { } state)
        {
            await SendAsync("showAlert", context);
            return;
        }
        switch (key.Action)
        {
            case "preset":
                await LoadPresetsAsync();
                var id = (string?)key.Settings["presetId"];
                var preset = _presets.FirstOrDefault(p => p.Id == id);
                // An unset or unknown preset id draws one dark swatch and the title "Pick a
                // preset"; the key is highlighted only when its id is the active preset's.
                await SendAsync("setImage", context, new JsonObject { ["image"] = KeyImages.Preset(preset?.Swatch ?? ["#303040"], state.ActivePresetId == id, state.Enabled), ["target"] = 0 });
                await SendAsync("setTitle", context, new JsonObject { ["title"] = preset?.Name ?? "Pick a preset", ["target"] = 0 });
                break;
            // Must come before the plain "brightness" case: a dial gets a feedback value and
            // indicator, a key an image.
            case "brightness" when key.Dial:
                // Brightness 0.456 becomes 46, shown as "46 %".
                var percent = (int)Math.Round(state.Brightness * 100);
                await SendAsync("setFeedback", context, new JsonObject { ["value"] = $"{percent} %", ["indicator"] = percent });
                break;
            case "brightness":
                await SendAsync("setImage", context, new JsonObject { ["image"] = KeyImages.Brightness(state.Brightness, state.Enabled), ["target"] = 0 });
                break;
            case "power":
                // State 0 while lighting is on, 1 while it is off; pause uses 1 while paused.
                await SendAsync("setState", context, new JsonObject { ["state"] = state.Enabled ? 0 : 1 });
                break;
            case "pause":
                await SendAsync("setState", context, new JsonObject { ["state"] = state.Paused ? 1 : 0 });
                break;
            case "next" or "previous":
                await SendAsync("setTitle", context, new JsonObject { ["title"] = state.ActivePresetName ?? "", ["target"] = 0 });
                break;
        }
    }

    /// <summary>The preset list, for swatches and the picker; read once the app answers.</summary>
    private async Task LoadPresetsAsync()
    {
        // Once it holds any preset the list is never read again; an empty result or a failed read
        // is tried again on the next call.
        if (_presets.Count > 0) return;
        try { _presets = await rgb.GetPresetsAsync(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
    }

    private Task SendAsync(string @event, string context, JsonObject? payload = null, string? action = null)
    {
        var message = new JsonObject { ["event"] = @event, ["context"] = context };
        if (payload is not null) message["payload"] = payload;
        if (action is not null) message["action"] = Prefix + action;
        return deck.SendAsync(message);
    }
}
