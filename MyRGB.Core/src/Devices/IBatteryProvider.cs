using System.Collections.Generic;

namespace MyRGB.Core.Devices;

/// <summary>A vendor family's battery-powered devices.</summary>
public interface IBatteryProvider
{
    /// <summary>
    /// Returns the sources found now; each reads its own battery.
    /// </summary>
    IReadOnlyList<IBatterySource> Discover();
}
