using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MyRGB.Core.Sensors;

/// <summary>
/// Samples the underlying source once a second on a background thread, keeps a five
/// minute history for the graphs, and drives the fans.
///
/// The hardware is only ever touched here, once a second, so two consumers, say the
/// dashboard and a drawer, share one read per tick rather than each hammering the
/// hardware; <see cref="Updated"/> then tells each of them a tick happened. The
/// <see cref="ISensorSource"/> itself is single-threaded, and this is what makes it
/// safe to have more than one consumer at all.
/// </summary>
public sealed class SensorHub : IDisposable
{
    public const int HistoryLength = 300;

    private readonly ISensorSource _source;
    private readonly FanController _fans = new();
    private readonly ILogger _log;

    private readonly object _gate = new();
    private readonly Dictionary<string, float[]> _history = new(StringComparer.OrdinalIgnoreCase);
    private int _ticks;
    private Thread? _thread;
    private volatile bool _running;

    private IReadOnlyList<SensorReading> _latest = Array.Empty<SensorReading>();
    private Dictionary<string, double?> _byKey = new(StringComparer.OrdinalIgnoreCase);

    public SensorHub(ISensorSource source, ILogger? log = null)
    {
        _source = source;
        _log = log ?? NullLogger.Instance;
    }

    private volatile IReadOnlyDictionary<string, FanSetting> _settings = new Dictionary<string, FanSetting>();

    /// <summary>What each fan is currently being asked for, so the UI and a drawer
    /// can show the real figure. Empty before the first tick and while control is
    /// off.</summary>
    public IReadOnlyDictionary<string, double> FanTargets { get; private set; } = new Dictionary<string, double>();

    /// <summary>Raised after every tick with clean data: the new readings are fully
    /// formed by the time the event is raised. The polling thread raises it, so a
    /// listener that is not thread-safe must marshal the call.</summary>
    public event Action? Updated;

    public IReadOnlyList<SensorReading> Latest
    {
        get { lock (_gate) { return _latest; } }
    }

    public IReadOnlyList<IFanChannel> Fans => _source.Fans;

    public int Ticks => _ticks;

    /// <summary>The current value for a fan's RPM key or a sensor key, or null when
    /// the sensor is not there.</summary>
    public double? Get(string key)
    {
        lock (_gate)
        {
            return _byKey.GetValueOrDefault(key);
        }
    }

    /// <summary>The recent history of one sensor or one fan, oldest first,
    /// <see cref="HistoryLength"/> long at most. Empty when there is nothing yet.</summary>
    public float[] History(string idOrKey)
    {
        lock (_gate)
        {
            if (!_history.TryGetValue(idOrKey, out var ring))
            {
                return Array.Empty<float>();
            }

            // Every ring shares the one _ticks counter. A key that first appeared late returns NaN
            // for the ticks before it existed, because new rings are filled with NaN.
            var count = Math.Min(_ticks, HistoryLength);
            var next = _ticks % HistoryLength;
            var result = new float[count];
            for (var i = 0; i < count; i++)
            {
                // The ring is read back oldest first. For example, after 305 ticks next is 5 and
                // count is 300, so reading starts at slot 5 and wraps round to slot 4. Adding
                // HistoryLength keeps the index from going negative.
                result[i] = ring[(next - count + i + HistoryLength) % HistoryLength];
            }

            return result;
        }
    }

    /// <summary>The per-fan settings the next ticks drive the hardware from, keyed
    /// by channel id. Replaces the whole set; fans without one are left alone.
    /// Applied on the next tick.</summary>
    public void SetFanSettings(IEnumerable<FanSetting> settings)
        => _settings = settings.ToDictionary(s => s.FanId, StringComparer.OrdinalIgnoreCase);

    public void Start()
    {
        // Calling Start again while running does nothing, so only one polling thread ever exists.
        if (_running)
        {
            return;
        }

        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "MyRGB sensors" };
        _thread.Start();
    }

    /// <summary>One read and, when there are any fans, one pass of the fan
    /// controller. Public so a test can drive the hub deterministically without a
    /// background thread, a clock and real time passing; production drives it
    /// from the polling thread instead.</summary>
    public void Poll()
    {
        IReadOnlyList<SensorReading> latest;
        try
        {
            latest = _source.Read();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Reading sensors failed");
            // A failed read leaves the last readings, history and tick count as they were. The
            // fans are not driven on this tick.
            return;
        }

        // One number for "how hot is the machine", for anyone who wants a single
        // headline figure. It is a reading like any other, so history and settings
        // just work.
        var temps = latest.Where(r => r.Kind == SensorKind.Temperature && r.Value.HasValue)
            .Select(r => r.Value!.Value).ToList();
        if (temps.Count > 0)
        {
            // The average is added before the lock, so it is stored and recorded like any other
            // reading. It is left out when no temperature has a value, so it never averages an
            // empty list.
            latest = [.. latest, new SensorReading(
                "myrgb/avg/temp", SensorCategory.Other, "All sensors", "Average temperature",
                SensorKind.Temperature, temps.Average(), SensorKeys.AvgTemp)];
        }

        lock (_gate)
        {
            // The slot is taken from _ticks before it is incremented, inside the lock. This way
            // History never sees a slot that is only half written.
            var slot = _ticks % HistoryLength;
            var byKey = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
            // Every ring's slot is cleared first, so a sensor that stopped reporting reads NaN for
            // this tick rather than what it held 300 ticks ago.
            foreach (var ring in _history.Values) ring[slot] = float.NaN;
            foreach (var reading in latest)
            {
                // A reading is recorded under both its id and its key, so History accepts either.
                // A reading with a null value stores NaN, which keeps its place in time.
                Record(reading.Id, slot, reading.Value);
                if (reading.Key is { } key)
                {
                    byKey[key] = reading.Value;
                    Record(key, slot, reading.Value);
                }
            }

            _latest = latest;
            _byKey = byKey;
            _ticks++;
        }

        try
        {
            // Fans are applied after the lock is released, because Get takes the same lock for
            // each lookup. A failure here is logged and does not skip Updated.
            _fans.Apply(_source.Fans, _settings, Get);
            FanTargets = _fans.Targets;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Driving fans failed");
        }

        try
        {
            Updated?.Invoke();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sensor listener failed");
        }
    }

    private void Record(string id, int slot, double? value)
    {
        if (!_history.TryGetValue(id, out var ring))
        {
            _history[id] = ring = new float[HistoryLength];
            Array.Fill(ring, float.NaN);
        }

        ring[slot] = value is { } v ? (float)v : float.NaN;
    }

    /// <summary>The one thread that touches the hardware, once a second.</summary>
    private void Run()
    {
        while (_running)
        {
            var started = DateTime.UtcNow;
            Poll();

            // The time spent polling is taken off the sleep, so ticks stay about one second apart.
            // If a poll runs past a second, the next one starts straight away.
            var wait = TimeSpan.FromSeconds(1) - (DateTime.UtcNow - started);
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
        }
    }

    public void Dispose()
    {
        _running = false;
        // The wait is capped at three seconds. After that the fans are reset even if a poll may
        // still be running.
        _thread?.Join(TimeSpan.FromSeconds(3));

        // Give the motherboard its fans back. Without this, closing the app would
        // leave whatever speed it last asked for, running with nobody watching it.
        try
        {
            _fans.ResetAll(_source.Fans);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Handing fans back failed");
        }

        _source.Dispose();
    }
}
