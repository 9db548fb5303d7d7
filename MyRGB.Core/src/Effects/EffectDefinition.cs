namespace MyRGB.Core.Effects;

/// <summary>
/// Catalog metadata for a registered effect. <see cref="Factory"/> produces a
/// fresh instance on demand — catalog entries are singletons but instances are
/// per-profile.
/// </summary>
public sealed record EffectDefinition(
    string Id,
    string Name,
    string Description,
    string Category,
    IReadOnlyList<ParameterSpec> Parameters,
    Func<Effect> Factory)
{
    /// <summary>
    /// Settings assigned here pass through Bind, but later writes to Effect.Settings skip it, so
    /// callers that publish must bind first.
    /// </summary>
    public Effect Create(EffectSettings settings)
    {
        // Factory is called on every Create, so each profile gets its own instance and render
        // state.
        Effect effect = Factory();
        effect.Settings = Bind(settings);
        return effect;
    }

    /// <summary>
    /// Layer this definition's parameter defaults underneath the user's settings,
    /// so newly added parameter specs (e.g. "color2" on a definition that
    /// previously had only "color") show up with their declared defaults instead
    /// of being missing — which would otherwise leave effects rendering nothing
    /// black because they fall through to no-color.
    /// </summary>
    public EffectSettings Bind(EffectSettings settings)
        => settings.WithSpecs(Parameters);
}
