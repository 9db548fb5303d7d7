using MyRGB.Core.Effects;

namespace MyRGB.Core.Presets;

/// <summary>
/// The presets a user has saved, plus the built-ins.
///
/// Built-ins cannot be edited or deleted, so a caller can depend on their ids existing. User
/// presets come first, so a user preset with a built-in's id wins, which lets a setup replace one.
/// </summary>
public sealed class PresetLibrary
{
    private readonly List<Preset> _user;
    private readonly object _gate = new();

    public IReadOnlyList<Preset> BuiltIns { get; } = BuiltInPresets.All;

    public PresetLibrary(IEnumerable<Preset>? userPresets = null)
    {
        // The list is copied, so later changes to the caller's collection do not reach the
        // library.
        _user = userPresets?.ToList() ?? new();
    }

    /// <summary>Raised when the user presets change.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Returns a snapshot copy, so callers can enumerate it while another thread saves or deletes.
    /// </summary>
    public IReadOnlyList<Preset> UserPresets { get { lock (_gate) return _user.ToList(); } }

    public IReadOnlyList<Preset> All
    {
        get
        {
            lock (_gate)
            {
                // User presets come first, so Find returns a user copy ahead of a built-in with
                // the same id.
                return [.. _user, .. BuiltIns];
            }
        }
    }

    public Preset? Find(string id) => All.FirstOrDefault(p =>
        p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Saves a preset. A previously saved copy is replaced; editing a built-in forks it.</summary>
    public Preset Save(Preset preset)
    {
        // Clearing BuiltIn turns an edited built-in into a user fork that then shadows the
        // original by id.
        var stored = preset with { BuiltIn = false };
        lock (_gate)
        {
            var at = _user.FindIndex(p => p.Id.Equals(stored.Id, StringComparison.OrdinalIgnoreCase));
            // A new preset goes to the front, so the newest shows first.
            if (at >= 0) _user[at] = stored; else _user.Insert(0, stored);
        }
        // Raised outside the lock, so a handler can read the library without deadlocking.
        Changed?.Invoke(this, EventArgs.Empty);
        return stored;
    }

    public bool Delete(string id)
    {
        bool gone;
        lock (_gate) gone = _user.RemoveAll(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) > 0;
        if (gone) Changed?.Invoke(this, EventArgs.Empty);
        return gone;
    }

    /// <summary>A fresh id for a preset the user saves, so two can share a name.</summary>
    public static string NewId(string name)
    {
        // Every non-alphanumeric char becomes '-', e.g. "My Scene!" gives "my-scene" after the
        // trim.
        var slug = new string(name.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // Six hex chars of a GUID tell same-named presets apart, e.g. "user-my-scene-3fa9c1".
        return "user-" + (slug.Length > 0 ? slug : "preset") + "-" +
               Guid.NewGuid().ToString("N")[..6];
    }

    /// <summary>
    /// Five colours describing a preset, for its card. Rendered off screen rather than stored.
    ///
    /// It skips the first second and settles on the frame that is both lit and varied.
    /// </summary>
    public static Rgb[] Swatch(Preset preset, EffectRegistry effects, int count = 5)
    {
        var definition = effects.Find(preset.EffectId);
        if (definition is null) return new[] { Rgb.Black };

        var effect = definition.Create(new EffectSettings(preset.Settings));
        // With count above 1, cells run along the diagonal from (0,0) to (1,1); a single cell sits
        // at the centre.
        var points = Enumerable.Range(0, count)
            .Select(i => count == 1
                ? LedPoint.Whole(0.5f, 0.5f)
                : LedPoint.Whole((float)i / (count - 1), (float)i / (count - 1)))
            .ToArray();

        var colors = new Rgb[count];
        var best = new Rgb[count];
        var bestScore = -1.0;
        // 90 frames at 15 fps covers six seconds; frames 0 to 14 still render so effects that
        // carry state warm up.
        for (var frame = 0; frame < 90; frame++)
        {
            effect.Render(new FrameContext(frame / 15.0, 1.0 / 15), points, colors);
            if (frame < 15) continue;
            var s = Score(colors);
            // Copied because colors is overwritten on the next frame.
            if (s > bestScore) { bestScore = s; colors.CopyTo(best, 0); }
        }
        return best;
    }

    /// <summary>Brightness, plus how different the cells are from each other.</summary>
    private static double Score(Rgb[] colors)
    {
        double mr = colors.Average(c => (double)c.R), mg = colors.Average(c => (double)c.G), mb = colors.Average(c => (double)c.B);
        var brightness = (mr + mg + mb) / (3 * 255);
        var variety = colors.Average(c =>
            Math.Sqrt((c.R - mr) * (c.R - mr) + (c.G - mg) * (c.G - mg) + (c.B - mb) * (c.B - mb))) / 255;
        // Variety counts 1.5 times brightness, so a varied but dim frame can beat an even, bright
        // one.
        return brightness + 1.5 * variety;
    }
}
