namespace MyRGB.Core.Layout;

/// <summary>
/// What kind of thing a device's LEDs form, derived from where they are rather than asked for.
/// </summary>
public enum LedShape
{
    /// <summary>One LED, or LEDs that all share one position.</summary>
    Point,

    /// <summary>LEDs side by side across a row.</summary>
    Row,

    /// <summary>LEDs spread across an area.</summary>
    Area,

    /// <summary>LEDs stacked down a column.</summary>
    Column,
}

/// <summary>
/// Deriving a device's <see cref="LedShape"/> from where its LEDs are.
/// </summary>
public static class LedShapes
{
    /// <summary>
    /// Only positions count; order and the number of LEDs beyond two do not.
    /// </summary>
    public static LedShape Of(IReadOnlyList<Devices.LedInfo> leds)
    {
        // Zero or one LED is always a Point, which Turns never rotates.
        if (leds.Count < 2) return LedShape.Point;

        float minX = float.MaxValue, maxX = float.MinValue;
        float minY = float.MaxValue, maxY = float.MinValue;
        foreach (var l in leds)
        {
            minX = Math.Min(minX, l.X); maxX = Math.Max(maxX, l.X);
            minY = Math.Min(minY, l.Y); maxY = Math.Max(maxY, l.Y);
        }

        // Spreads under 0.001 count as none, so small rounding noise in positions does not change
        // the shape.
        var sideBySide = !(maxX - minX < 0.001f);
        var stacked = !(maxY - minY < 0.001f);
        return (sideBySide, stacked) switch
        {
            (false, false) => LedShape.Point,
            (true, false) => LedShape.Row,
            (false, true) => LedShape.Column,
            (true, true) => LedShape.Area,
        };
    }
}
