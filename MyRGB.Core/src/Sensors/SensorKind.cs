using System.Text.Json;
using System.Text.Json.Serialization;

namespace MyRGB.Core.Sensors;

/// <summary>
/// What a sensor <i>measures</i>.
/// </summary>
public enum SensorKind
{
    Temperature,
    Load,
    Clock,
    Fan,
    Control,
    Power,
    /// <summary>Bytes held.</summary>
    Data,
    /// <summary>Bytes per second.</summary>
    Throughput,
    Voltage,
    /// <summary>Anything not otherwise categorized.</summary>
    Other,
}
