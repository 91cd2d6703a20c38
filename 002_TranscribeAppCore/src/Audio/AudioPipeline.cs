using NAudio.Dsp;
using NAudio.Wave;

namespace TranscribeApp.Core.Audio;

/// <summary>
/// Takes mono float samples at the source's rate and turns each block into 16 kHz mono PCM16: it
/// is written to the working WAV and raised as <see cref="Pcm16k"/> for the live engine, with the
/// block's level. While <see cref="Paused"/> the input is dropped, so the WAV holds only what was
/// recorded.
/// </summary>
public sealed class AudioPipeline : IDisposable
{
    public const int Rate = 16_000;

    private readonly object _lock = new();
    private readonly int _sourceRate;
    private readonly WdlResampler? _resampler;
    private WaveFileWriter? _wav;
    private long _written;
    private long _inTotal;
    private float[] _out = [];

    public AudioPipeline(int sampleRate, string workingWavPath)
    {
        _sourceRate = sampleRate;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(workingWavPath))!);
        _wav = new WaveFileWriter(workingWavPath, new WaveFormat(Rate, 16, 1));
        if (sampleRate != Rate)
        {
            _resampler = new WdlResampler();
            _resampler.SetMode(true, 2, false);
            _resampler.SetFilterParms();
            // Feed mode: each call hands in what arrived and takes out what it makes.
            _resampler.SetFeedMode(true);
            _resampler.SetRates(sampleRate, Rate);
        }
    }

    private volatile bool _paused;

    /// <summary>While true, pushed input is dropped.</summary>
    public bool Paused { get => _paused; set => _paused = value; }

    /// <summary>Each written block as 16 kHz mono PCM16 bytes (a fresh array per block).</summary>
    public event Action<byte[]>? Pcm16k;

    /// <summary>The block's RMS level (0..1) and its length in milliseconds.</summary>
    public event Action<float, int>? Level;

    /// <summary>How much audio the WAV holds.</summary>
    public TimeSpan Duration => TimeSpan.FromSeconds(Interlocked.Read(ref _written) / (double)Rate);

    public void Push(float[] samples, int count)
    {
        if (Paused || count <= 0) return;
        byte[] pcm;
        float rms;
        int frames;
        lock (_lock)
        {
            if (_wav is null) return;
            var block = Resample(samples, count, out frames);
            if (frames == 0) return;
            pcm = new byte[frames * 2];
            double sum = 0;
            for (var i = 0; i < frames; i++)
            {
                var s = Math.Clamp(block[i], -1f, 1f);
                sum += s * s;
                BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(s * short.MaxValue));
            }
            rms = (float)Math.Sqrt(sum / frames);
            _wav.Write(pcm, 0, pcm.Length);
            Interlocked.Add(ref _written, frames);
        }
        Pcm16k?.Invoke(pcm);
        Level?.Invoke(rms, frames * 1000 / Rate);
    }

    private float[] Resample(float[] samples, int count, out int frames)
    {
        if (_resampler is null)
        {
            frames = count;
            return samples;
        }
        var needed = Math.Min(count, _resampler.ResamplePrepare(count, 1, out var input, out var at));
        Array.Copy(samples, 0, input, at, needed);
        // No more out than the input so far supports, so the output keeps the input's length.
        _inTotal += needed;
        var room = (int)(_inTotal * Rate / _sourceRate - _written);
        if (_out.Length < room) _out = new float[room];
        frames = _resampler.ResampleOut(_out, 0, needed, room, 1);
        return _out;
    }

    /// <summary>Completes the WAV; later input is ignored.</summary>
    public void Close()
    {
        lock (_lock)
        {
            _wav?.Dispose();
            _wav = null;
        }
    }

    public void Dispose() => Close();
}
