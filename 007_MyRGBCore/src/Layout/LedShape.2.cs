namespace MyRGB.Core.Layout;

/// <summary>
/// The silhouette a device should be drawn as.
/// </summary>
public enum LedShape { Point, Row, Column, Area }
