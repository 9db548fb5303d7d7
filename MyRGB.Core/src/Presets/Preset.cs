using System.Text.Json.Serialization;

namespace MyRGB.Core.Presets;

/// <summary>
/// A scene: one effect and how it is set, optionally with different settings for individual
/// devices.
/// </summary>
public sealed record Preset
{
    /// <summary>Stable, URL-safe. Built-in presets use fixed ids so a caller can rely on them.</summary>
    public required string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The initializer only seeds the value, because required still forces every construction to
    /// set it.
    /// </summary>
    public required string Name { get; init; } = "Preset";

    public required string EffectId { get; init; } = "static";

    /// <summary>
    /// Case-insensitive so lookups succeed whichever case the key was saved in.
    /// </summary>
    public Dictionary<string, string> Settings { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Devices that should not follow <see cref="Settings"/>: a turned-off device, or
    /// one that moves to a different effect or different settings of the same effect.</summary>
    public List<DeviceOverride> Overrides { get; init; } = new();

    /// <summary>
    /// Not serialised, so nothing loaded from storage can claim to be built in; only BuiltInPresets
    /// sets it.
    /// </summary>
    [JsonIgnore]
    public bool BuiltIn { get; init; }
}

/// <summary>A device that does not follow the preset.</summary>
public sealed record DeviceOverride
{
    public required string DeviceId { get; init; }

    /// <summary>Turn the device off. Ignores <see cref="EffectId"/> and <see cref="Settings"/>.</summary>
    public bool Off { get; init; }

    /// <summary>
    /// Null keeps the preset's effect for this device.
    /// </summary>
    public string? EffectId { get; init; }

    /// <summary>When <see cref="EffectId"/> switches and this is empty, the effect's defaults apply
    /// rather than the preset's own settings, which belong to a different effect.</summary>
    public Dictionary<string, string> Settings { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
}
