namespace MyRGB.Core.Effects;

/// <summary>
/// A single LED's position. X and Y are global coordinates (shared across all
/// groups — useful for spatial effects like rainbow-across-fans). LocalX and
/// LocalY are normalized to the group's own bounding box (0..1 each) so an
/// effect can ask "is this LED on the left edge of THIS fan?" without knowing
/// how many groups are in the system or where this group sits globally.
/// </summary>
public readonly record struct LedPoint(float X, float Y)
{
    /// <summary>
    /// LocalX and LocalY default to 0 when only the positional constructor is used, so every LED
    /// built that way reads as sitting on the group's top-left corner.
    /// </summary>
    public float LocalX { get; init; }
    public float LocalY { get; init; }

    /// <summary>
    /// For groups without meaningful 2D geometry (e.g. keyboard sporadics
    /// where physical positions are imprecise). Uses the given coordinates
    /// as both the global and the local position.
    /// </summary>
    public static LedPoint Whole(float x, float y)
        => new(x, y) { LocalX = x, LocalY = y };
}
