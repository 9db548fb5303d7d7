namespace MyRGB.Core.Devices;

/// <summary>
/// Device names fit for display.
///
/// Plenty of hardware has no name of its own and reports its model number
/// where one would go, which tells a user with a dozen DIMMs nothing at all.
///
/// What reaches a screen should go through here; the name on the device
/// object stays what the hardware said.
/// </summary>
public static class DeviceNames
{
    /// <summary>
    /// Names that are unique among <paramref name="devices"/>.
    ///
    /// Keyed by <see cref="IRgbDevice.Id"/>. Memory that knows its slot is
    /// named by it. Other devices that share a name are numbered in the order
    /// given; identical sticks are indistinguishable any other way, and
    /// numbering them at least makes "the third stick" a sayable thing.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Unique(IEnumerable<IRgbDevice> devices)
    {
        var devs = devices.ToList();
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Grouping ignores case, so "Stick" and "stick" count as one shared name. Numbering
        // follows the input order, so the same devices can be numbered differently if they arrive
        // in another order.
        foreach (var group in devs.GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            var g = group.ToList();
            for (var i = 0; i < g.Count; i++)
            {
                var d = g[i];
                // A memory stick that reports its slot is named by it even when alone. Numbers
                // start at 1 and only apply when a name repeats, giving for example "Mouse (1)",
                // "Mouse (2)". Entries are keyed by Id, so a repeated Id keeps the last name.
                names[d.Id] = d.Type == DeviceType.Memory && d.Slot is { } slot
                    ? $"{d.Name} (DIMM {slot})"
                    : g.Count > 1
                        ? (d.Type == DeviceType.Memory ? $"{d.Name} (stick {i + 1})" : $"{d.Name} ({i + 1})")
                        : d.Name;
            }
        }

        return names;
    }
}
