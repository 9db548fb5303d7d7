using MyRGB.Core;

namespace MyRGB.Providers.OpenRgb;

/// <summary>
/// The subset of OpenRGB's controller data we actually use.
/// </summary>
internal sealed record ControllerData(
    int Type,
    string Name,
    string Vendor,
    string Description,
    string Version,
    string Serial,
    string Location,
    int ActiveMode,
    IReadOnlyList<ModeData> Modes,
    IReadOnlyList<ZoneData> Zones,
    IReadOnlyList<string> LedNames,
    IReadOnlyList<Rgb> Colors);
