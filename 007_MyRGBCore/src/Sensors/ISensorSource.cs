using System.Collections.Generic;

namespace MyRGB.Core.Sensors;

/// <summary>
/// Owns the vendor SDK and exposes its readings, named and categorized.
/// </summary>
public interface ISensorSource : System.IDisposable
{
    /// <summary>
    /// Returns a snapshot of current readings on each call.
    /// </summary>
    IReadOnlyList<SensorReading> Read();

    /// <summary>
    /// The fans a source owns a <i>control</i> against, rather than just a reading.
    /// </summary>
    IReadOnlyList<IFanChannel> Fans { get; }
}
