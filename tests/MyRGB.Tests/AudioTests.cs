using MyRGB.Audio;
using MyRGB.Core.Audio;
using NAudio.Wave;

namespace MyRGB.Tests;

[Collection("Audio feed")]
public class AudioTests
{
    /// <summary>A 1 kHz tone with a 60 Hz kick twice a second.</summary>
    static float[] ToneWithKicks(int rate, double seconds) => Enumerable.Range(0, (int)(rate * seconds)).Select(i =>
    {
        var t = i / (double)rate;
        var kick = t % 0.5 < 0.12 ? Math.Sin(2 * Math.PI * 60 * t) * 0.9 : 0;
        return (float)(0.2 * Math.Sin(2 * Math.PI * 1000 * t) + kick);
    }).ToArray();

    [Fact]
    public void SpectrumAnalyzer_finds_the_band_of_a_tone_and_counts_kicks_as_beats()
    {
        var analyzer = new SpectrumAnalyzer(44100);
        var samples = ToneWithKicks(44100, 4);
        float[] peak = new float[AudioFrame.BandCount];
        for (var at = 0; at < samples.Length; at += SpectrumAnalyzer.Hop)
        {
            var chunk = samples.AsSpan(at, Math.Min(SpectrumAnalyzer.Hop, samples.Length - at));
            if (!analyzer.Push(chunk)) continue;
            // Between kicks only the tone sounds; its band is the loudest raw band then.
            if (at / 44100.0 % 0.5 > 0.3) peak = analyzer.Frame.Raw;
        }
        Assert.InRange(analyzer.Frame.Beats, 6, 9);
        Assert.True(analyzer.Frame.Level > 0);
        var loudest = Array.IndexOf(peak, peak.Max());
        // 32 log-spaced bands from 40 Hz to 16 kHz put 1 kHz near band 17.
        Assert.InRange(loudest, 15, 19);
    }

    [Fact]
    public void Listener_captures_only_while_asked_and_falls_silent_after()
    {
        var wav = Path.Combine(Path.GetTempPath(), $"myrgb-{Guid.NewGuid():N}.wav");
        using (var writer = new WaveFileWriter(wav, new WaveFormat(22050, 16, 2)))
            foreach (var s in ToneWithKicks(22050, 2)) { writer.WriteSample(s); writer.WriteSample(s); }
        Environment.SetEnvironmentVariable(WasapiLoopbackCapture.FileSetting, wav);
        try
        {
            AudioFeed.Publish(AudioFrame.Silent);
            // Other tests read the feed; wait until that demand has lapsed.
            Assert.True(CoreTests.WaitFor(() => !AudioFeed.Wanted(TimeSpan.FromSeconds(10)), 11000));
            using var listener = new AudioListener();
            Thread.Sleep(1500);
            Assert.False(listener.Listening);

            var heard = CoreTests.WaitFor(() => AudioFeed.Get().Level > 0, 5000);
            Assert.True(heard);
            Assert.True(listener.Listening);

            // Nobody asks any more: after the idle time the capture closes and silence is published.
            Assert.True(CoreTests.WaitFor(() => !listener.Listening, 15000));
            Assert.Same(AudioFrame.Silent, AudioFeed.Get());
        }
        finally
        {
            Environment.SetEnvironmentVariable(WasapiLoopbackCapture.FileSetting, null);
            File.Delete(wav);
        }
    }
}
