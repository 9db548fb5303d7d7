/*
 * Builds the fixed list of presets that ship with the app, each made by the helper P from an id, a
 * display name, an effect id and optional setting pairs. Several presets reuse one effect with
 * different settings, such as the three that use "visualizer". Setting values stay strings here;
 * each effect reads them.
 */
namespace MyRGB.Core.Presets;

/// <summary>The presets that ship with the app. Their ids are fixed so a caller can rely on them.</summary>
public static class BuiltInPresets
{
    /// <summary>
    /// Marks the preset as built in and keys its settings case-insensitively, so "Speed" and
    /// "speed" count as one key. No pairs give an empty dictionary. Passing the same key twice
    /// makes ToDictionary throw, and since All calls P while it is initialised, that error would
    /// surface when the class is first used.
    /// </summary>
    private static Preset P(string id, string name, string effect, params (string Key, string Value)[] settings) => new()
    {
        Id = id,
        Name = name,
        EffectId = effect,
        Settings = settings.ToDictionary(s => s.Key, s => s.Value, StringComparer.OrdinalIgnoreCase),
        BuiltIn = true,
    };

    /// <summary>
    /// Each id in this list is distinct. PresetLibrary.Find takes the first match from a list with
    /// user presets ahead of these, so a saved user preset with the same id hides the built-in.
    /// </summary>
    public static readonly IReadOnlyList<Preset> All =
    [
        P("rainbow-wave", "Rainbow Wave", "rainbow-wave"),
        P("spectrum", "Spectrum Cycle", "spectrum"),
        P("cyberpunk", "Cyberpunk", "gradient",
            ("from", "#FF00A0"), ("to", "#00F0FF"), ("speed", "3")),
        P("sunset", "Sunset", "gradient",
            ("from", "#FF5A00"), ("to", "#8A00C0"), ("direction", "Up"), ("speed", "1")),
        P("ocean", "Ocean", "plasma",
            ("palette", "Ocean"), ("speed", "2")),
        P("neon-dreams", "Neon Dreams", "plasma",
            ("palette", "Neon"), ("speed", "3")),
        P("aurora", "Aurora", "color-wave",
            ("color", "#00FF9C"), ("background", "#120038"), ("direction", "Up"), ("width", "60"), ("speed", "2")),
        P("matrix", "Matrix", "color-wave",
            ("color", "#00FF41"), ("background", "#000500"), ("direction", "Down"), ("count", "3"), ("width", "20"), ("speed", "5")),
        P("fire", "Fire", "fire"),
        P("starfield", "Starfield", "twinkle"),
        P("rain", "Raindrops", "ripple",
            ("random", "false"), ("color", "#3AA0FF"), ("rate", "1.5")),
        P("pc-heat", "PC Heat", "sensor-meter",
            ("sensor", "GPU temperature"), ("low", "40"), ("high", "80")),
        P("comet", "Comet", "comet",
            ("color", "#00C8FF"), ("count", "2")),
        P("lava-lamp", "Lava Lamp", "lava"),
        P("music-pulse", "Music Pulse", "audio-pulse"),
        P("visualizer", "Visualizer", "visualizer"),
        P("visualizer-bass", "Bass Bar", "visualizer",
            ("style", "Bar"), ("foreground", "Rainbow Bars"), ("background", "Black")),
        P("visualizer-glow", "Bass Glow", "visualizer",
            ("style", "Single color"), ("foreground", "Spectrum Cycle"), ("background", "Color Wheel"), ("bgBrightness", "5")),
        P("music-waves", "Music Waves", "audio-waves"),
        P("breathing-red", "Breathing Red", "breathing",
            ("color", "#FF0020")),
        P("arctic-white", "Arctic White", "static",
            ("color", "#DDEEFF")),
        P("lights-off", "Lights Off", "static",
            ("color", "#000000")),
    ];
}
