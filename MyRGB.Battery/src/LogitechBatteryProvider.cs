using MyRGB.Core.Devices;
using MyRGB.Hid;

namespace MyRGB.Battery;

/// <summary>
/// Logitech HID++ battery, read over the device's vendor collection — see <see
/// cref="LogitechBatterySource"/>.
/// </summary>
public sealed class LogitechBatteryProvider : IBatteryProvider
{
    // VID 046d.
    private static readonly Dictionary<ushort, string> Known = new()
    {
        [0x0AB5] = "Logitech G733",
        [0x0AFE] = "Logitech G733",
        [0x0A87] = "Logitech G935",
        [0x0A5B] = "Logitech G933",
        [0x0AAF] = "Logitech G915",
        [0x0ACB] = "Logitech G435",
        [0x0AF7] = "Logitech PRO X 2",
        [0xC539] = "Logitech Lightspeed receiver",
        [0xC547] = "Logitech Lightspeed receiver",
    };

    /// <summary>
    /// Each known product id contributes at most one source, and only when a collection on it
    /// matches; an id that is absent or has no matching collection is skipped, never an error.
    /// </summary>
    public IReadOnlyList<IBatterySource> Discover()
    {
        var found = new List<IBatterySource>();
        foreach (var (pid, name) in Known)
        {
            // Vendor collections carrying HID++ long reports. Outputs matter, not inputs.
            var path = HidDevices.Find($"vid_046d&pid_{pid:x4}")
                .FirstOrDefault(i =>
                    (i.UsagePage == 0xFF00 ||
                     i.UsagePage == 0xFF43) &&
                    i.OutputReportLength == HidPP.LongLength)?.Path;
            // The hardware key is built from the vendor id and lowercase four-digit product id, so
            // the two ids listed with the same name still give distinct keys.
            if (path is not null)
                found.Add(new LogitechBatterySource(path, name, $"usb:046d:{pid:x4}"));
        }
        return found;
    }
}
