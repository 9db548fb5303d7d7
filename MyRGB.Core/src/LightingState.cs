using MyRGB.Core.Devices;

namespace MyRGB.Core;

/// <summary>What the lights are doing, as the user interface and the local API show it.</summary>
public sealed record LightingState(bool Enabled, double Brightness, string? ActivePresetId, string? ActivePresetName, bool Paused = false);

/// <summary>A preset as a list entry: its swatch is a few "#RRGGBB" colours rendered from the effect.</summary>
public sealed record PresetSummary(string Id, string Name, string EffectId, bool BuiltIn, IReadOnlyList<string> Swatch);

public sealed record DeviceSummary(string Id, string Name, string Vendor, DeviceType Type, int LedCount);
