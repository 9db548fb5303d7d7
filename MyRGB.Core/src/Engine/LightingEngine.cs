using System.Diagnostics;
using MyRGB.Core.Devices;
using MyRGB.Core.Effects;
using MyRGB.Core.Layout;
using MyRGB.Core.Presets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MyRGB.Core.Engine;

/// <summary>
/// The effect-to-LED pipeline: a fixed-rate loop reads the clock, renders
/// each effect group into a buffer, maps buffer entries onto every device's LEDs, and pushes only
/// devices whose colors changed.
/// </summary>
public sealed class LightingEngine : IDisposable
{
    /// <summary>Identical frames are still resent at least this often.</summary>
    private const double KeepAliveSeconds = 1.0;

    /// <summary>Previews are published at roughly 30 frames a second, whatever the engine's rate.</summary>
    private const double PreviewInterval = 1.0 / 30.0;

    private readonly DeviceManager _devices;
    private readonly EffectRegistry _effects;
    private readonly CanvasLayout _layout;
    private readonly ILogger _log;

    // Written by the owner's thread, read per frame by the render thread.
    private volatile Preset? _preset;

    private Thread? _thread;
    private volatile bool _running;
    private volatile bool _paused;
    private volatile FlashRequest? _flash;

    /// <summary>Serializes rebuilds triggered by device and layout changes and explicit calls.</summary>
    private readonly object _rebuildGate = new();

    // Read once per frame; the render thread never locks.
    private volatile RenderPlan _plan = RenderPlan.Empty;

    /// <summary>
    /// A timed highlight: pulse the named devices (null means every one) over
    /// their own color. Devices that are off are lit for the duration too.
    /// </summary>
    internal sealed record FlashRequest(IReadOnlySet<string>? DeviceIds, Rgb Color, long Start, long Until)
    {
        public bool Includes(string deviceId) => DeviceIds is null || DeviceIds.Contains(deviceId);
    }

    private volatile IReadOnlySet<string> _excluded = new HashSet<string>();
    private volatile bool _enabled = true;
    private volatile int _fps = 30;
    private double _brightness = 1.0;

    public LightingEngine(DeviceManager devices, EffectRegistry effects, CanvasLayout layout, ILogger<LightingEngine>? log = null)
    {
        _devices = devices;
        _effects = effects;
        _layout = layout;
        _log = log ?? NullLogger<LightingEngine>.Instance;

        // Device and layout changes keep running effects so animations do not restart.
        _devices.DevicesChanged += OnSourcesChanged;
        _layout.Changed += OnSourcesChanged;
    }

    private void OnSourcesChanged(object? sender, EventArgs e) => Rebuild(keepEffects: true);

    /// <summary>Published on the render thread, roughly every 33 ms, with independent copies.</summary>
    public event Action<FrameSnapshot>? FrameRendered;

    public Preset? ActivePreset => _preset;
    public int Fps { get => _fps; set => _fps = Math.Clamp(value, 5, 120); }

    /// <summary>0..1; the whole-product brightness slider. 1.0 is a true no-op.</summary>
    public double Brightness { get => Volatile.Read(ref _brightness); set => Volatile.Write(ref _brightness, Math.Clamp(value, 0, 1)); }
    public bool Enabled { get => _enabled; set => _enabled = value; }

    /// <summary>Changing presets is a rebuild, not a transition.</summary>
    public void Activate(Preset? preset)
    {
        _preset = preset;
        Rebuild(keepEffects: false);
    }

    /// <summary>Freezes the phase accumulation while the machine is asleep, so animations resume where they were.</summary>
    public bool Paused { get => _paused; set => _paused = value; }

    /// <summary>
    /// Pulse the given devices over their color for <paramref name="duration"/>. A later call
    /// replaces it.
    /// </summary>
    public void Flash(IEnumerable<string>? deviceIds, Rgb color, TimeSpan duration)
    {
        // A null list means every device; ids are compared ignoring case.
        var ids = deviceIds is null ? null : new HashSet<string>(deviceIds, StringComparer.OrdinalIgnoreCase);
        _flash = new FlashRequest(ids, color, Environment.TickCount64, Environment.TickCount64 + (long)duration.TotalMilliseconds);
    }

    public void StopFlash() => _flash = null;

    public bool Flashing => _flash is { } f && Environment.TickCount64 < f.Until;

    /// <summary>Devices left out of the render plan entirely.</summary>
    public IReadOnlySet<string> ExcludedDevices
    {
        get => _excluded;
        set
        {
            // Copied into a case-insensitive set so later changes to the caller's set have no
            // effect.
            _excluded = new HashSet<string>(value, StringComparer.OrdinalIgnoreCase);
            Rebuild(keepEffects: true);
        }
    }

    /// <summary>
    /// Per-device tweaks applied live for the Advanced sliders, without recreating the effect of the
    /// group keyed by <paramref name="deviceId"/> (null or empty for the preset's shared group).
    /// </summary>
    public void UpdateLiveSettings(string deviceId, EffectSettings settings)
    {
        // The shared group's key is "", so null and empty both select it. The settings are bound
        // into the running effect rather than recreating it.
        var group = _plan.Groups.FirstOrDefault(g => g.Key == (deviceId ?? ""));
        if (group is null) return;
        var definition = _effects.Find(group.EffectId);
        if (definition is not null) group.Effect.Settings = definition.Bind(settings);
    }

    public void Start()
    {
        if (_running) return;
        _running = true;
        Rebuild(keepEffects: true); // start with whatever preset was activated before Start
        _thread = new Thread(Run) { IsBackground = true, Name = "MyRGB render", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        // Stop waits at most two seconds for the loop to finish.
        _thread?.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    public void Dispose()
    {
        Stop();
        _devices.DevicesChanged -= OnSourcesChanged;
        _layout.Changed -= OnSourcesChanged;
    }

    private void Rebuild(bool keepEffects)
    {
        lock (_rebuildGate)
        {
            try
            {
                var excluded = _excluded;
                // Devices without LEDs are left out of the plan like excluded ones.
                var devices = _devices.Devices.Where(d => !excluded.Contains(d.Id) && d.Leds.Count > 0).ToList();
                _plan = RenderPlan.Build(devices, _preset, _effects, _layout, _plan, keepEffects);
            }
            catch (Exception ex)
            {
                // When building fails, the previous plan stays in place.
                _log.LogError(ex, "Building the render plan failed");
            }
        }
    }

    private void Run()
    {
        // The frame sleeps below must be honored precisely, not rounded to the scheduler's 15.6 ms.
        using var highResolutionTimer = HighResolutionTimer.Begin();
        var clock = Stopwatch.StartNew();
        double lastTick = 0;
        double nextPreview = 0;
        double time = 0;
        int faults = 0;
        while (_running)
        {
            double now = clock.Elapsed.TotalSeconds;
            // Caps a frame's step at 0.25 s, so a stall or a long sleep advances animations by at
            // most a quarter second instead of jumping.
            double dt = Math.Clamp(now - lastTick, 0, 0.25);
            lastTick = now;

            // A zero step keeps time still, while previews and pushes continue.
            if (_paused) dt = 0; // frozen phases across sleep

            time += dt;
            // The plan is read once so the whole frame and its preview use one plan, even if a
            // rebuild swaps it mid-frame.
            var plan = _plan;

            // A bad effect or device must not take the whole lighting engine down.
            try
            {
                plan.Render(new FrameContext(time, dt), now, _enabled, Brightness, CurrentFlash(), _log);
                faults = 0;
            }
            catch (Exception ex)
            {
                // Logs the first failure of a run, then every 300th consecutive one; at 30 fps
                // that is about every 10 s. A successful frame resets the count.
                if (faults++ % 300 == 0) _log.LogError(ex, "Frame failed");
            }

            // ~30 fps regardless of the hardware rate; the handler gets independent copies for the UI to paint.
            var preview = FrameRendered;
            if (preview is not null && now >= nextPreview)
            {
                nextPreview = now + PreviewInterval;
                try
                {
                    // Each device buffer is cloned because the engine keeps rewriting the same
                    // arrays on later frames.
                    preview(new FrameSnapshot(plan.Devices, plan.Colors.Select(c => (Rgb[])c.Clone()).ToArray()));
                }
                catch (Exception ex) { _log.LogWarning(ex, "Preview listener failed"); }
            }

            // Subtracts the time this frame already took. At 60 fps the budget is 16.7 ms, so a 5
            // ms frame sleeps about 11.7 ms, and an overrun frame does not sleep at all.
            var remaining = 1.0 / _fps - (clock.Elapsed.TotalSeconds - now);
            if (remaining > 0) Thread.Sleep(TimeSpan.FromSeconds(remaining));
        }
    }

    /// <summary>Runs one frame on the calling thread; for tests. <paramref name="time"/> drives the effects.</summary>
    internal void RenderFrame(RenderPlan plan, double time, double dt) =>
        plan.Render(new FrameContext(time, dt), time, _enabled, Brightness, CurrentFlash(), _log);

    /// <summary>
    /// The flash's current level as a 2 Hz sine between a floor and full: never fully off while
    /// active, so it reads as a pulse rather than an on/off blink.
    /// </summary>
    private (FlashRequest Request, double Level)? CurrentFlash()
    {
        var f = _flash;
        if (f is null) return null;
        var now = Environment.TickCount64;
        // An expired request is cleared here on the render thread, so Flashing and later frames
        // see it gone without another call.
        if (now >= f.Until) { Interlocked.CompareExchange(ref _flash, null, f); return null; }
        // Milliseconds since the start, times 2 Hz, times 2π. At 0 ms the phase is 0 (level 1.0),
        // at 250 ms it is π (level 0.25), and at 500 ms it is 2π (back to 1.0).
        var phase = (now - f.Start) / 1000.0 * 2.0 * 2 * Math.PI; // 2 Hz
        // Maps cos -1..1 onto 0.25..1, so an active flash never drops below a quarter of its
        // color.
        return (f, 0.25 + 0.75 * (0.5 + 0.5 * Math.Cos(phase)));  // 0.25..1, starting bright
    }

    /// <summary>
    /// The immutable result of resolving a preset against the current devices, layout and effects:
    /// each device's color buffer, which get skipped, and the groups to render. Preset switching
    /// swaps one reference.
    /// </summary>
    internal sealed class RenderPlan
    {
        public static readonly RenderPlan Empty = new([], [], [], [], []);

        private RenderPlan(IRgbDevice[] devices, Rgb[][] colors, bool[] off, DeviceOutput[] outputs, Group[] groups)
        {
            Devices = devices;
            Colors = colors;
            Off = off;
            Outputs = outputs;
            Groups = groups;
        }

        public IRgbDevice[] Devices { get; }
        public Rgb[][] Colors { get; }
        public bool[] Off { get; }
        public DeviceOutput[] Outputs { get; }
        public Group[] Groups { get; }

        public static RenderPlan Build(IReadOnlyList<IRgbDevice> devices, Preset? preset, EffectRegistry effects,
            CanvasLayout layout, RenderPlan? previous, bool keepEffects)
        {
            // With no preset or no devices the plan is Empty, so nothing is rendered or pushed.
            if (preset is null || devices.Count == 0) return Empty;
            var overrides = preset.Overrides.ToDictionary(o => o.DeviceId, StringComparer.OrdinalIgnoreCase);

            var colors = new Rgb[devices.Count][];
            var off = new bool[devices.Count];
            var outputs = new DeviceOutput[devices.Count];
            var buckets = new Dictionary<string, (string EffectId, Dictionary<string, string> Settings, List<(int Device, LedPoint[] Points)> Targets)>();

            for (var i = 0; i < devices.Count; i++)
            {
                var device = devices[i];
                colors[i] = new Rgb[device.Leds.Count];
                // Outputs are matched to the previous plan by device reference, so a rebuild keeps
                // the last sent vector, keep-alive time and in-flight write. Without this every
                // rebuild would resend at once and could start a second write while one is still
                // out.
                var index = previous is null ? -1 : Array.IndexOf(previous.Devices, device);
                // A new output starts with its last send at negative infinity, so its first frame
                // is always sent.
                outputs[i] = index >= 0 ? previous!.Outputs[index] : new DeviceOutput(device.Leds.Count);

                var groupKey = "";
                var effectId = preset.EffectId;
                var settings = preset.Settings;
                if (overrides.TryGetValue(device.Id, out var ov))
                {
                    // Devices switched off get a buffer and an output but join no group; Render
                    // fills them black unless a flash includes them.
                    if (ov.Off) { off[i] = true; continue; }
                    // An override naming an unknown effect is ignored, and the device falls back
                    // to the preset's shared group.
                    if (ov.EffectId is { } oe && effects.Find(oe) is not null) { groupKey = device.Id; effectId = oe; settings = ov.Settings; }
                }

                var placement = layout.GetOrCreate(device);
                var turned = placement.Turns(device.Leds);
                var points = device.Leds.Select(l =>
                {
                    var (col, row) = placement.Map(l, turned);
                    return new LedPoint((float)col, (float)row) { LocalX = turned ? l.Y : l.X, LocalY = turned ? l.X : l.Y };
                }).ToArray();

                if (!buckets.TryGetValue(groupKey, out var bucket))
                    buckets[groupKey] = bucket = (effectId, settings, []);
                bucket.Targets.Add((i, points));
            }

            var groups = new List<Group>();
            foreach (var (key, bucket) in buckets)
            {
                var definition = effects.Find(bucket.EffectId);
                // A group whose effect cannot be found is dropped; its devices are still pushed,
                // but no effect writes to their buffers.
                if (definition is null) continue;
                // An effect instance is reused only when both the group key and the effect id
                // match, so animation state carries across device and layout changes. Activate
                // asks for no effects to be kept, so a new preset always gets fresh effects.
                var prev = keepEffects ? previous?.Groups.FirstOrDefault(g => g.Key == key && g.EffectId == bucket.EffectId) : null;
                var effect = prev?.Effect ?? definition.Create(new EffectSettings(bucket.Settings));
                groups.Add(new Group(key, bucket.EffectId, effect, bucket.Targets));
            }

            return new RenderPlan(devices.ToArray(), colors, off, outputs, groups.ToArray());
        }

        public void Render(in FrameContext frame, bool enabled, double brightness, ILogger log) =>
            Render(frame, frame.Time, enabled, brightness, null, log);

        /// <param name="now">Seconds on the caller's timeline, for skips and keep-alives; not the effects' clock.</param>
        public void Render(in FrameContext frame, double now, bool enabled, double brightness,
            (FlashRequest Request, double Level)? flash, ILogger log)
        {
            if (enabled)
            {
                foreach (var group in Groups)
                {
                    group.Effect.Render(frame, group.Points, group.Buffer);
                    for (var t = 0; t < group.Targets.Length; t++)
                        Colors[group.Targets[t].Device][group.Targets[t].Led] = group.Buffer[t];
                }
            }

            for (var d = 0; d < Devices.Length; d++)
            {
                var colors = Colors[d];
                if (flash is { } f && f.Request.Includes(Devices[d].Id))
                {
                    // The flash overrides Enabled, Off and brightness, so a device that is dark
                    // still lights for the highlight.
                    Array.Fill(colors, f.Request.Color.Scale(f.Level));
                }
                else
                {
                    // Buffers keep the last colors effects wrote, so a disabled engine or an off
                    // device must be blacked out on every frame.
                    if (!enabled || Off[d] || brightness <= 0) Array.Fill(colors, Rgb.Black);
                    else if (brightness < 0.999) for (var l = 0; l < colors.Length; l++) colors[l] = colors[l].Scale(brightness);
                }

                Outputs[d].Push(Devices[d], colors, now, log);
            }
        }
    }

    /// <summary>One effect instance driving every LED that ends up under one preset (or one device's override).</summary>
    internal sealed class Group
    {
        public Group(string key, string effectId, Effect effect, List<(int Device, LedPoint[] Points)> devices)
        {
            Key = key;
            EffectId = effectId;
            Effect = effect;
            Points = devices.SelectMany(d => d.Points).ToArray();
            // Two devices with 3 and 2 LEDs give targets (0,0),(0,1),(0,2),(1,0),(1,1), in the
            // same order as Points.
            Targets = devices.SelectMany(d => Enumerable.Range(0, d.Points.Length).Select(led => (d.Device, led))).ToArray();
            Buffer = new Rgb[Points.Length];
        }

        public string Key { get; }
        public string EffectId { get; }
        public Effect Effect { get; }
        public LedPoint[] Points { get; }
        public (int Device, int Led)[] Targets { get; }
        public Rgb[] Buffer { get; }
    }

    /// <summary>One device's push state: the last vector sent and when, and the send in flight.</summary>
    internal sealed class DeviceOutput
    {
        private readonly Rgb[] _sent;
        private double _sentAt;
        private Task? _inflight;
        private bool _loggedFailure;

        public DeviceOutput(int ledCount)
        {
            _sent = new Rgb[ledCount];
            _sentAt = double.NegativeInfinity;
        }

        public void Push(IRgbDevice device, Rgb[] colors, double now, ILogger log)
        {
            // Skip if a write is still out: devices that block on replies stall the render thread.
            if (_inflight is { IsCompleted: false }) return;
            // Each output logs a write failure only once, whether the failure was thrown or came
            // from the task.
            if (_inflight is { IsFaulted: true } && !_loggedFailure)
            {
                _loggedFailure = true;
                log.LogWarning(_inflight.Exception, "Writing to {Device} failed", device.Name);
            }

            // Skip identical vectors, but refresh them once the keep-alive interval has passed.
            if (colors.AsSpan().SequenceEqual(_sent) && now - _sentAt < KeepAliveSeconds) return;

            // The device is given _sent rather than the frame buffer, because the frame buffer is
            // overwritten on the next frame. _sent is only overwritten once the previous write has
            // completed.
            colors.CopyTo(_sent, 0);
            _sentAt = now;
            try
            {
                var task = device.ApplyAsync(_sent);
                // A write that finished synchronously is not kept; only pending or faulted writes
                // are held for the next push to inspect.
                _inflight = task.IsCompletedSuccessfully ? null : task.AsTask();
            }
            catch (Exception ex)
            {
                if (!_loggedFailure) log.LogWarning(ex, "Writing to {Device} failed", device.Name);
                _loggedFailure = true;
            }
        }
    }
}
