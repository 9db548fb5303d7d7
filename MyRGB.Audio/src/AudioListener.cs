using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MyRGB.Core.Audio;
using NAudio.Wave;

namespace MyRGB.Audio;

/// <summary>
/// Taps the system's audio output, runs it through <see cref="SpectrumAnalyzer"/> and publishes
/// the result to <see cref="AudioFeed"/> for anything that asks for it. WASAPI loopback captures
/// whatever is playing on the default render endpoint.
///
/// <para>The capture only runs while something's listening: the music effects call
/// <see cref="AudioFeed.Wanted"/> when they want audio, and nothing for <see cref="IdleAfter"/>
/// means the capture is dropped; the next request reopens it. A capture that stops on its own
/// is cleared so the next tick can start a fresh one.</para>
/// </summary>
public sealed class AudioListener : IDisposable
{
    private static readonly TimeSpan IdleAfter = TimeSpan.FromSeconds(10);

    private readonly ILogger _log;
    private readonly object _gate = new();
    // First tick after a second, then every 100 ms: the tick opens and drops the capture and
    // feeds silence while the output is quiet.
    private readonly Timer _timer;
    private WasapiLoopbackCapture? _capture;
    private SpectrumAnalyzer? _analyzer;
    private long _lastData;                           // Environment.TickCount64 of the latest data block
    private float[] _mono = [];
    private bool _disposed;

    public AudioListener(ILogger? log = null)
    {
        _log = log ?? NullLogger.Instance;
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(100));
    }

    /// <summary>Whether the capture is currently open. (For tests and diagnostics.)</summary>
    public bool Listening { get { lock (_gate) return _capture is not null; } }

    private void Tick()
    {
        WasapiLoopbackCapture? drop = null;
        lock (_gate)
        {
            if (_disposed) return;

            // Counts as wanted only if some effect asked within the last IdleAfter; past that the
            // capture is dropped.
            bool wanted = AudioFeed.Wanted(IdleAfter);
            if (wanted && _capture is null)
            {
                Start();
                // Returns without the silence check: a capture just opened has no data yet and its
                // _lastData is stale.
                return;
            }
            if (!wanted && _capture is not null)
            {
                drop = Detach();
            }
            else if (_capture is not null && _analyzer is not null
                     && Environment.TickCount64 - Volatile.Read(ref _lastData) > 150)
            {
                // Loopback delivers no data while nothing is playing, so nothing would decay:
                // the level and the beat detector would sit at their last values. Feed a hop of
                // silence instead.
                if (_analyzer.Push(new float[SpectrumAnalyzer.Hop])) AudioFeed.Publish(_analyzer.Frame);
            }
        }
        // Stopping waits for the capture thread, which may be blocked on _gate in OnData, so this
        // must run after the lock is released.
        Shut(drop);
    }

    private void Start()
    {
        WasapiLoopbackCapture? capture = null;
        try
        {
            // Opening can throw when there's no render device; the catch leaves _capture null so
            // the next tick, 100 ms later, retries.
            capture = new WasapiLoopbackCapture();
            // The analyzer is rebuilt per capture because band edges depend on the endpoint's
            // sample rate.
            _analyzer = new SpectrumAnalyzer(capture.WaveFormat.SampleRate);
            capture.DataAvailable += OnData;
            capture.RecordingStopped += OnStopped;
            capture.StartRecording();
            // Assigned only after StartRecording succeeds, so a failed start never leaves a
            // half-open capture.
            _capture = capture;
            _log.LogInformation("Listening to audio for music effects ({Format})", capture.WaveFormat);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Couldn't listen to audio");
            // A capture that opened but wouldn't start is released before the next try.
            capture?.Dispose();
            _capture = null;
        }
    }

    /// <summary>
    /// Drops the capture and publishes silence, with the lock held. Returns the capture for
    /// <see cref="Shut"/>, which runs outside the lock, because stopping the recording waits for
    /// the capture thread, and that thread may be waiting on this same lock to publish data.
    /// </summary>
    private WasapiLoopbackCapture? Detach()
    {
        var capture = _capture;
        _capture = null;
        if (capture is not null)
        {
            // Unhooked before stopping so late blocks from the old capture don't feed the
            // analyzer.
            capture.DataAvailable -= OnData;
            capture.RecordingStopped -= OnStopped;
        }
        AudioFeed.Publish(AudioFrame.Silent);
        return capture;
    }

    private void Shut(WasapiLoopbackCapture? capture)
    {
        if (capture is null) return;
        try { capture.StopRecording(); capture.Dispose(); }
        catch (Exception ex) { _log.LogDebug(ex, "Stopping audio capture"); }
    }

    // If the capture stops on its own (device change, for example) clear it so the next tick
    // brings a fresh one up. Guarded on identity: a capture that was already detached reports
    // "stopped" too, and must not clear one started since.
    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is { } ex) _log.LogInformation(ex, "Audio capture stopped");
        WasapiLoopbackCapture? finished = null;
        lock (_gate)
        {
            // Called on the capture's thread; a detached capture also reaches here and returns
            // without touching the current one.
            if (!ReferenceEquals(_capture, sender)) return;    // replaced by a fresh capture

            finished = Detach();
        }
        // The teardown runs off the capture's own thread.
        _ = Task.Run(() => Shut(finished));
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        var src = sender as WasapiLoopbackCapture;
        // Unknown sender or empty block: ignored without refreshing _lastData, so the silence fill
        // still runs.
        if (src is null || e.BytesRecorded == 0) return;
        Volatile.Write(ref _lastData, Environment.TickCount64);

        var fmt = src.WaveFormat;
        // Guards the divisions below against a format reporting zero channels.
        int channels = Math.Max(1, fmt.Channels);
        int bytesPerSample = fmt.BitsPerSample / 8;
        // A trailing partial frame is dropped. Example: 3843 bytes of stereo float (8 bytes a
        // frame) gives 480 frames.
        int frames = e.BytesRecorded / (bytesPerSample * channels);
        // Grown only, never shrunk; reused across blocks to keep allocation off the capture
        // thread.
        if (_mono.Length < frames) _mono = new float[frames];

        var buffer = e.Buffer.AsSpan(0, e.BytesRecorded);
        for (int f = 0; f < frames; f++)
        {
            float sum = 0f;
            for (int c = 0; c < channels; c++)
            {
                int o = (f * channels + c) * bytesPerSample;
                sum += bytesPerSample switch
                {
                    4 => BitConverter.ToSingle(buffer[o..]),                 // 32-bit float (the usual)
                    2 => BitConverter.ToInt16(buffer[o..]) / 32768f,          // 16-bit
                    3 => ((buffer[o] | buffer[o + 1] << 8 | (sbyte)buffer[o + 2] << 16)) / 8388608f,
                    _ => 0
                };
            }
            // Averaged, not summed, so stereo at full scale stays within -1..1.
            _mono[f] = sum / channels;
        }

        lock (_gate)
        {
            // The analyzer is shared with the timer's silence feed, so pushes are serialised under
            // _gate. A block already under way when its capture was detached is dropped.
            if (ReferenceEquals(_capture, src) && _analyzer is not null && _analyzer.Push(_mono.AsSpan(0, frames)))
                AudioFeed.Publish(_analyzer.Frame);
        }
    }

    public void Dispose()
    {
        WasapiLoopbackCapture? capture;
        // _disposed is set under the lock so a tick already waiting returns instead of reopening
        // the capture.
        lock (_gate) { _disposed = true; capture = Detach(); }
        _timer.Dispose();
        Shut(capture);
    }
}
