using TranscribeApp.Core.Capture;
using TranscribeApp.Core.Data;
using TranscribeApp.Core.Foundry;

namespace TranscribeApp.Core.Jobs;

/// <summary>Consumes the job queue and runs the work: final transcription, translation,
/// auto-titles and AI actions. Each execution ends in Complete or Fail; jobs left
/// 'running' by a crash are handed back at start-up.</summary>
public sealed class JobWorker : IAsyncDisposable
{
    private const string AnalysisSystemPrompt =
        "Você analisa transcrições de conversas gravadas pelo próprio usuário.\r\nResponda em português do Brasil, em texto simples: tópicos com \"•\", sem títulos em markdown, sem tabelas.\r\nUse só o que está na transcrição. Se algo pedido não aparece nela, diga que não foi mencionado.\r\nNomes de falantes: use os que aparecem na transcrição (ex.: \"Falante 1\", \"Ana\").";

    private readonly JobQueue _queue;
    private readonly RecordingStore _store;
    private readonly Finalizer _finalizer;
    private readonly FoundryHttp _foundry;
    private readonly FinalTranslator _translator;
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public JobWorker(JobQueue queue, RecordingStore store, Finalizer finalizer, FoundryHttp foundry)
        => (_queue, _store, _finalizer, _foundry, _translator) = (queue, store, finalizer, foundry, new FinalTranslator(store, foundry));

    /// <summary>Fired when a job starts or settles (done or failed), so the UI can refresh.</summary>
    public event Action<string>? RecordingChanged;
    public event Action<string, Exception>? JobFailed;

    public void Start()
    {
        _queue.ResetOrphans();
        _store.FailInterruptedRecordings();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    /// <summary>Wakes the loop up (call after enqueueing). The 5s poll is the fallback.</summary>
    public void Kick() => _signal.Release();

    /// <summary>Runs every pending job to the end, then returns.</summary>
    public async Task DrainAsync(CancellationToken ct = default)
    {
        while (_queue.ClaimNext() is { } job)
            await RunOneAsync(job, ct);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_queue.ClaimNext() is { } job)
                {
                    await RunOneAsync(job, ct);
                    continue;
                }
                await _signal.WaitAsync(TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // should not happen (RunOneAsync owns its exceptions) but a failed claim must
                // not kill the queue
                JobFailed?.Invoke("", ex);
                await Task.Delay(2000, ct).ContinueWith(_ => { });
            }
        }
    }

    /// <summary>Runs one claimed job to completion (done or failed).</summary>
    private async Task RunOneAsync(Job job, CancellationToken ct)
    {
        try
        {
            switch (job.Kind)
            {
                case JobKind.Finalize:
                    RecordingChanged?.Invoke(job.RecordingId);
                    await _finalizer.RunAsync(job.RecordingId, ct);
                    var recording = _store.GetDetail(job.RecordingId)?.Recording;
                    // the translation waits for the final transcript (its source)
                    if (recording is { Kind: RecordingKind.Translate })
                        _queue.Enqueue(JobKind.TranslateFinal, job.RecordingId);
                    if (recording is { TitleIsAuto: 1 })
                        _queue.Enqueue(JobKind.Title, job.RecordingId);
                    break;
                case JobKind.TranslateFinal:
                    await _translator.RunAsync(job.RecordingId, ct);
                    break;
                case JobKind.Title:
                    if (_store.TranscriptForPrompt(job.RecordingId, 12_000) is { Length: > 0 } text)
                    {
                        var title = await _foundry.ChatAsync(
                            AnalysisSystemPrompt,
                            AiPrompts.UserMessage("Sugira um título curto (até 8 palavras) para esta conversa, em português. Responda só com o título, sem aspas e sem ponto final.", text), ct);
                        _store.SetAutoTitle(job.RecordingId, title);
                    }
                    break;
                case JobKind.AiAction:
                    await RunAiActionAsync(job, ct);
                    break;
                default:
                    throw new NotSupportedException($"job desconhecido: {job.Kind}");
            }
            _queue.Complete(job.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var retry = ex is FoundryException { Retryable: true };
            var gaveUp = _queue.Fail(job.Id, ex.Message, permanent: !retry);
            if (job.Kind == JobKind.Finalize)
                _store.SetStatus(job.RecordingId, gaveUp ? RecordingStatus.Failed : RecordingStatus.Queued,
                    gaveUp ? ex.Message : ex.Message + " Tentando de novo em instantes.");
            if (job.Kind == JobKind.AiAction && job.AiActionId is { } actionId)
                _store.UpdateAiAction(actionId, gaveUp ? "failed" : "queued", error: ex.Message);
            JobFailed?.Invoke(job.RecordingId, ex);
        }
        RecordingChanged?.Invoke(job.RecordingId);
    }

    private async Task RunAiActionAsync(Job job, CancellationToken ct)
    {
        var action = _store.GetAiAction(job.AiActionId!) ?? throw new InvalidOperationException("ação não existe mais");
        _store.UpdateAiAction(action.Id, "running");
        RecordingChanged?.Invoke(job.RecordingId);
        var text = _store.TranscriptForPrompt(job.RecordingId, 120_000);
        if (text.Length == 0)
            throw new InvalidOperationException("A gravação ainda não tem transcrição.");

        var instruction = AiPrompts.For(action.Type, action.Prompt);
        var language = "";
        // Se a gravação traduz para outro idioma, esta análise deve sair no idioma de
        // destino, não em português: é pedido no prompt e a resposta é conferida pela
        // escrita esperada desse idioma.
        if (RecordingStore.SpecOf(_store.GetDetail(job.RecordingId)!.Recording) is { Mode: TranslateSpec.ModeTo } spec
            && spec.Target is { } target && target != "pt")
        {
            instruction += $"\nResponda em {Languages.NameOf(target)}.";
            language = FinalTranslator.ScriptSample(target);
        }
        var output = await _foundry.ChatAsync(AnalysisSystemPrompt, AiPrompts.UserMessage(instruction, text), ct,
                                        allowedScripts: language);
        _store.UpdateAiAction(action.Id, "done", output, null, _foundry.ChatModel);
    }

    /// <summary>Stores the action, queues the work and returns (the UI reads the result
    /// from the stored action).</summary>
    public AiAction RequestAiAction(string recordingId, string type, string? prompt = null)
    {
        var action = _store.CreateAiAction(recordingId, type, prompt);
        _queue.Enqueue(JobKind.AiAction, recordingId, aiActionId: action.Id);
        Kick();
        return action;
    }

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync();
        if (_loop is not null) await Task.WhenAny(_loop, Task.Delay(3000));
        _cts.Dispose();
        _signal.Dispose();
    }
}
