using NAudio.Wave;

namespace TranscribeApp.Core.Audio;

/// <summary>
/// The read side of a loopback buffer: lets nothing through until <c>delay</c> of audio is held,
/// then reads what is there. A read that comes back short is an underrun; it is counted, and the
/// buffer holds back again until the delay is rebuilt.
/// </summary>
public sealed class JitterBuffer(BufferedWaveProvider buffer, TimeSpan delay) : ISampleProvider
{
    private readonly ISampleProvider _samples = buffer.ToSampleProvider();
    private bool _primed;
    private int _underruns;

    public WaveFormat WaveFormat => _samples.WaveFormat;

    public int Underruns => Volatile.Read(ref _underruns);

    public int Read(float[] target, int offset, int count)
    {
        if (!_primed)
        {
            if (buffer.BufferedDuration < delay) return 0;
            _primed = true;
        }
        var read = _samples.Read(target, offset, count);
        if (read < count)
        {
            Interlocked.Increment(ref _underruns);
            _primed = false;
        }
        return read;
    }
}
