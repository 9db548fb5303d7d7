// Stand-in for NAudio's WASAPI loopback capture, which needs Windows. Instead of what the sound card
// plays, it "plays" the WAV file named by the MYRGB_AUDIO_FILE setting in real time, looping, and
// hands out its blocks as captured audio. With no file set it fails the way a machine with no
// output device does.
namespace NAudio.Wave;

public sealed class WasapiLoopbackCapture : IWaveIn
{
    public const string FileSetting = "MYRGB_AUDIO_FILE";

    private readonly WaveFileReader _reader;
    private volatile bool _recording;
    private Thread? _thread;

    public WasapiLoopbackCapture()
    {
        var path = Environment.GetEnvironmentVariable(FileSetting);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException($"No audio output device (set {FileSetting} to a WAV file).");
        _reader = new WaveFileReader(path);
        WaveFormat = _reader.WaveFormat;
    }

    public WaveFormat WaveFormat { get; set; }
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        _recording = true;
        _thread = new Thread(Play) { IsBackground = true, Name = "Audio capture stand-in" };
        _thread.Start();
    }

    /// <summary>Hands out 20 ms blocks at the pace they would play.</summary>
    private void Play()
    {
        var block = new byte[Math.Max(WaveFormat.BlockAlign, WaveFormat.AverageBytesPerSecond / 50 / WaveFormat.BlockAlign * WaveFormat.BlockAlign)];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long sent = 0;
        Exception? error = null;
        try
        {
            while (_recording)
            {
                var n = _reader.Read(block, 0, block.Length);
                if (n <= 0) { _reader.Position = 0; continue; }
                DataAvailable?.Invoke(this, new WaveInEventArgs(block, n));
                sent += n;
                var ahead = sent * 1000.0 / WaveFormat.AverageBytesPerSecond - clock.Elapsed.TotalMilliseconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromMilliseconds(ahead));
            }
        }
        catch (Exception ex) { error = ex; }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void StopRecording()
    {
        _recording = false;
        if (_thread is { } t && t != Thread.CurrentThread) t.Join(TimeSpan.FromSeconds(1));
    }

    public void Dispose()
    {
        StopRecording();
        _reader.Dispose();
    }
}
