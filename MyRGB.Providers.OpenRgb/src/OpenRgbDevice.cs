/*
 * Adapts one OpenRGB controller snapshot, together with the shared client and the controller's
 * index, into the core device model. The constructor computes the display name, stable id, USB
 * key, memory slot, LED layout and resizable zones once from ControllerData. ApplyAsync and
 * ResizeZoneAsync then forward to the client by controller index.
 */
using System.Security.Cryptography;
using System.Text;
using MyRGB.Core;
using MyRGB.Core.Devices;

namespace MyRGB.Providers.OpenRgb;

/// <summary>An OpenRGB controller exposed as a uniform RGB device.</summary>
internal sealed partial class OpenRgbDevice : IResizableDevice
{
    private readonly OpenRgbClient _client;
    private readonly uint _index;

    public OpenRgbDevice(OpenRgbClient client, uint index, ControllerData data)
    {
        _client = client;
        _index = index;
        Data = data;

        Name = CleanName(data.Name);
        Vendor = string.IsNullOrWhiteSpace(data.Vendor) ? "Unknown" : data.Vendor;
        Type = MapType(data.Type);
        Id = MakeId(data);
        HardwareKey = UsbKey(data.Location);
        // Only memory devices get a slot; every other type leaves it null.
        Slot = Type == DeviceType.Memory ? MemorySlots.FromLocation(data.Location) : null;

        var (leds, zones) = LedLayout.Build(data);
        Leds = leds;
        Zones = zones;
        // The server's unsigned counts are cast to int for the core record.
        ResizableZones = data.Zones.Where(z => z.Resizable)
            .Select(z => new ResizableZone(z.Name, (int)z.LedCount, (int)z.LedsMin, (int)z.LedsMax))
            .ToArray();
    }

    /// <summary>Collapses a name that consists of the same text repeated twice.</summary>
    internal static string CleanName(string name)
    {
        // "Strip AStrip A" trims to 14 characters and splits into two equal halves of 7, so it
        // becomes "Strip A". Names of odd length or shorter than 2 characters come back trimmed
        // but otherwise unchanged.
        var trimmed = name.Trim();
        var half = trimmed.Length / 2;
        return half > 0 && trimmed.Length % 2 == 0
            && trimmed[..half].Equals(trimmed[half..], StringComparison.OrdinalIgnoreCase)
                ? trimmed[..half].Trim()
                : trimmed;
    }

    internal static string MakeId(ControllerData data)
    {
        var vendor = string.IsNullOrWhiteSpace(data.Vendor) ? "Unknown" : data.Vendor;
        // The id has the form openrgb:vendor-slug:name-slug:hash. The serial is hashed when
        // present, otherwise the location, so two identical controllers without serials differ
        // only by where they are connected.
        return $"openrgb:{Slug(vendor)}:{Slug(data.Name)}:{ShortHash(
            string.IsNullOrWhiteSpace(data.Serial) ? data.Location : data.Serial)}";
    }

    public ControllerData Data { get; }

    public string Id { get; }
    public string Name { get; }
    public string Vendor { get; }
    public DeviceType Type { get; }
    public string ProviderId => "openrgb";

    public string? HardwareKey { get; }
    public string? Slot { get; }

    public IReadOnlyList<LedInfo> Leds { get; }
    public IReadOnlyList<ZoneInfo> Zones { get; }

    /// <summary>Zones the user can resize.</summary>
    public IReadOnlyList<ResizableZone> ResizableZones { get; }

    public ValueTask ResizeZoneAsync(string zone, int ledCount, CancellationToken ct = default)
    {
        var index = Data.Zones.ToList().FindIndex(z => z.Name.Equals(zone, StringComparison.OrdinalIgnoreCase));
        // The throw expression raises synchronously from the call rather than through a faulted
        // ValueTask. The first zone whose name matches case-insensitively wins, and ledCount is
        // passed on without checking it against the zone's limits.
        return index < 0 ? throw new ArgumentException($"No zone '{zone}' on {Name}.", nameof(zone))
            : _client.ResizeZoneAsync(_index, index, ledCount, ct);
    }

    public ValueTask ApplyAsync(ReadOnlyMemory<Rgb> colors, CancellationToken ct = default)
    {
        // An empty color buffer sends nothing to the server.
        return colors.IsEmpty ? ValueTask.CompletedTask : _client.UpdateLedsAsync(_index, colors, ct);
    }

    /// <summary>
    /// Codes not listed here map to Unknown, and two separate codes both map to Accessory.
    /// </summary>
    private static DeviceType MapType(int t) => t switch
    {
        0 => DeviceType.Motherboard,
        1 => DeviceType.Memory,
        2 => DeviceType.Gpu,
        3 => DeviceType.Cooler,
        4 => DeviceType.LedStrip,
        5 => DeviceType.Keyboard,
        6 => DeviceType.Mouse,
        7 => DeviceType.Mousemat,
        8 => DeviceType.Headset,
        9 => DeviceType.HeadsetStand,
        10 => DeviceType.Gamepad,
        11 => DeviceType.Light,
        12 => DeviceType.Speaker,
        14 => DeviceType.Accessory,
        15 => DeviceType.Case,
        16 => DeviceType.Microphone,
        17 => DeviceType.Accessory,
        18 => DeviceType.Keypad,
        20 => DeviceType.Monitor,
        _ => DeviceType.Unknown,
    };

    /// <summary>
    /// Finds vid_ followed later by pid_, case-insensitively, so a location containing
    /// "VID_1A2B&amp;PID_3C4D" yields "usb:1a2b:3c4d". A location without both parts gives null.
    /// </summary>
    internal static string? UsbKey(string location) =>
        VidPid().Match(location) is { Success: true } m
            ? $"usb:{m.Groups[1].Value.ToLowerInvariant()}:{m.Groups[2].Value.ToLowerInvariant()}"
            : null;

    /// <summary>
    /// Lowercases the text, turns each non-alphanumeric character into a dash and trims dashes from
    /// the ends, so "My Strip #2" becomes "my-strip--2"; runs of dashes are kept.
    /// </summary>
    private static string Slug(string s) =>
        new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

    /// <summary>
    /// Keeps the first 8 lowercase hex characters of the SHA-256 digest of the UTF-8 bytes.
    /// </summary>
    private static string ShortHash(string s) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 8);

    [System.Text.RegularExpressions.GeneratedRegex("vid_([0-9a-f]{4}).*?pid_([0-9a-f]{4})",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex VidPid();
}
