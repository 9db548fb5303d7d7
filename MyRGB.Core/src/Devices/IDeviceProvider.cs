using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MyRGB.Core.Devices;

/// <summary>
/// A vendor family. It owns all of that vendor's hardware AND its SDK.
/// </summary>
public interface IDeviceProvider : System.IAsyncDisposable
{
    /// <summary>Stable machine id, e.g. "msi". Used in settings and logs.</summary>
    string Id { get; }
    /// <summary>Human-readable name, e.g. "MSI Mystic Light".</summary>
    string DisplayName { get; }
    /// <summary>
    /// Which provider wins when more than one can see the same device.
    /// </summary>
    int Priority { get; }
    /// <summary>
    /// What <see cref="DiscoverAsync"/> last said about this provider.
    /// </summary>
    ProviderStatus Status { get; }
    /// <summary>The message to show for <see cref="Status"/>.</summary>
    string StatusMessage { get; }

    /// <summary>
    /// The provider&apos;s list of devices changed.
    /// </summary>
    event System.EventHandler? DevicesChanged;
    /// <summary>Opens vendor SDKs and returns every device this family owns that is usable.</summary>
    Task<IReadOnlyList<IRgbDevice>> DiscoverAsync(CancellationToken ct = default);
}
