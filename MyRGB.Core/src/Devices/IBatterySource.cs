using System.Threading;
using System.Threading.Tasks;

namespace MyRGB.Core.Devices;

/// <summary>One device whose battery can be read.</summary>
public interface IBatterySource
{
    string HardwareKey { get; }
    string Name { get; }
    /// <summary>
    /// Asynchronous because reading may wait on the device; honours cancellation.
    /// </summary>
    Task<BatteryStatus> ReadAsync(CancellationToken ct);
}
