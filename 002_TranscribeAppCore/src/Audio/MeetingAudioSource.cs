using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace TranscribeApp.Core.Audio;

/// <summary>
/// This computer's voice PLUS the other side of the call, as one mixed mono stream. Microphone: the chosen device, or the
/// default one when none is given. Other side: WASAPI loopback of the default playback devices for media and for
/// communications, each device only once.
/// </summary>
public sealed class MeetingAudioSource : IAudioSource
{
    /// <summary>
    /// Delay applied to loopback only, before it is mixed with the microphone.
    /// </summary>
    public static readonly TimeSpan DefaultLoopbackDelay = TimeSpan.FromMilliseconds(150);

    readonly WasapiCapture _mic;
    readonly List<LoopChannel> _loops = [];
    volatile bool _micMuted;
    /// <summary>
    /// Scratch buffers reused on every microphone callback; they only grow.
    /// </summary>
    float[] _micMono = [], _loopRead = [];
    /// <summary>
    /// Total reads where a loopback channel had less buffered than the microphone asked for.
    /// </summary>
    public int LoopbackUnderruns => _loops.Sum(l => l.Jitter.Underruns);

    public IReadOnlyList<string> LoopbackDevices => _loops.Select(l => l.Name).ToList();

    public MeetingAudioSource(string? micDeviceId = null) : this(DefaultLoopbackDelay, micDeviceId) { }

    /// <param name="loopbackDelay">Extra pad on the loopback stream only.</param>
    public MeetingAudioSource(TimeSpan loopbackDelay, string? micDeviceId = null)
    {
        // Microphone failure is fatal and rethrown in the microphone error shape; loopback failure
        // below is not.
        try { _mic = new WasapiCapture(AudioDevices.OpenMicrophone(micDeviceId)); }
        catch (Exception e) { throw MicrophoneSource.MicrophoneError(e); }
        try
        {
            using var devices = new MMDeviceEnumerator();
            // Media and communications defaults are often the same device; DistinctBy on ID keeps
            // it from being captured and mixed twice.
            var chosen = new[] { Role.Multimedia, Role.Communications }
                .Select(r => devices.GetDefaultAudioEndpoint(DataFlow.Render, r))
                .DistinctBy(d => d.ID).ToList();
            foreach (var device in chosen)
                _loops.Add(new LoopChannel(device, loopbackDelay, _mic.WaveFormat.SampleRate,
                    problem => LoopbackProblem = $"O som do computador parou de ser capturado: {problem}"));
        }
        catch (Exception e)
        {
            // Don't let the OTHER side's trouble end the microphone side: it keeps going, one-sided, and the UI says so.
            // The channels already built go too — nothing else holds their devices.
            foreach (var loop in _loops)
                loop.Dispose();
            _loops.Clear();
            LoopbackProblem = $"Sem som do computador ({e.Message}). Gravando só o microfone.";
        }

        _mic.DataAvailable += OnMic;
        // A null exception means a normal stop; only the microphone's stop raises Ended.
        _mic.RecordingStopped += (_, e) => Ended?.Invoke(e.Exception == null ? null : MicrophoneSource.MicrophoneError(e.Exception));
    }

    public int SampleRate => _mic.WaveFormat.SampleRate;
    public event Action<float[], int>? Samples;
    /// <summary>How the MICROPHONE went — same contract as MicrophoneSource. The loopback channels are NOT this event's business:
    /// their death is reported through LoopbackProblem and the session keeps recording.</summary>
    public event Action<Exception?>? Ended;
    /// <summary>Desk-phone "mute": the loopback keeps going, the microphone falls silent.</summary>
    public bool MicMuted { get => _micMuted; set => _micMuted = value; }
    /// <summary>Set when the loopback couldn't start or died mid-session. The microphone recording is unaffected — the session
    /// saves what it got and tells the user what it couldn't get.</summary>
    public string? LoopbackProblem { get; private set; }

    public void Start()
    {
        // The microphone starts first, so a loopback start failure never prevents microphone
        // recording.
        try { _mic.StartRecording(); } catch (Exception e) { throw MicrophoneSource.MicrophoneError(e); }
        // A loopback channel that fails to start leaves the microphone recording alone; the problem is reported instead.
        foreach (var loop in _loops)
            try { loop.Capture.StartRecording(); }
            catch (Exception e) { LoopbackProblem = $"Sem som do computador ({e.Message}). Gravando só o microfone."; }
    }

    public void Stop()
    {
        _mic.StopRecording();
        foreach (var loop in _loops)
            try { loop.Capture.StopRecording(); }
            catch (InvalidOperationException) { /* the channel already died before Stop */ }
    }

    void OnMic(object? sender, WaveInEventArgs e)
    {
        var frames = WasapiMono.Convert(_mic.WaveFormat, e.Buffer, e.BytesRecorded, ref _micMono);
        if (frames == 0) return;                // format not understood
        // Muting zeroes the microphone samples but still drains the loopback, so its buffer does
        // not fill up and go stale while muted.
        if (_micMuted) Array.Clear(_micMono, 0, frames);  // the loopback keeps reading below
        // Each channel reads up to `frames` at the microphone's rate; only what it returned is mixed in.
        foreach (var loop in _loops)
        {
            // Grown to the largest request so far; never shrunk.
            if (_loopRead.Length < frames) _loopRead = new float[frames];
            var read = loop.Read(_loopRead, frames);
            // A short read mixes only the frames returned, and the rest stay microphone-only.
            Mix(_micMono, _loopRead, Math.Min(read, frames));
        }
        Samples?.Invoke(_micMono, frames);
    }

    public static void Mix(float[] target, float[] add, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var s = target[i] + add[i];
            // Samples within full scale pass unchanged; beyond it tanh soft-limits, e.g. 0.8 + 0.6
            // = 1.4 becomes about 0.885.
            target[i] = s > 1f || s < -1f ? MathF.Tanh(s) : s;
        }
    }

    public void Dispose()
    {
        _mic.Dispose();
        foreach (var loop in _loops)
            loop.Dispose();
    }
}
