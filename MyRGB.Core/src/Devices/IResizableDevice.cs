using System.Collections.Generic;

namespace MyRGB.Core.Devices;

/// <summary>
/// A device with lighting zones whose LED counts can be changed at runtime.
/// </summary>
public interface IResizableDevice : IRgbDevice
{
    /// <summary>The zones that can be resized, with their current count and limits.</summary>
    IReadOnlyList<ResizableZone> ResizableZones { get; }

    /// <summary>Sets a zone's LED count; the provider reports the changed device afterwards.</summary>
    ValueTask ResizeZoneAsync(string zone, int ledCount, CancellationToken ct = default);
}
