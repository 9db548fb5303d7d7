namespace MyRGB.Core.Sensors;

/// <summary>A named curve kept for reuse, with the sensor it follows.</summary>
public sealed record SavedCurve(string Name, string SensorKey, IReadOnlyList<CurvePoint> Points);
