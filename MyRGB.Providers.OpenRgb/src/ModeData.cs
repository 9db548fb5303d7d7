namespace MyRGB.Providers.OpenRgb;

/// <summary>One lighting mode a controller offers.</summary>
internal sealed record ModeData(string Name, int Value, uint Flags);

/// <summary>
/// One zone of a controller; <see cref="Matrix"/> maps matrix cells to LED indexes within the zone.
/// </summary>
internal sealed record ZoneData(string Name, int Type, uint LedsMin, uint LedsMax, uint LedCount,
    uint MatrixHeight, uint MatrixWidth, uint[]? Matrix)
{
    /// <summary>A zone whose LED count can change, as OpenRGB tells it: its limits differ.</summary>
    public bool Resizable => LedsMin != LedsMax;
}
