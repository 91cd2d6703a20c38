using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TranscribeApp.Core.Audio;

/// <summary>
/// One playback device's loopback, conversion, and jitter buffer as one unit — built as a whole, mixed, and disposed as a whole.
/// </summary>
internal sealed class LoopChannel : IDisposable
{
    readonly BufferedWaveProvider _buffer;
    readonly ISampleProvider _atMicRate;
    readonly object _lock = new();
    float[] _mono = [];

    public LoopChannel(MMDevice device, TimeSpan delay, int micRate, Action<string> stopped)
    {
        Name = device.FriendlyName;
        Capture = new WasapiLoopbackCapture(device);

        // Holds mono float at the device's own rate; resampling happens on the read side.
        _buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(Capture.WaveFormat.SampleRate, 1))
        {
            ReadFully = false,   // an underrun returns short instead of zero-filled
            BufferDuration = TimeSpan.FromSeconds(3),
            DiscardOnBufferOverflow = true,
        };
        Jitter = new JitterBuffer(_buffer, delay);
        // Resampled to the mic's rate only when the device runs at another one.
        _atMicRate = Capture.WaveFormat.SampleRate == micRate
            ? Jitter : new WdlResamplingSampleProvider(Jitter, micRate);

        Capture.DataAvailable += OnData;
        // A device that fails mid-session (unplugged headset) is reported through the callback so the owner learns of it.
        Capture.RecordingStopped += (_, e) =>
        {
            // A clean stop reports nothing; only an exception reaches the owner.
            if (e.Exception != null) stopped(e.Exception.Message);
        };
    }

    public string Name { get; }
    public WasapiLoopbackCapture Capture { get; }
    public JitterBuffer Jitter { get; }

    /// Pull up to <paramref name="frames"/> at the microphone's rate (the mixer calls this from the capture thread; the
    /// jitter-buffer side feeds under the same lock).
    public int Read(float[] target, int frames)
    {
        // Reading and AddSamples run on different capture threads, so both take this lock.
        lock (_lock)
            return _atMicRate.Read(target, 0, frames);
    }

    void OnData(object? sender, WaveInEventArgs e)
    {
        var frames = WasapiMono.Convert(Capture.WaveFormat, e.Buffer, e.BytesRecorded, ref _mono);
        if (frames == 0) return;
        // A fresh array per callback, copied from the reused mono buffer.
        var bytes = new byte[frames * 4];
        Buffer.BlockCopy(_mono, 0, bytes, 0, bytes.Length);
        lock (_lock)
            _buffer.AddSamples(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        Capture.Dispose();
    }
}
