using System.Text.Json;
using System.Text.Json.Nodes;
using MyRGB.Core.Presets;

namespace MyRGB.Cloud;

/// <summary>
/// Preset JSON in the web shape shared by cloud sync and community presets. Reading checks the
/// required fields and the size caps.
/// </summary>
internal static class PresetJson
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static JsonNode Write(Preset preset) => JsonSerializer.SerializeToNode(preset, Options)!;

    /// <returns>parsed preset, or null for a malformed payload.</returns>
    public static Preset? Read(JsonElement json)
    {
        try
        {
            var preset = JsonSerializer.Deserialize<Preset>(json, Options);
            if (preset is null || string.IsNullOrWhiteSpace(preset.Id) || string.IsNullOrWhiteSpace(preset.EffectId)) return null;
            // An over-long name, or too many settings or overrides, rejects the whole preset
            // rather than trimming it.
            if (preset.Name.Length > 60 || preset.Settings.Count > 64 || preset.Overrides.Count > 64) return null;
            if (preset.Settings.Any(kv => kv.Key.Length > 64 || kv.Value.Length > 256)) return null;
            return preset;
        }
        catch (JsonException)
        {
            // Only JSON errors become null; any other exception propagates to the caller.
            return null;
        }
    }
}
