using MyRGB.Core.Devices;

namespace MyRGB.Core.Layout;

/// <summary>Positions of devices on the unified canvas.</summary>
/// <remarks>Built at runtime from whatever devices are found. The user can move any device; <see cref="Tidy"/> pushes
/// apart devices that overlap one another, keeping them inside the canvas.</remarks>
public sealed class CanvasLayout
{
    /// <summary>
    /// Width-to-height ratio of the canvas; Tidy multiplies X overlaps by it so both axes compare
    /// in the same screen units.
    /// </summary>
    public const double Aspect = 16d / 9d;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by device id, ignoring case, so ids differing only in case share one placement.
    /// </summary>
    private readonly Dictionary<string, DevicePlacement> _placements = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembers each detected device's type so GetOrCreate can count same-kind devices already
    /// placed.
    /// </summary>
    private readonly Dictionary<string, DeviceType> _types = new(StringComparer.OrdinalIgnoreCase);
    public event EventHandler? Changed;

    public CanvasLayout(IEnumerable<DevicePlacement>? saved = null)
    {
        foreach (var p in saved ?? [])
        {
            _placements[p.DeviceId] = p;
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads change
    /// the layout.
    /// </summary>
    public IReadOnlyList<DevicePlacement> Placements { get { lock (_gate) { return _placements.Values.ToList(); } } }

    /// <summary>Finds a place for a device that was just detected: its saved one, one next to the others of the same kind,
    /// or a spot in the room.</summary>
    public DevicePlacement GetOrCreate(IRgbDevice device)
    {
        lock (_gate)
        {
            _types[device.Id] = device.Type;
            if (_placements.TryGetValue(device.Id, out var existing))
            {
                return existing;
            }
            // Counts only other devices of this type that already hold a placement, so the first
            // of a kind gets offset 0, the second 1, and so on.
            var others = _types.Count(t => t.Value == device.Type && t.Key != device.Id && _placements.ContainsKey(t.Key));
            var fresh = DefaultFor(device, others);
            _placements[device.Id] = fresh;
            return fresh;
        }
    }

    public void Set(DevicePlacement placement)
    {
        lock (_gate)
        {
            // Clamped on the way in, so stored placements stay at least 0.02 wide and inside the
            // unit canvas.
            _placements[placement.DeviceId] = Clamp(placement);
        }
        // Raised outside the lock so handlers can call back into the layout without deadlocking.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pushes apart anything that ended up on top of another, leaving spaced ones alone. Returns how many were moved.</summary>
    public int Tidy(IEnumerable<string> deviceIds)
    {
        int moved;
        lock (_gate)
        {
            // Ids without a placement are dropped; unknown ids are ignored rather than failing.
            var ids = deviceIds.Where(_placements.ContainsKey).ToList();
            var original = ids.ToDictionary(id => id, id => _placements[id], StringComparer.OrdinalIgnoreCase);
            // Capped at 60 passes, because pushing one pair apart can create new overlaps;
            // leftover overlaps may remain after the cap.
            for (int pass = 0; pass < 60; pass++)
            {
                bool overlapped = false;
                for (int i = 0; i < ids.Count; i++)
                {
                    for (int j = i + 1; j < ids.Count; j++)
                    {
                        var a = _placements[ids[i]];
                        var b = _placements[ids[j]];
                        const double margin = 0.012;
                        // Overlap plus margin is the distance needed to separate the pair with a
                        // 0.012 gap; touching edges still count as overlapping.
                        double ox = Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X) + margin;
                        double oy = Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y) + margin;
                        if (ox <= 0 || oy <= 0)
                        {
                            continue;
                        }
                        overlapped = true;
                        // Push along whichever axis takes the smaller move. X is measured on a 16:9 screen, so weight it by the aspect ratio.
                        bool alongX = ox * Aspect <= oy;
                        double direction = alongX
                            ? (b.X + b.Width / 2 >= a.X + a.Width / 2 ? 1 : -1)
                            : (b.Y + b.Height / 2 >= a.Y + a.Height / 2 ? 1 : -1);
                        var nudged = alongX ? b with { X = b.X + direction * ox } : b with { Y = b.Y + direction * oy };
                        nudged = Clamp(nudged);
                        // B is already up against the wall, so PUSH A out the other way.
                        if (nudged == b)
                        {
                            _placements[ids[i]] = Clamp(alongX ? a with { X = a.X - direction * ox } : a with { Y = a.Y - direction * oy });
                        }
                        else
                        {
                            _placements[ids[j]] = nudged;
                        }
                    }
                }
                if (!overlapped)
                {
                    break;
                }
            }
            // Counts devices whose final placement differs from the one held before tidying,
            // compared by record value.
            moved = ids.Count(id => _placements[id] != original[id]);
        }
        if (moved > 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return moved;
    }

    /// <summary>Forgets every custom position so all devices fall back to their defaults on the next detection.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            // Saved positions are dropped too; GetOrCreate then rebuilds defaults, though devices
            // already detected are not re-placed here.
            _placements.Clear();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static DevicePlacement Clamp(DevicePlacement p)
    {
        const double minW = 0.02;
        // Size is clamped first because the allowed X and Y range depends on it: width 0.3 allows
        // X from 0 to 0.7.
        double w = Math.Clamp(p.Width, minW, 1), h = Math.Clamp(p.Height, minW, 1);
        return p with
        {
            Width = w,
            Height = h,
            X = Math.Clamp(p.X, 0, 1 - w),
            Y = Math.Clamp(p.Y, 0, 1 - h)
        };
    }

    private static DevicePlacement DefaultFor(IRgbDevice d, int sameKindCount)
    {
        var (x, y, w, h) = d.Type switch
        {
            DeviceType.Keyboard => (0.22, 0.56 + sameKindCount * 0.05, 0.46, 0.20),
            DeviceType.Keypad => (0.08, 0.60, 0.11, 0.14),
            DeviceType.Mouse => (0.75 + sameKindCount * 0.08, 0.60, 0.06, 0.12),
            DeviceType.Mousemat => (0.71, 0.54, 0.18, 0.26),
            DeviceType.HeadsetStand => (0.90, 0.48, 0.07, 0.24),
            DeviceType.Headset => (0.04 + sameKindCount * 0.1, 0.54, 0.10, 0.16),
            DeviceType.Speaker => (0.04 + sameKindCount * 0.84, 0.78, 0.08, 0.18),
            DeviceType.Light or DeviceType.Monitor => (0.15, 0.42 + sameKindCount * 0.05, 0.70, 0.04),
            DeviceType.Cooler or DeviceType.LedStrip or DeviceType.Case => (0.05, 0.05 + (sameKindCount % 3) * 0.11, 0.27, 0.09),
            DeviceType.Motherboard => (0.38 + sameKindCount * 0.03, 0.05, 0.17, 0.27),
            DeviceType.Memory => (0.57 + (sameKindCount % 8) * 0.034, 0.05, 0.026, 0.20),
            DeviceType.Gpu => (0.38, 0.34 + (sameKindCount % 2) * 0.03, 0.24, 0.05),
            _ => (0.05 + (sameKindCount % 5) * 0.18, 0.84, 0.15, 0.10)
        };
        // Clamped because large same-kind counts can push defaults off the canvas, e.g. a second
        // speaker at 0.88 + 0.08 just fits.
        return Clamp(new DevicePlacement(d.Id, x, y, w, h));
    }
}
