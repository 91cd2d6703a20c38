namespace TranscribeApp.Core.Audio;

/// <summary>A source of mono float samples at a known rate.</summary>
public interface IAudioSource : IDisposable
{
    int SampleRate { get; }
    /// <summary>
    /// The int is the count of valid samples in the array, which may be longer and is reused after
    /// the handler returns.
    /// </summary>
    event Action<float[], int>? Samples;
    event Action<Exception?>? Ended;
    void Start();
    void Stop();
}
