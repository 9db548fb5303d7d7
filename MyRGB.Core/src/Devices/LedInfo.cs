using System.Text.Json;
using System.Text.Json.Serialization;

namespace MyRGB.Core.Devices;

/// <summary>
/// A single addressable LED on a device, with its position in device-local space.
/// </summary>
public readonly record struct LedInfo(string Name, float X, float Y);
