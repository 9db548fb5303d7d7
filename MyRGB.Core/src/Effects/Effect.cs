using System.Threading;

namespace MyRGB.Core.Effects;

/// <summary>
/// A live effect instance — one of these backs a profile's Effect layer.
/// <see cref="Settings"/> is intentionally a plain mutable property rather than
/// init/with-style: the editor pane and the runner usually share one instance
/// per profile, and falling back to "produce a new instance per drag frame"
/// would re-run state init on every keystroke. Volatile so the 60 Hz runner
/// thread sees a fresh EffectSettings as soon as the UI publishes one — without
/// it the JIT happily caches the field read inside the runner's render loop and
/// color/parameter edits never reach the device, even though the file write
/// succeeded on the UI thread. EffectSettings is an immutable record so the
/// reference swap alone is sufficient; no real lock needed.
/// </summary>
public abstract class Effect
{
    /// <summary>
    /// Readers capture Settings once per frame, because a UI publish between two reads can hand
    /// back two different records within one render.
    /// </summary>
    public EffectSettings Settings
    {
        get => _settings;
        set => _settings = value;
    }

    /// <summary>
    /// Starts as Empty so Render never sees a null reference before the first publish; assigning
    /// null here is not guarded.
    /// </summary>
    private volatile EffectSettings _settings = EffectSettings.Empty;

    /// <summary>
    /// Compute this frame's colors. The caller owns <paramref name="output"/>;
    /// effects must not retain it past the call. Output length matches the
    /// group's LED count exactly. Effects should not allocate on the hot path.
    /// </summary>
    public abstract void Render(in FrameContext frame, ReadOnlySpan<LedPoint> leds, Span<Rgb> output);
}
