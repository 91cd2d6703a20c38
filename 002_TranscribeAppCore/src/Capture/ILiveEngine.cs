namespace TranscribeApp.Core.Capture;

/// <summary>
/// Abstraction over the Azure Speech real-time pipeline, so the session logic can be tested headlessly without a Speech
/// subscription or a real microphone.
/// </summary>
public interface ILiveEngine : IAsyncDisposable
{
    event Action<LiveUpdate> Update;
    event Action<string> Failed;

    Task ConnectAsync(CancellationToken ct);
    /// <summary>
    /// The name states the expected input: 16 kHz PCM16 bytes.
    /// </summary>
    void Write(byte[] pcm16k);
    /// <summary>
    /// The timeout bounds how long stopping may wait.
    /// </summary>
    Task StopAsync(TimeSpan timeout);
}

/// <summary>
/// Saved and Discarded are both end states after Stopped.
/// </summary>
public enum SessionState { Idle, Recording, Paused, Stopped, Saving, Saved, Discarded }
