using System.Text.Json;
using System.Text.Json.Serialization;

namespace MyRGB.Core.Devices;

/// <summary>
/// A lighting zone whose LED count can be changed at runtime, with the range it accepts.
/// </summary>
public sealed record ResizableZone(string Name, int LedCount, int Min, int Max);
