namespace MyRGB.Core.Sensors;

/// <summary>One point on a temperature → duty curve.</summary>
public readonly record struct CurvePoint(double Temp, double Percent);
