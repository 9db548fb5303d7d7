using System;
using System.Threading;

namespace MyRGB.Core.Audio;

/// <summary>
/// Hand-off between the audio listener and the effects that want it — plus the demand
/// signal that decides whether the listener listens at all.
/// </summary>
/// <remarks>
/// The <c>volatile</c> swap is the entire synchronization story: a reader gets the last
/// complete frame or the one published an instant later, never a torn half.
/// </remarks>
public static class AudioFeed
{
    /// <summary>
    /// Volatile so a publish from the listener thread is seen by readers without a lock; starts as
    /// Silent, never null.
    /// </summary>
    private static volatile AudioFrame _frame = AudioFrame.Silent;
    private static long _lastAsked;

    /// <summary>
    /// What audio-reactive effects and devices read.
    /// </summary>
    /// <remarks>
    /// Stamps demand as a side effect, deliberately: nothing calling in here can read
    /// without also declaring that it wanted to.
    /// </remarks>
    public static AudioFrame Get()
    {
        // Stamped before reading so that every caller of Get counts as demand, even if it discards
        // the frame.
        Volatile.Write(ref _lastAsked, Environment.TickCount64);
        return _frame;
    }

    /// <summary>
    /// Whether anybody has read within <paramref name="window"/>.
    /// </summary>
    public static bool Wanted(TimeSpan window) =>
        Environment.TickCount64 - Volatile.Read(ref _lastAsked) < window.TotalMilliseconds;

    /// <summary>For the listener only.</summary>
    public static void Publish(AudioFrame frame) => _frame = frame;
}
