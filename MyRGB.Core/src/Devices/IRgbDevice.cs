using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MyRGB.Core.Devices;

/// <summary>
/// A lighting device. <see cref="ApplyAsync"/> writes one color per <see cref="Leds"/>.
/// </summary>
public interface IRgbDevice
{
    /// <summary>Stable key for settings.</summary>
    string Id { get; }
    string Name { get; }
    string Vendor { get; }
    /// <summary>
    /// Groups and draws the device; Unknown when the provider cannot tell.
    /// </summary>
    DeviceType Type { get; }
    /// <summary>
    /// Which provider this device arrived through.
    /// </summary>
    string ProviderId { get; }
    /// <summary>
    /// The provider's hardware-scoped name for this device — the key it knows the device by.
    /// </summary>
    /// <remarks>
    /// <i>Not</i> globally unique, which is why settings key on <see cref="Id"/> instead.
    /// </remarks>
    string HardwareKey { get; }
    /// <summary>
    /// The stable slot name for this hardware, or <c>null</c> if there isn't one.
    /// </summary>
    string Slot => null;
    /// <summary>
    /// ApplyAsync expects exactly one color per entry here, in this order.
    /// </summary>
    IReadOnlyList<LedInfo> Leds { get; }
    /// <summary>
    /// Named contiguous subsets of <see cref="Leds"/>.
    /// </summary>
    IReadOnlyList<ZoneInfo> Zones { get; }
    /// <summary>
    /// Writes one color per <see cref="Leds"/>.
    /// </summary>
    /// <remarks>
    /// The buffer is loaned for the duration of the call: an implementation must finish
    /// reading it — or copy it — before its first <c>await</c>.
    /// </remarks>
    ValueTask ApplyAsync(ReadOnlyMemory<Rgb> colors, CancellationToken ct = default);
}
