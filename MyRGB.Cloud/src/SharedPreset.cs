using MyRGB.Core.Presets;

namespace MyRGB.Cloud;

/// <summary>A preset on the shared community feed, with its author's name attached.</summary>
public sealed record SharedPreset(
    Guid Id,
    string Name,
    string Description,
    string EffectId,
    Preset Data,
    IReadOnlyList<string> Swatch,
    int Downloads,
    DateTimeOffset CreatedAt,
    Guid AuthorId,
    string AuthorName,
    bool AuthorSupporter = false);
