/*
 * Finds the listed Razer products by vendor 1532 and product id, and reads their battery with
 * Razer feature-report queries stamped with each product's transaction id. Each read opens the
 * path, asks for the level byte and then the charging flag, and scales the level from 0–255 to a
 * percentage.
 */
using MyRGB.Core.Devices;
using MyRGB.Hid;

namespace MyRGB.Battery;

public sealed class RazerBatteryProvider : IBatteryProvider
{
    // Per product: name and the transaction id its reports carry.
    private static readonly Dictionary<ushort, (string Name, byte TransactionId)> Known = new()
    {
        [0x00AA] = ("Razer Basilisk V3 Pro", 0x1F),
        [0x00AB] = ("Razer Basilisk V3 Pro", 0x1F),
        [0x00B9] = ("Razer Basilisk V3 X HyperSpeed", 0x1F),
        [0x00CC] = ("Razer Basilisk V3 Pro 35K", 0x1F),
        [0x00CD] = ("Razer Basilisk V3 Pro 35K", 0x1F),
        [0x007C] = ("Razer DeathAdder V2 Pro", 0x3F),
        [0x007D] = ("Razer DeathAdder V2 Pro", 0x3F),
        [0x008F] = ("Razer Naga Pro", 0x1F),
        [0x0090] = ("Razer Naga Pro", 0x1F),
        [0x00A5] = ("Razer Viper V2 Pro", 0x1F),
        [0x00A6] = ("Razer Viper V2 Pro", 0x1F),
        [0x00B6] = ("Razer DeathAdder V3 Pro", 0x1F),
        [0x00B7] = ("Razer DeathAdder V3 Pro", 0x1F),
    };

    /// <summary>
    /// Each known product id adds at most one source, taken from its first matching collection, so
    /// two ids sharing a name give two sources with different hardware keys.
    /// </summary>
    public IReadOnlyList<IBatterySource> Discover()
    {
        var found = new List<IBatterySource>();
        foreach (var (pid, (name, tx)) in Known)
        {
            // The collection whose feature reports carry a full Razer report;
            // without one the device contributes no battery source.
            var path = HidDevices.Find($"vid_1532&pid_{pid:x4}").FirstOrDefault(i =>
                i.FeatureReportLength == RazerReport.Length + 1)?.Path;
            if (path is not null)
                found.Add(new RazerBatterySource(path, name, $"usb:1532:{pid:x4}", tx));
        }
        return found;
    }
}

/// <summary>
/// Keeps the product's transaction id so that every request it builds carries it.
/// </summary>
internal sealed class RazerBatterySource(string path, string name, string hardwareKey, byte transactionId)
    : IBatterySource
{
    public string HardwareKey => hardwareKey;
    public string Name => name;

    public Task<BatteryStatus?> ReadAsync(CancellationToken ct) =>
        // the feature-report calls block, so run them off the caller's thread
        Task.Run(() =>
        {
            using var h = HidDevices.OpenForFeatures(path);
            // A null level means the device gave no usable answer, so no status is returned; a
            // null charging reply only reads as not charging.
            var level = Query(h, 0x80);
            if (level is not { } raw) return null;
            var charging = Query(h, 0x84);
            // Example: a raw level of 128 gives 128/255*100 = 50.2, which rounds to 50; a raw
            // level of 255 gives 100.
            return new BatteryStatus((int)Math.Round(raw / 255.0 * 100), charging == 1, false);
        }, ct);

    private byte? Query(Microsoft.Win32.SafeHandles.SafeFileHandle h, byte command)
    {
        var request = RazerReport.Build(transactionId, 0x07, command, 0x02);
        // Sends the request up to ten times and stops early after three replies that echo the
        // command with a failure, timeout or not-supported status; a poll round with no usable
        // reply just sends the request again.
        for (int retries = 0, attempt = 0; attempt < 10 && retries < 3; attempt++)
        {
            // A failed send ends the query at once with null.
            if (!HidDevices.SetFeature(h, request)) return null;

            // The device needs a few milliseconds before the reply is readable.
            for (int poll = 0; poll < 10; poll++)
            {
                Thread.Sleep(4);
                var reply = new byte[RazerReport.Length + 1];
                if (!HidDevices.GetFeature(h, reply)) continue;
                var r = RazerReport.Parse(reply, 0x07, command);
                if (r.Ok) return r.Argument1;
                // Breaking out of the poll loop sends the request again.
                if (r.NoResponse) { retries++; break; }
            }
        }
        return null;
    }
}
