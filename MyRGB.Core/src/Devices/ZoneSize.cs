namespace MyRGB.Core.Devices;

/// <summary>A resized zone's chosen count.</summary>
public sealed record ZoneSize(string DeviceId, string Zone, int LedCount);
