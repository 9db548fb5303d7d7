using System.Text.Json;
using System.Text.Json.Serialization;

namespace MyRGB.Core.Sensors;

/// <summary>
/// Which part of the machine a reading comes from. Drives the top level of the sensor tree.
/// </summary>
public enum SensorCategory
{
    /// <summary>
    /// Other catches readings from parts not listed here.
    /// </summary>
    Cpu,
    Gpu,
    Memory,
    Motherboard,
    Storage,
    Network,
    Other,
}
