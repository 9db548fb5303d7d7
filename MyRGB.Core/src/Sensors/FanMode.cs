namespace MyRGB.Core.Sensors;

/// <summary>How a fan is driven.</summary>
public enum FanMode
{
    /// <summary>
    /// Auto leaves control to the hardware; Fixed holds a percent; Curve follows a mapping.
    /// </summary>
    Auto,
    Fixed,
    Curve,
}
