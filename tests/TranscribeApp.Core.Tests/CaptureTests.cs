/*
 * Runs RecordingSession over a test microphone and a test live engine. The microphone raises 10 ms
 * blocks at 48 kHz on demand; the engine counts the PCM bytes it receives and lets the test push
 * live updates. The tests follow duration, live text and audio through pause, stop and resume.
 * They also check that discarding removes the row and the WAV, and that recording continues when
 * the live engine fails to get a speech token.
 */
using TranscribeApp.Core.Audio;
using TranscribeApp.Core.Capture;
using TranscribeApp.Core.Foundry;

namespace TranscribeApp.Core.Tests;

/// <summary>A recording session over a test microphone and a test live engine.</summary>
public sealed class CaptureTests : IDisposable
{
    private sealed class TestSource : IAudioSource
    {
        public int SampleRate => 48_000;
        public event Action<float[], int>? Samples;
        public event Action<Exception?>? Ended { add { } remove { } }
        public bool Running { get; private set; }
        public void Start() => Running = true;
        public void Stop() => Running = false;
        public void Dispose() { }

        /// <summary>Ten milliseconds of a quiet tone.</summary>
        public void Speak(int blocks = 1)
        {
            // 480 samples at 48 kHz are 10 ms, so Speak(n) adds n × 10 ms.
            var block = Enumerable.Range(0, 480).Select(i => 0.1f * MathF.Sin(i / 10f)).ToArray();
            for (var i = 0; i < blocks; i++) Samples?.Invoke(block, block.Length);
        }
    }

    private sealed class TestEngine : ILiveEngine
    {
        public event Action<LiveUpdate>? Update;
        public event Action<string>? Failed { add { } remove { } }
        /// <summary>
        /// Writes may arrive on another thread, so the count is updated and read through
        /// Interlocked.
        /// </summary>
        public long Received;
        public Task ConnectAsync(CancellationToken ct) => Task.CompletedTask;
        public void Write(byte[] pcm16k) => Interlocked.Add(ref Received, pcm16k.Length);
        public Task StopAsync(TimeSpan timeout) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        public void Say(LiveUpdate update) => Update?.Invoke(update);
    }

    private readonly TempApp _app = new();
    private readonly TestSource _source = new();
    private readonly TestEngine _engine = new();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Each test supplies the engine as a factory, so one test can swap in a real transcriber.
    /// </summary>
    private RecordingSession Session(Func<ILiveEngine> engine) =>
        new(_app.Store, _app.Queue, _app.Paths, _source, engine, "ExpressRoute");

    [Fact]
    public async Task Live_text_and_audio_flow_while_recording_and_pausing_drops_audio()
    {
        await using var session = Session(() => _engine);
        var changed = 0;
        session.TranscriptChanged += () => changed++;
        await session.StartAsync();
        Assert.True(_source.Running);

        _source.Speak(10);
        _engine.Say(new LiveUpdate("a", false, "bom", "1"));
        // A partial and a final update with the same id collapse into a single item that carries
        // the final text.
        _engine.Say(new LiveUpdate("a", true, "bom dia", "1"));
        Assert.Equal(100, session.Duration.TotalMilliseconds, 2);
        Assert.Equal("bom dia", Assert.Single(session.Transcript.Items).Text);
        Assert.True(changed >= 2);
        for (var i = 0; i < 100 && Interlocked.Read(ref _engine.Received) < 3_000; i++) await Task.Delay(10);
        // 100 ms of 16 kHz, 16-bit mono is 3,200 bytes; the lower bound leaves room for samples
        // still held inside the resampler.
        Assert.InRange(Interlocked.Read(ref _engine.Received), 3_100, 3_200);

        session.Pause();
        _source.Speak(10);
        // Blocks raised while paused are dropped, so the duration stays at 100 ms.
        Assert.Equal((SessionState.Paused, 100.0), (session.State, Math.Round(session.Duration.TotalMilliseconds)));

        session.Resume();
        _source.Speak(10);
        session.Stop();
        _source.Speak(10);
        // Ten blocks after resuming add 100 ms; the blocks raised after Stop are dropped again.
        Assert.Equal((SessionState.Stopped, 200.0), (session.State, Math.Round(session.Duration.TotalMilliseconds)));

        // A stopped session can still be resumed.
        session.Resume();
        Assert.Equal(SessionState.Recording, session.State);
    }

    [Fact]
    public async Task Discarding_leaves_no_row_and_no_wav()
    {
        await using var session = Session(() => _engine);
        await session.StartAsync();
        var id = session.RecordingId!;
        _source.Speak(5);
        Assert.True(File.Exists(_app.Paths.WorkingWav(id)));
        Assert.NotNull(_app.Store.GetDetail(id));

        await session.DiscardAsync();

        Assert.Equal(SessionState.Discarded, session.State);
        Assert.False(_source.Running);
        Assert.False(File.Exists(_app.Paths.WorkingWav(id)));
        Assert.Null(_app.Store.GetDetail(id));
    }

    [Fact]
    public async Task Without_a_sign_in_the_recording_goes_on_without_live_text()
    {
        // Default options and an empty auth folder mean nobody is signed in when the engine asks
        // for its speech token.
        var tokens = new TokenProvider(new FoundryOptions(), _app.Paths.Auth);
        var access = new PersonalAzureAccess(new FoundryOptions(), tokens);
        await using var session = Session(() => new SpeechLiveTranscriber(new FoundryOptions(), ct => access.SpeechTokenAsync(null, ct), ""));

        await session.StartAsync();
        // Waits up to about 2 s for the connection attempt to settle.
        for (var i = 0; i < 200 && session.LiveConnecting; i++) await Task.Delay(10);

        Assert.StartsWith("Sem texto ao vivo. Entre na sua conta do Azure", session.LiveProblem);
        Assert.True(tokens.NeedsSignIn);
        _source.Speak(5);
        Assert.Equal(SessionState.Recording, session.State);
        // Five blocks still count as 50 ms, though no live text is produced.
        Assert.Equal(50, session.Duration.TotalMilliseconds, 2);
    }
}
