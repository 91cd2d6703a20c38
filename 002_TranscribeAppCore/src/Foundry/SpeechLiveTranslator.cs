namespace TranscribeApp.Core.Foundry;

using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.CognitiveServices.Speech.Translation;
using Microsoft.CognitiveServices.Speech.Transcription;
using TranscribeApp.Core.Audio;
using TranscribeApp.Core.Capture;

/// <summary>
/// Tradução ao vivo por Fala (endpoint v2, identificação de idioma "Continuous"): até 10
/// locuções do conjunto de origem + N destinos. Enquanto a pessoa fala chegam parciais
/// (IsFinal=false); ao pausar chega a recognized. Cada mensagem traz as traduções de cada
/// destino.
///
/// Diarização: um ConversationTranscriber separado recebe o mesmo áudio, e cada frase fica
/// com o agente que mais falou no trecho dela (pela hora). As frases que chegam antes do
/// informe de quem falou ficam com "" e são corrigidas quando ele chega.
/// </summary>
public sealed class SpeechLiveTranslator(
    FoundryOptions options,
    Func<CancellationToken, ValueTask<string>> speechToken,
    TranslateSpec spec,
    string context) : ILiveEngine, IAsyncDisposable
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Phrase> _phrases = [];
    private string _itemId = Guid.NewGuid().ToString("N");
    private string _lastToken = "";

    public event Action<LiveUpdate>? Update;
    public event Action<string>? Failed;

    public async Task ConnectAsync(CancellationToken ct)
    {
        // The same token authorizes both the translator and the diarizer; the refresh loop
        // compares against it to skip no-op swaps.
        _lastToken = await speechToken(ct);

        var config = SpeechTranslationConfig.FromEndpoint(
            new($"wss://{options.SpeechRegion}.stt.speech.microsoft.com/speech/universal/v2"));
        config.AuthorizationToken = _lastToken;
        // Identificação de idioma contínua: a língua falada pode mudar no meio da sessão.
        config.SetProperty(PropertyId.SpeechServiceConnection_LanguageIdMode, "Continuous");
        foreach (var locale in spec.Targets) config.AddTargetLanguage(locale);

        _push = AudioInputStream.CreatePushStream(AudioStreamFormat.GetWaveFormatPCM(AudioPipeline.Rate, 16, 1));
        _audio = AudioConfig.FromStreamInput(_push);

        // A single spoken locale is set directly; auto-detect accepts at most 10 candidates, so
        // extra locales beyond the tenth are dropped.
        if (spec.SpokenLocales.Count == 1)
        {
            config.SpeechRecognitionLanguage = spec.SpokenLocales[0];
            _recognizer = new TranslationRecognizer(config, _audio);
        }
        else
        {
            _recognizer = new TranslationRecognizer(config,
                AutoDetectSourceLanguageConfig.FromLanguages([.. spec.SpokenLocales.Take(10)]), _audio);
        }

        // Nomes próprios e termos deste lugar inclinam o reconhecimento para eles.
        var phrases = PhraseListGrammar.FromRecognizer(_recognizer);
        foreach (var phrase in SpeechLiveTranscriber.Phrases(context))
            phrases.AddPhrase(phrase);

        _recognizer.Recognizing += (_, e) => OnTranslation(e.Result, isFinal: false);
        _recognizer.Recognized += (_, e) =>
        {
            if (e.Result.Reason == ResultReason.TranslatedSpeech) OnTranslation(e.Result, isFinal: true);
            // Each final result closes the current message; later partials start a new item id, so
            // a message is never reused across utterances.
            _itemId = Guid.NewGuid().ToString("N"); // a próxima locução é outra mensagem
        };
        _recognizer.Canceled += (_, e) =>
        {
            if (e.Reason == CancellationReason.Error)
                Failed?.Invoke(e.ErrorCode switch
                {
                    CancellationErrorCode.AuthenticationFailure or CancellationErrorCode.Forbidden =>
                        "Sem permissão no serviço de fala. Entre de novo na conta do Azure.",
                    CancellationErrorCode.TooManyRequests => "Limite de uso do serviço de fala atingido.",
                    CancellationErrorCode.ConnectionFailure => "Conexão da tradução ao vivo caiu. A gravação continua.",
                    _ => $"Tradução ao vivo parou ({e.ErrorCode}). A gravação continua.",
                });
            // Error cancellation also completes a pending StopAsync, so it does not wait the full
            // timeout.
            _stopped?.TrySetResult();
        };
        _recognizer.SessionStopped += (_, _) => _stopped?.TrySetResult();

        // Um ConversationTranscriber separado informa quem fala, com o mesmo token.
        var recognition = SpeechConfig.FromAuthorizationToken(_lastToken, options.SpeechRegion);
        // Diarization uses only the first spoken locale, even when several are configured.
        recognition.SpeechRecognitionLanguage = spec.SpokenLocales[0];
        recognition.SetProperty(PropertyId.SpeechServiceResponse_DiarizeIntermediateResults, "true");

        _diarizerPush = AudioInputStream.CreatePushStream(AudioStreamFormat.GetWaveFormatPCM(AudioPipeline.Rate, 16, 1));
        _diarizerAudio = AudioConfig.FromStreamInput(_diarizerPush);

        _diarizer = new ConversationTranscriber(recognition, _diarizerAudio);
        _diarizer.Transcribing += (_, e) =>
            OnSpeaker(e.Result.SpeakerId, e.Result.OffsetInTicks, e.Result.Duration.Ticks, isFinal: false);
        _diarizer.Transcribed += (_, e) =>
            OnSpeaker(e.Result.SpeakerId, e.Result.OffsetInTicks, e.Result.Duration.Ticks, isFinal: true);

        // Cancellation is checked only here, before starting, so a cancel during setup never
        // leaves recognizers running.
        ct.ThrowIfCancellationRequested();
        await Task.WhenAll(
            _recognizer.StartContinuousRecognitionAsync(),
            _diarizer.StartTranscribingAsync());

        _refresh = new();
        // Fire-and-forget: the loop ends when DisposeAsync cancels the token.
        _ = RefreshTokenLoopAsync(_refresh.Token);
    }

    public void Write(byte[] pcm16k)
    {
        // Both streams receive the same bytes so translation and diarization offsets share one
        // timeline.
        _push?.Write(pcm16k, pcm16k.Length);
        _diarizerPush?.Write(pcm16k, pcm16k.Length);
    }

    public async Task StopAsync(TimeSpan timeout)
    {
        if (_recognizer is null) return;
        // Must be created before closing the streams, because closing can make the SDK raise
        // SessionStopped at once.
        _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _push?.Close();
        _diarizerPush?.Close();
        // Waits for the service to flush the final results after end of stream, but never longer
        // than the timeout.
        await Task.WhenAny(_stopped.Task, Task.Delay(timeout));
        try { await _recognizer.StopContinuousRecognitionAsync(); } catch { }
        try { if (_diarizer is not null) await _diarizer.StopTranscribingAsync(); } catch { }
    }

    private void OnTranslation(TranslationRecognitionResult result, bool isFinal)
    {
        if (result.Text.Length == 0) return;
        var language = spec.SpokenLocales.Count == 1
            ? spec.SpokenLocales[0]
            : result.Properties.GetProperty(PropertyId.SpeechServiceConnection_AutoDetectSourceLanguageResult);

        LiveUpdate update;
        lock (_lock)
        {
            // Partials and the final of one utterance share an item id, so they update one Phrase
            // instead of adding new ones.
            if (!_phrases.TryGetValue(_itemId, out var phrase)) _phrases[_itemId] = phrase = new();
            phrase.Start = result.OffsetInTicks;
            phrase.End = result.OffsetInTicks + result.Duration.Ticks;
            var speaker = SpeakerAt(phrase.Start, phrase.End);
            // An empty answer keeps the earlier speaker; a phrase with no known turn yet stays ""
            // until OnSpeaker corrects it.
            if (speaker.Length > 0) phrase.Speaker = speaker;
            phrase.IsFinal = isFinal;
            phrase.Last = update = new(_itemId, isFinal, result.Text, phrase.Speaker,
                string.IsNullOrEmpty(language) ? null : language,
                result.Translations.ToDictionary(kv => kv.Key, kv => kv.Value));
        }
        // Raised outside the lock so handlers cannot deadlock against OnSpeaker.
        Update?.Invoke(update);
    }

    /// <summary>
    /// Registra o agente de um trecho de fala. Prévias valem uma vez, finalizadas o dobro;
    /// uma finalização substitui as prévias que cobrem o mesmo trecho, e as frases já
    /// emitidas cujo agente mudou saem de novo com o nome corrigido.
    /// </summary>
    private void OnSpeaker(string speakerId, long offset, long duration, bool isFinal)
    {
        var speaker = SpeechLiveTranscriber.SpeakerOf(speakerId);
        // Turns with no speaker or no length add nothing to the vote.
        if (speaker.Length == 0 || duration <= 0) return;
        var end = offset + duration;

        // A voz reconhecida substitui a prévia que cobre o mesmo trecho.
        List<LiveUpdate> corrections = [];
        lock (_lock)
        {
            // A final turn replaces only partial turns that overlap it; other final turns are
            // kept.
            if (isFinal)
                _turns.RemoveAll(t => !t.final && t.start < end && t.end > offset);

            _turns.Add((offset, end, speaker, isFinal));
            // Caps memory in long sessions: at 2001 turns the oldest 1000 go, so phrases that old
            // can no longer be re-voted.
            if (_turns.Count > 2000) _turns.RemoveRange(0, 1000);

            // Frase já traduzida cujo agente mudou ganha o nome novo.
            foreach (var phrase in _phrases.Values)
            {
                // Only phrases already emitted and overlapping this turn are rechecked; ranges are
                // half-open, so touching edges don't count.
                if (phrase.Last is null || phrase.End <= offset || phrase.Start >= end) continue;
                var better = SpeakerAt(phrase.Start, phrase.End);
                if (better.Length == 0 || better == phrase.Speaker) continue;
                phrase.Speaker = better;
                phrase.Last = phrase.Last with { Speaker = better };
                corrections.Add(phrase.Last);
            }
        }
        foreach (var update in corrections) Update?.Invoke(update);
    }

    /// <summary>Agente que mais falou no trecho: prévia uma vez, finalizada vale por duas.</summary>
    private string SpeakerAt(long start, long end) => _turns
        .Select(t => (t.speaker, overlap: (Math.Min(end, t.end) - Math.Max(start, t.start)) * (t.final ? 2 : 1)))
        .Where(x => x.overlap > 0)
        .GroupBy(x => x.speaker).OrderByDescending(g => g.Sum(x => x.overlap))
        .Select(g => g.Key)
        .FirstOrDefault() ?? "";

    /// <summary>
    /// Renova o token a cada 4 min e troca o token das duas pipelines, reconhecimento e
    /// diarização.
    /// </summary>
    private async Task RefreshTokenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(4), ct);
                var token = await speechToken(ct);
                // An unchanged token needs no swap on the live recognizers.
                if (token == _lastToken) continue;
                if (_recognizer is not null) _recognizer.AuthorizationToken = token;
                if (_diarizer is not null) _diarizer.AuthorizationToken = token;
                _lastToken = token;
            }
            catch (OperationCanceledException) { return; }
            catch
            {
                // Uma renovação que falha não encerra a sessão: a próxima tenta de novo.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _refresh?.Cancel();
        if (_recognizer is not null)
        {
            try { await _recognizer.StopContinuousRecognitionAsync(); } catch { }
            _recognizer.Dispose();
        }
        if (_diarizer is not null)
        {
            try { await _diarizer.StopTranscribingAsync(); } catch { }
            _diarizer.Dispose();
        }
        _audio?.Dispose();
        _diarizerAudio?.Dispose();
        _push?.Dispose();
        _diarizerPush?.Dispose();
        _refresh?.Dispose();
    }

    private readonly List<(long start, long end, string speaker, bool final)> _turns = [];
    private PushAudioInputStream? _push, _diarizerPush;
    private AudioConfig? _audio, _diarizerAudio;
    private TranslationRecognizer? _recognizer;
    private ConversationTranscriber? _diarizer;
    private CancellationTokenSource? _refresh;
    private TaskCompletionSource? _stopped;

    private sealed class Phrase
    {
        public long Start, End;
        public string Speaker = "";
        public bool IsFinal;
        public LiveUpdate? Last;
    }
}
