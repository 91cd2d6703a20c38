using System.Threading.Channels;
using TranscribeApp.Core.Audio;
using TranscribeApp.Core.Data;
using TranscribeApp.Core.Foundry;

namespace TranscribeApp.Core.Capture;

/// <summary>
/// One gravação, da captura ao arquivo final: mic → AudioPipeline → (WAV de trabalho +
/// texto ao vivo no LiveTranscript). Pausar segura o pipeline. Parar fecha o WAV, salva o
/// AAC, grava o recording com os segmentos ao vivo e enfileira job "finalize".
/// Descartar não salva nada.
/// </summary>
public sealed class RecordingSession(
    RecordingStore store, JobQueue jobs, AppPaths paths,
    IAudioSource source, Func<ILiveEngine> liveFactory, string context,
    TranslateSpec? translate = null)
    : IAsyncDisposable
{
    /// <summary>O texto ao vivo, também usado ao salvar.</summary>
    public LiveTranscript Transcript { get; } = new();

    public SessionState State { get; private set; }
    public string? RecordingId => _recording?.Id;
    public TimeSpan Duration => _pipeline?.Duration ?? TimeSpan.Zero;
    public string? LiveProblem { get; private set; }

    /// <summary>True de abrir a gravação até o SDK confirmar a sessão. A captura já roda.</summary>
    public bool LiveConnecting { get; private set; }

    public event Action? TranscriptChanged;
    public event Action<float>? LevelChanged;
    public event Action? StateChanged;
    public event Action<Exception?>? SourceEnded;

    private readonly IAudioSource _source = source;
    private readonly Func<ILiveEngine>? _liveFactory = liveFactory;
    private readonly string _context = context;
    private readonly TranslateSpec? _translate = translate;

    private AudioPipeline? _pipeline;
    private ILiveEngine? _live;

    private Channel<byte[]>? _liveFeed;
    private Task? _liveTask;

    private Recording? _recording;

    /// <summary>O motor e o áudio sobem ao mesmo tempo.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        _recording = store.CreateRecording(_translate is null ? RecordingKind.Transcribe : RecordingKind.Translate, "mic", _context, _translate);
        _pipeline = new AudioPipeline(_source.SampleRate, paths.WorkingWav(_recording.Id));
        _pipeline.Level += OnLevel;
        _source.Samples += _pipeline.Push;
        _source.Ended += e => SourceEnded?.Invoke(e);

        // Texto ao vivo é opcional. Sem ele a gravação continua gravação.
        if (_liveFactory is not null)
        {
            _live = _liveFactory();
            _live.Update += u => { Transcript.Apply(u); TranscriptChanged?.Invoke(); };
            _live.Failed += message => LiveProblem = message;
            _liveFeed = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true });
            // The pipeline callback only enqueues the audio. The live engine may still be
            // connecting or slow, and the unbounded channel means capture never waits on it.
            _pipeline.Pcm16k += pcm => _liveFeed.Writer.TryWrite(pcm);
            LiveConnecting = true;
            // Capture starts without waiting for the connection. LiveConnecting stays true until
            // ConnectAsync finishes or fails.
            _liveTask = Task.Run(FeedLiveAsync);
        }
        else
            LiveProblem = "Texto ao vivo desligado.";

        try { _source.Start(); }
        catch
        {
            _liveFeed?.Writer.TryComplete();
            _pipeline.Close();
            File.Delete(paths.WorkingWav(_recording.Id));
            store.Delete(_recording.Id);
            throw;
        }
        SetState(SessionState.Recording);
        await Task.CompletedTask;
    }

    private async Task FeedLiveAsync()
    {
        var reader = _liveFeed!.Reader;
        try
        {
            // After 20 s the connection gives up with OperationCanceledException, which maps to
            // the message about the 20 s limit.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _live!.ConnectAsync(timeout.Token);
        }
        catch (Exception ex)
        {
            LiveProblem = ex switch
            {
                SignInRequiredException se => $"Sem texto ao vivo. {se.Message}",
                OperationCanceledException => "O texto ao vivo não conectou em 20 s. A gravação continua e o texto vem depois.",
                FoundryException fe => fe.Message,
                _ => "Sem texto ao vivo agora. A gravação continua e o texto vem depois.",
            };
            LiveConnecting = false;
            // Once the connection fails, the feed keeps receiving audio until the writer is
            // completed, so the reader must still drain it. Without this loop the channel has no
            // reader and the unbounded buffer keeps growing for the whole recording.
            await foreach (var _ in reader.ReadAllAsync()) { } // descarta o áudio que chega sem sessão
            return;
        }
        LiveConnecting = false;
        TranscriptChanged?.Invoke();
        await foreach (var pcm in reader.ReadAllAsync())
            _live.Write(pcm);
    }

    private async Task DrainLiveAsync(TimeSpan timeout)
    {
        // Completing the writer lets ReadAllAsync finish in FeedLiveAsync. The wait is bounded by
        // the timeout, so a stuck engine cannot block saving or discarding.
        _liveFeed?.Writer.TryComplete();
        if (_liveTask is not null)
            await Task.WhenAny(_liveTask, Task.Delay(timeout));
    }

    /// <summary>Pausa o pipeline.</summary>
    public void Pause()
    {
        if (State != SessionState.Recording) return;
        _pipeline!.Paused = true;
        SetState(SessionState.Paused);
    }

    /// <summary>Continua de onde parou.</summary>
    public void Resume()
    {
        // Resuming is also allowed from Stopped, because Stop only pauses the pipeline and leaves
        // the WAV open.
        if (State is not (SessionState.Paused or SessionState.Stopped)) return;
        _pipeline!.Paused = false;
        SetState(SessionState.Recording);
    }

    /// <summary>Pausa o pipeline e mantém o WAV e o texto para salvar ou continuar.</summary>
    public void Stop()
    {
        if (State is not (SessionState.Recording or SessionState.Paused)) return;
        _pipeline!.Paused = true;
        SetState(SessionState.Stopped);
    }

    /// <summary>Fecha a captura, termina o live, encoda AAC e enfileira o finalize no batch.</summary>
    public async Task<string> SaveAsync(string? title)
    {
        if (_recording is null || State is SessionState.Saving or SessionState.Saved)
            throw new InvalidOperationException("nada para salvar");
        // Saving is set before the first await, so a second SaveAsync call or a DiscardAsync call
        // during the save returns early or throws.
        SetState(SessionState.Saving);

        _source.Stop();
        // The order matters here. The source stops first so no more audio arrives, the queued
        // audio goes to the engine, the engine stops, and the pipeline closes last so the WAV is
        // complete before it is encoded.
        await DrainLiveAsync(TimeSpan.FromSeconds(10));
        if (_live is not null)
            await _live.StopAsync(TimeSpan.FromSeconds(4));
        _pipeline!.Close();

        var id = _recording.Id;
        var audioFile = id + ".m4a";
        await Task.Run(() => AudioFiles.EncodeAac(paths.WorkingWav(id), paths.AudioFile(audioFile)));
        store.AddLiveSegments(id, Transcript.ToSegments(), _translate);
        // Duration is read after Close, so it covers every block the pipeline accepted. With 90 s
        // recorded, the stored length is 90000 ms.
        store.CompleteCapture(id, audioFile, (long)_pipeline.Duration.TotalMilliseconds, title);
        jobs.Enqueue(JobKind.Finalize, id);
        SetState(SessionState.Saved);
        return id;
    }

    /// <summary>Para tudo e apaga o WAV e o recording. Nada foi salvo, não deixa rastro.</summary>
    public async Task DiscardAsync()
    {
        if (_recording is null || State is SessionState.Saving or SessionState.Saved)
            return;
        _source.Stop();
        // Discarding uses short timeouts because nothing is kept and any live text that is still
        // pending is not needed.
        await DrainLiveAsync(TimeSpan.FromMilliseconds(200));
        if (_live is not null)
            await _live.StopAsync(TimeSpan.FromMilliseconds(200));
        _pipeline?.Close();
        File.Delete(paths.WorkingWav(_recording.Id));
        store.Delete(_recording.Id);
        SetState(SessionState.Discarded);
    }

    private void OnLevel(float rms, int blockMs) => LevelChanged?.Invoke(rms);

    private void SetState(SessionState state)
    { State = state; StateChanged?.Invoke(); }

    public async ValueTask DisposeAsync()
    {
        // Disposing an unsaved session discards it, so the working WAV and the row do not remain.
        if (State is SessionState.Recording or SessionState.Paused or SessionState.Stopped)
            await DiscardAsync();
        if (_live is not null) await _live.DisposeAsync();
        _pipeline?.Dispose();
        _source.Dispose();
    }
}
