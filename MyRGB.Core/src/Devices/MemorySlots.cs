using System.Globalization;
using System.Text.RegularExpressions;

namespace MyRGB.Core.Devices;

/// <summary>
/// Turns a memory module's bus address into a slot name.
/// </summary>
public static partial class MemorySlots
{
    /// <summary>
    /// Returns the slot name (A1, A2, B1 … D2) for a location that holds an address in
    /// 0x58..0x5F, or <c>null</c> when there is none.
    /// </summary>
    public static string? FromLocation(string? location)
    {
        if (location is null)
        {
            return null;
        }

        var match = AddressPattern().Match(location);
        if (!match.Success)
        {
            return null;
        }

        // The regex only admits two hex digits, so parsing cannot fail or overflow; the range
        // check then limits it to eight addresses.
        int address = int.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (address < 0x58 || address > 0x5F)
        {
            return null;
        }

        int index = address - 0x58;
        // Two slots per channel: 0x58 gives A1, 0x59 A2, 0x5A B1, 0x5F D2.
        return $"{(char)('A' + index / 2)}{index % 2 + 1}";
    }

    [GeneratedRegex(@"address 0x([0-9A-Fa-f]{2})\b")]
    private static partial Regex AddressPattern();
}
