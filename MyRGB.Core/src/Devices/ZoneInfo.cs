using System.Text.Json;
using System.Text.Json.Serialization;

namespace MyRGB.Core.Devices;

/// <summary>
/// A named contiguous run of the device's LEDs.
/// </summary>
public sealed record ZoneInfo(string Name, int StartIndex, int Count);
