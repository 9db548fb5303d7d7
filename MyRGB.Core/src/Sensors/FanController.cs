namespace MyRGB.Core.Sensors;

/// <summary>
/// Decides how fast each controllable fan should run and, when the owner tells it
/// to, asks the kernel for that speed. This is <b>the</b> place that writes fan
/// speeds; service policy, the UI and the tray are all views over what it says.
///
/// It writes only when a wanted value actually changes, and writes it again every
/// ten seconds even when it has not. Re-asserting the target is what keeps a fan
/// under control; asserting less often would let the kernel win and the curve
/// would look as if it were misbehaving.
/// </summary>
public sealed class FanController
{
    /// <summary>Off is off. Setting a speed always asks the kernel for manual
    /// control first, so the value sticks.</summary>
    public const double Floor = 0;

    /// <summary>The whole-machine guard: while the watched temperature is at or
    /// above this, every wanted fan overrides its curve to full speed. Compared
    /// unrounded, so 84.6 °C does not slip through.</summary>
    public const double EmergencyTemp = 85;

    /// <summary>A drop bigger than this from the current target skips the dwell:
    /// an emergency override exiting should not wait on the hysteresis window.</summary>
    public const double HysteresisDeepDrop = 15;

    /// <summary>The last value written to each fan and when, by fan id. Skips the
    /// write when the value has not moved, and forces a fresh write once a fan's
    /// <see cref="Refresh"/> has elapsed, even when nothing has changed.</summary>
    private readonly Dictionary<string, (double Percent, DateTime At)> _driven = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>When each dropping fan first asked to slow down; the slowdown is
    /// held back until <see cref="Hysteresis"/> passes, or a deep drop makes it
    /// urgent.</summary>
    private readonly Dictionary<string, DateTime> _coolingSince = new(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan Refresh = TimeSpan.FromSeconds(10);

    /// <summary>Anti-flap window for speed <b>decreases</b>; ramp-ups are instant.
    /// A fan spinning up for a sub-second spike should not chase it down.</summary>
    public TimeSpan Hysteresis { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>What each fan is currently being asked for, by fan id; fans whose
    /// sensor is missing or whose control is off are simply absent.</summary>
    public IReadOnlyDictionary<string, double> Targets =>
        _driven.ToDictionary(p => p.Key, p => p.Value.Percent, StringComparer.OrdinalIgnoreCase);

    /// <summary>The speed one fan wants right now, from its settings and the
    /// current readings, or <c>null</c> when control is off for it, its sensor has
    /// no reading, or it cannot be driven. <paramref name="guardKey"/> is the
    /// chip's temperature, the one the whole machine is protected by: while it is
    /// <see cref="EmergencyTemp"/> or above, every fan goes to full speed, whatever
    /// its own curve says. Evaluated in the unrounded domain on both sides.</summary>
    public static double? Target(FanSetting? setting, Func<string, double?> read, string guardKey)
    {
        if (setting is null || setting.Mode == FanMode.Auto)
        {
            return null;
        }

        if (read(guardKey) is { } guard && guard >= EmergencyTemp)
        {
            return 100;
        }

        double percent;
        if (setting.Mode == FanMode.Fixed)
        {
            percent = setting.FixedPercent;
        }

        else if (read(setting.SensorKey) is { } temp)
        {
            if (temp >= EmergencyTemp)
            {
                return 100;
            }

            percent = FanCurve.Evaluate(setting.Points, temp);
        }

        else
        {
            return null;
        }

        return Math.Clamp(percent, Floor, 100);
    }

    /// <inheritdoc cref="Apply(IReadOnlyList{IFanChannel}, IReadOnlyDictionary{string, FanSetting}, Func{string, double?}, DateTime)"/>
    public void Apply(IReadOnlyList<IFanChannel> fans, IReadOnlyDictionary<string, FanSetting> settings, Func<string, double?> read)
        => Apply(fans, settings, read, DateTime.UtcNow);

    /// <summary>One pass; called once a second by the sensor hub. Use
    /// <see cref="ResetAll"/> instead when a fan should be handed straight back to
    /// motherboard control.</summary>
    public void Apply(IReadOnlyList<IFanChannel> fans, IReadOnlyDictionary<string, FanSetting> settings, Func<string, double?> read, DateTime now)
    {
        foreach (var fan in fans)
        {
            if (Target(settings.GetValueOrDefault(fan.Id), read, fan.GuardKey) is not { } percent)
            {
                // Reset is called only for fans this controller has written to. A fan it never
                // drove is never touched.
                if (_driven.Remove(fan.Id))
                {
                    // Control was taken off or the sensor went away: put the
                    // motherboard back in charge rather than leaving a stale value.
                    Try(fan.Reset);
                }

                _coolingSince.Remove(fan.Id);
                continue;
            }

            // Only a drop of more than half a point counts as slowing down. Smaller dips fall
            // through to the write check below, where anything under one point is skipped anyway.
            if (_driven.TryGetValue(fan.Id, out var current) && percent < current.Percent - 0.5)
            {
                // The first request to slow down starts the clock at now. For example, with an 8 s
                // window, a fan at 60 asked for 50 is held until 8 s after it first asked, but a
                // request for 40 is a drop of 20, more than 15, so it goes through at once.
                var since = _coolingSince.TryGetValue(fan.Id, out var s) ? s : now;
                if (now - since < Hysteresis && current.Percent - percent < HysteresisDeepDrop)
                {
                    // The curve wants less, but not by enough to wait for. The
                    // dwell clock keeps running from the original request, so a
                    // wanting-to-go-down stream cannot reset the timer forever.
                    _coolingSince[fan.Id] = since;
                    continue;
                }
            }

            _coolingSince.Remove(fan.Id);
            // The write is skipped only when the value moved by less than one point and the last
            // write is under ten seconds old. So a steady target is still written again every ten
            // seconds.
            if (_driven.TryGetValue(fan.Id, out var mine) && Math.Abs(mine.Percent - percent) < 1 && now - mine.At < Refresh)
            {
                continue;
            }

            Try(() => fan.Set(percent));
            // The value is recorded even when Set threw. The refresh timer then retries it on the
            // next ten second write, not on every tick.
            _driven[fan.Id] = (percent, now);
        }
    }

    public void ResetAll(IReadOnlyList<IFanChannel> fans)
    {
        // Only fans with a recorded write are reset. Both maps are then cleared, so the next Apply
        // starts fresh and writes every target without any dwell.
        foreach (var fan in fans.Where(f => _driven.ContainsKey(f.Id)))
        {
            Try(fan.Reset);
        }

        _driven.Clear();
        _coolingSince.Clear();
    }

    /// <summary>A bad fan must not stop the other fans, and a failed write is
    /// recovered from on the next cycle, so nothing is gained by throwing.</summary>
    private static void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception)
        {
            // Recovered on the next cycle; nothing useful to do here.
        }
    }
}
