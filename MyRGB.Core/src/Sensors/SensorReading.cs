namespace MyRGB.Core.Sensors;

/// <summary>One sample of one hardware sensor. Values are in °C, percent, MHz,
/// watts or RPM depending on the reading; <see cref="Value"/> is null when the
/// sensor is present but has not reported yet.</summary>
/// <param name="Key">The canonical, hwmon-style key that readings are looked up
/// by. Every source maps onto it.</param>
public sealed record SensorReading(
    string Id,
    SensorCategory Category,
    string Hardware,
    string Name,
    SensorKind Kind,
    double? Value,
    string? Key = null);
