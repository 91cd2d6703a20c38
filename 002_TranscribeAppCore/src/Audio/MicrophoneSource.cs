using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace TranscribeApp.Core.Audio;

/// <summary>The chosen microphone, or the default one, as mono float at the device's own rate.</summary>
public sealed class MicrophoneSource : IAudioSource
{
    private readonly WasapiCapture _capture;
    private float[] _mono = [];

    public MicrophoneSource(string? deviceId = null)
    {
        // Opening the device can fail as well as recording, so both failures reach the caller in
        // the same wording.
        try { _capture = new WasapiCapture(AudioDevices.OpenMicrophone(deviceId)); }
        catch (Exception e) { throw MicrophoneError(e); }
        _capture.DataAvailable += OnData;
        // A null exception means a normal stop.
        _capture.RecordingStopped += (_, e) => Ended?.Invoke(e.Exception is null ? null : MicrophoneError(e.Exception));
    }

    public int SampleRate => _capture.WaveFormat.SampleRate;
    public event Action<float[], int>? Samples;
    public event Action<Exception?>? Ended;

    public void Start()
    {
        try { _capture.StartRecording(); }
        catch (Exception e) { throw MicrophoneError(e); }
    }

    public void Stop() => _capture.StopRecording();

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // _mono is passed by ref so the conversion can grow or replace it. Listeners get it with a
        // frame count: only the first frames entries are valid, and the array may be the same one
        // on the next call.
        var frames = WasapiMono.Convert(_capture.WaveFormat, e.Buffer, e.BytesRecorded, ref _mono);
        // A block that yields no frames raises nothing.
        if (frames > 0) Samples?.Invoke(_mono, frames);
    }

    /// <summary>A device failure, said in words a person can act on.</summary>
    public static Exception MicrophoneError(Exception e)
    {
        // HResult is compared as unsigned so the hex literals match. Any other code keeps the
        // device's own message, and the cause stays as the inner exception.
        var message = (uint)e.HResult switch
        {
            0x80070005 => "O Windows bloqueou o acesso ao microfone. Libere em Configurações > Privacidade > Microfone.",
            0x88890004 => "O microfone foi desconectado.",
            0x8889000A => "O microfone está em uso exclusivo por outro aplicativo.",
            0x80070490 => "Nenhum microfone encontrado. Conecte um e tente de novo.",
            _ => $"Não deu para usar o microfone: {e.Message}",
        };
        return new InvalidOperationException(message, e);
    }

    public void Dispose() => _capture.Dispose();
}
