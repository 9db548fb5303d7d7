namespace MyRGB.Core.Audio;

/// <summary>
/// One read of the audio input.
/// </summary>
/// <remarks>
/// Immutable: the published instance is <i>replaced</i> rather than mutated, so readers
/// never see a half-written frame.
/// </remarks>
public sealed record AudioFrame(
    float Level,
    float[] Bands,
    long Beats,
    float[] Raw)
{
    /// <summary>Number of entries in <see cref="Bands"/>.</summary>
    public const int BandCount = 32;

    /// <summary>
    /// What every reader sees before <see cref="AudioFeed"/> has anything to give it.
    /// </summary>
    public static readonly AudioFrame Silent =
        new(0f, new float[BandCount], 0, new float[BandCount]);
}
