namespace MyRGB.Core.Effects;

/// <summary>
/// Per-frame timing passed to <see cref="Effect.Render"/>. Time is wall-clock
/// seconds since app start (monotonic); DeltaTime is seconds since the previous
/// frame. Effects that want frame-rate-independent motion use the latter.
/// </summary>
public readonly record struct FrameContext(double Time, double DeltaTime);
