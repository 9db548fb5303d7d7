using Microsoft.Extensions.Logging;

namespace MyRGB.Core.Devices;

/// <summary>How full a battery is, and whether it is taking power.</summary>
/// <param name="Estimated">
/// True when the figure was worked out from energy rather than reported.
/// Shown as such – a number nobody can tell is guessed invites suspicion of
/// every other number in the app, including the honest ones.
/// </param>
public sealed record BatteryStatus(int Percent, bool Charging, bool Estimated = false);

/// <summary>One battery, at one moment.</summary>
public sealed record BatteryReading(
    string HardwareKey, string Name, BatteryStatus? Status, DateTime ReadAt);

/// <summary>
/// Polls the <see cref="IBatteryProvider"/>s and publishes what they report.
///
/// Unlike <see cref="DeviceManager"/> this has no refresh button: batteries
/// move while the user watches, and a display that can be wrong needs to know
/// it has gone stale on its own. Devices appearing or disappearing is rare;
/// levels change continuously.
/// </summary>
public sealed class BatteryMonitor : IAsyncDisposable
{
    /// <summary>
    /// Levels are polled each minute, while the list of sources is rebuilt only every five minutes,
    /// because discovery costs more and rarely changes.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RediscoverInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long a reading is worth showing after the last good one.
    ///
    /// A mouse that switches to wired loses its reading for a poll or two
    /// while its pointer is re-enumerated, and blanking the window over a
    /// momentary timeout looks like the mouse going to sleep. Three minutes is
    /// past any reconnect, but short enough that a mouse put down for lunch
    /// shows no figure at all rather than a stale one.
    /// </summary>
    internal static readonly TimeSpan HoldReading = TimeSpan.FromMinutes(3);

    private readonly IReadOnlyList<IBatteryProvider> _providers;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _pollLock = new(1, 1);
    /// <summary>
    /// This holds one entry per hardware key, so a failing device is logged once rather than every
    /// minute.
    /// </summary>
    private readonly HashSet<string> _loggedFailures = [];
    private readonly Dictionary<string, BatteryReading> _lastGood =
        new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<IBatterySource> _sources = [];
    private DateTime _discoveredAt = DateTime.MinValue;
    private Task _loop = Task.CompletedTask;
    /// <summary>
    /// The whole dictionary is swapped in one volatile write, so readers on other threads always
    /// see a complete snapshot and never one being filled.
    /// </summary>
    private volatile IReadOnlyDictionary<string, BatteryReading> _readings =
        new Dictionary<string, BatteryReading>();

    public BatteryMonitor(
        IEnumerable<IBatteryProvider> providers,
        ILogger<BatteryMonitor>? log = null)
    {
        // The providers are copied, so later changes to the caller's sequence have no effect here.
        _providers = providers.ToList();
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<BatteryMonitor>.Instance;
    }

    /// <summary>The latest readings, keyed by hardware key.</summary>
    public IReadOnlyDictionary<string, BatteryReading> Readings => _readings;

    /// <summary>Fires when the set of readings changes – a level moved, or a battery appeared.</summary>
    public event EventHandler? Changed;

    public void Start() => _loop = Task.Run(() => RunAsync(_cts.Token));

    /// <summary>Re-discover now and poll immediately. Called when the window opens.</summary>
    public Task RefreshAsync()
    {
        // Setting the time to MinValue makes the next poll's interval check pass, forcing
        // discovery.
        _discoveredAt = DateTime.MinValue;
        return PollAsync(_cts.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await PollAsync(ct);
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollAsync(CancellationToken ct)
    {
        // A zero timeout means a poll that overlaps a running one is skipped rather than queued,
        // since the running poll already yields fresh readings.
        if (!await _pollLock.WaitAsync(0, ct)) return;
        try
        {
            // A provider can discover nothing when asked too early. Periodic
            // re-discovery picks such a device up without a window needing to
            // open first.
            if (DateTime.UtcNow - _discoveredAt > RediscoverInterval)
            {
                // Sources are rebuilt from every provider. A provider that throws contributes none
                // rather than aborting the rest.
                _sources = _providers.SelectMany(Discover).ToList();
                _discoveredAt = DateTime.UtcNow;
            }

            var next = new Dictionary<string, BatteryReading>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in _sources)
            {
                BatteryStatus? status = null;
                try { status = await source.ReadAsync(ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Failure is recorded as a null status, so the source still gets an entry
                    // below rather than disappearing.
                    if (_loggedFailures.Add(source.HardwareKey))
                        _log.LogWarning(ex, "Reading the battery of {Device} failed", source.Name);
                }

                // A failed read still yields a reading carrying a null status, and that null
                // reaches Readings once the hold expires or if no good reading was ever seen.
                var reading = new BatteryReading(source.HardwareKey, source.Name, status, DateTime.UtcNow);
                if (status is not null)
                {
                    // Only successful reads refresh the held reading, so the hold window runs from
                    // the last good answer.
                    _lastGood[source.HardwareKey] = reading;
                }
                else if (_lastGood.TryGetValue(source.HardwareKey, out var held)
                         && reading.ReadAt - held.ReadAt < HoldReading)
                {
                    // A reconnect rather than an answer: the device is still
                    // there, its pointer is just re-enumerating.
                    reading = held;
                }

                next[source.HardwareKey] = reading;
            }

            // Status is a record, so != compares values. A reading whose only change is its time
            // does not raise Changed.
            var changed = next.Count != _readings.Count
                          || next.Any(kv => !_readings.TryGetValue(kv.Key, out var old) || old.Status != kv.Value.Status);
            _readings = next;

            // Changed is raised on the polling thread, after the new snapshot is published.
            if (changed) Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) { }
        finally { _pollLock.Release(); }
    }

    private IEnumerable<IBatterySource> Discover(IBatteryProvider provider)
    {
        try { return provider.Discover(); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Battery discovery failed in {Provider}", provider.GetType().Name);
            return [];
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Any exception from the loop is swallowed so disposal completes.
        try { await _loop; } catch { }
        _cts.Dispose();
    }
}
