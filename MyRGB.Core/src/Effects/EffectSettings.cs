using System.Globalization;

namespace MyRGB.Core.Effects;

/// <summary>
/// An effect's settings by parameter key, read case-insensitively. Immutable: a change is a new
/// instance, published by swapping <see cref="Effect.Settings"/>.
/// </summary>
public sealed record EffectSettings
{
    public static readonly EffectSettings Empty = new(new Dictionary<string, string>());

    private readonly Dictionary<string, string> _values;
    private readonly Dictionary<string, string> _defaults;

    public EffectSettings(IReadOnlyDictionary<string, string> values)
        : this(values, new Dictionary<string, string>()) { }

    private EffectSettings(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> defaults)
    {
        _values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        _defaults = new Dictionary<string, string>(defaults, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The same values with each spec's default underneath.</summary>
    public EffectSettings WithSpecs(IReadOnlyList<ParameterSpec> specs) =>
        new(_values, specs.ToDictionary(s => s.Key, s => s.DefaultValue, StringComparer.OrdinalIgnoreCase));

    /// <summary>The user's value, else the spec's default, else null.</summary>
    public string? Get(string key) =>
        _values.TryGetValue(key, out var v) ? v : _defaults.GetValueOrDefault(key);

    /// <summary>A value that does not parse falls back to the default, then to <paramref name="fallback"/>.</summary>
    public Rgb Color(string key, Rgb fallback = default) =>
        Rgb.TryParse(Get(key), out var c) ? c : Rgb.TryParse(_defaults.GetValueOrDefault(key), out c) ? c : fallback;

    public double Number(string key, double fallback = 0) =>
        Parse(Get(key)) ?? Parse(_defaults.GetValueOrDefault(key)) ?? fallback;

    public string Choice(string key, string fallback = "") => Get(key) ?? fallback;

    public bool Flag(string key) => bool.TryParse(Get(key), out var b) && b;

    private static double? Parse(string? s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}
