using MyRGB.Core.Audio;

namespace MyRGB.Audio;

/// <summary>
/// Mono samples in, <see cref="AudioFrame"/> out: a 32-band spectrum, overall loudness and a
/// crude beat detector. FFT of <see cref="FftSize"/> samples every <see cref="Hop"/> (about
/// 43 times a second at 44.1 kHz) over a sliding Hann window. Bands are log-spaced from 40 Hz
/// to 16 kHz, so the bass gets a fair share of the bands.
/// Level and the spectrum are normalised against slow-decaying peaks (AGC) with a floor, so a
/// quiet passage shows as a calm frame rather than amplified noise.
/// </summary>
public sealed class SpectrumAnalyzer
{
    public const int FftSize = 2048;
    public const int Hop = 1024;

    private const int Bands = AudioFrame.BandCount;
    private const double MinHz = 40, MaxHz = 16_000;

    private readonly float[] _ring = new float[FftSize];
    private readonly double[] _re = new double[FftSize], _im = new double[FftSize];
    private readonly double[] _window = new double[FftSize];
    private readonly (int Lo, int Hi)[] _bands = new (int, int)[Bands];
    private readonly float[] _shown = new float[Bands];
    private readonly double[] _bassHistory = new double[48];
    private readonly double _hopSeconds;

    private int _filled;                 // samples accumulated toward a frame
    private int _sinceHop;
    private int _historyAt;
    private int _write;
    private long _beats;
    private float _level;
    private double _levelPeak = 1e-4;
    private double _spectrumPeak = 0.02;
    private double _sinceBeat = 1;

    public AudioFrame Frame { get; private set; } = AudioFrame.Silent;

    public SpectrumAnalyzer(int sampleRate)
    {
        // At 44.1 kHz a hop is 1024/44100 ≈ 23 ms; the beat refractory window counts in these
        // units.
        _hopSeconds = (double)Hop / sampleRate;
        for (int i = 0; i < FftSize; i++)
            _window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FftSize - 1));   // Hann

        double hzPerBin = (double)sampleRate / FftSize;
        double ratio = MaxHz / MinHz;
        for (int b = 0; b < Bands; b++)
        {
            double lo = MinHz * Math.Pow(ratio, (double)b / Bands);
            double hi = MinHz * Math.Pow(ratio, (double)(b + 1) / Bands);
            // Bin 0 (DC) is never used. At 44.1 kHz a bin is about 21.5 Hz, so the lowest bands
            // share bins 1-2.
            int first = Math.Clamp((int)(lo / hzPerBin), 1, FftSize / 2 - 1);
            // Every band gets at least one bin, even where the log spacing is narrower than a bin.
            int last = Math.Clamp((int)Math.Ceiling(hi / hzPerBin), first + 1, FftSize / 2);
            _bands[b] = (first, last);
        }
    }

    /// <summary>
    /// Feeds mono samples; returns true when a fresh frame is ready (it also stays in
    /// <see cref="Frame"/> until the next one). Cheap on purpose — this runs on the capture
    /// thread every few milliseconds.
    /// </summary>
    public bool Push(ReadOnlySpan<float> samples)
    {
        bool fresh = false;
        foreach (float s in samples)
        {
            _ring[_write] = s;
            _write = (_write + 1) % FftSize;
            if (_filled < FftSize) _filled++;
            // No frame until the ring has filled once; after that one frame per Hop samples, so
            // windows overlap by half.
            if (++_sinceHop < Hop || _filled < FftSize) continue;

            _sinceHop = 0;
            Analyze();
            fresh = true;
        }
        return fresh;
    }

    private void Analyze()
    {
        double rms2 = 0;
        for (int i = 0; i < FftSize; i++)
        {
            // _write points at the oldest sample, so reading from it puts the window in time
            // order.
            float s = _ring[(_write + i) % FftSize];     // oldest first
            _re[i] = s * _window[i];
            _im[i] = 0;
            rms2 += s * s;
        }
        Fft(_re, _im);

        // Fresh arrays each frame because the published AudioFrame keeps the spectrum array.
        var linear = new double[Bands];
        var linBands = new float[Bands];
        double bass = 0, peakNow = 0;
        for (int b = 0; b < Bands; b++)
        {
            var (lo, hi) = _bands[b];
            double sum = 0, peak = 0;
            for (int i = lo; i < hi; i++)
            {
                double m = _re[i] * _re[i] + _im[i] * _im[i];
                sum += m;
                peak = Math.Max(peak, m);
            }
            // dBFS of the loudest bin in the band (a Hann-windowed full-scale sine peaks at
            // FftSize/4, so that's the top of the scale), -65 dB to -20 dB mapped onto 0-1
            double db = 20 * Math.Log10(Math.Sqrt(peak) / (FftSize / 4.0) + 1e-9);
            // Example: -20 dB maps to 1, -42.5 dB to 0.5, anything under -65 dB to 0.
            linBands[b] = (float)Math.Clamp((db + 65) / 45, 0, 1);
            // Band power in log space — what the eye sees as loudness
            double log = Math.Log10(1 + Math.Sqrt(sum / (hi - lo)) * 10);
            // The four lowest bands, roughly 40-80 Hz, make up the beat detector's bass measure.
            if (b < 4) bass += log;
            // Pinking for display: the tilt keeps high bands from going structurally
            // dark over music's natural spectral slope
            linear[b] = log * (1 + 1.5 * b / Bands);
            peakNow = Math.Max(peakNow, linear[b]);
        }

        // The peak decays 0.3% per frame (about 12% a second at 43 frames) and never drops below
        // 0.02, so near-silence isn't scaled up to full bars.
        _spectrumPeak = Math.Max(peakNow, Math.Max(_spectrumPeak * 0.997, 0.02));
        var spectrum = new float[Bands];
        for (int b = 0; b < Bands; b++)
        {
            float target = (float)Math.Clamp(linear[b] / _spectrumPeak, 0, 1);
            // Rises fast and falls slowly so bars jump on transients and fade smoothly.
            _shown[b] = target > _shown[b]
                ? _shown[b] + (target - _shown[b]) * 0.7f    // attack
                : _shown[b] + (target - _shown[b]) * 0.18f;  // release
            spectrum[b] = _shown[b];
        }

        double rms = Math.Sqrt(rms2 / FftSize);
        // Floor of 0.005 RMS: quieter input reads as a low level, not full scale.
        _levelPeak = Math.Max(rms, Math.Max(_levelPeak * 0.997, 0.005));
        float levelTarget = (float)Math.Clamp(rms / _levelPeak, 0, 1);
        // Level jumps up at once and decays 20% of the gap each frame.
        _level = levelTarget > _level ? levelTarget : _level + (levelTarget - _level) * 0.2f;

        // Beat: the frame's bass power clearly above its own recent average, and past the
        // refractory window.
        double avg = _bassHistory.Average();
        _bassHistory[_historyAt++ % _bassHistory.Length] = bass;
        _sinceBeat += _hopSeconds;
        // Example: an average of 0.2 needs bass above 0.27; the 0.25 s gap caps detection at about
        // 240 BPM.
        if (bass > avg * 1.35 && bass > 0.08 && _sinceBeat > 0.25)
        {
            _beats++;
            _sinceBeat = 0;
        }

        // Below 1e-5 RMS the level reads 0 outright instead of decaying from its last value.
        Frame = new AudioFrame(rms < 1e-5 ? 0 : _level, spectrum, _beats, linBands);
    }

    /// <summary>In-place radix-2 FFT; <paramref name="re"/>/<paramref name="im"/> both
    /// power-of-two length. Exposed for tests.</summary>
    internal static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // Bit-reversal permutation; n must be a power of two or the pairing breaks.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            double wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    double tr = re[b] * cr - im[b] * ci, ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    (cr, ci) = (cr * wr - ci * wi, cr * wi + ci * wr);
                }
            }
        }
    }
}
