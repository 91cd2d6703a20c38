/*
 * Streams 16-bit mono PCM into an Azure Speech conversation transcriber and turns its events into
 * live updates carrying an item id and a speaker number. ConnectAsync must run first: it fetches a
 * token, builds the push stream and transcriber, biases recognition with phrases from the context
 * string, wires the events and starts a background token refresh loop. Write feeds audio until
 * StopAsync closes the stream and waits for the session to end or a timeout. DisposeAsync cancels
 * the refresh loop and releases the SDK objects.
 */
using System.Text.RegularExpressions;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.CognitiveServices.Speech.Transcription;
using TranscribeApp.Core.Audio;
using TranscribeApp.Core.Capture;

namespace TranscribeApp.Core.Foundry;

/// <summary>
/// Live "who said what" over Azure Speech ConversationTranscriber.
/// Auth = authorization token from the supplied broker, refreshed periodically.
/// The service names speakers Guest-1/2, reported here as 1/2.
/// </summary>
public sealed partial class SpeechLiveTranscriber : ILiveEngine, IAsyncDisposable
{
    private readonly FoundryOptions _options;
    private readonly Func<CancellationToken, ValueTask<string>> _speechToken;
    private readonly string _context;

    private PushAudioInputStream _push;
    private AudioConfig _audio;
    private ConversationTranscriber _transcriber;
    private CancellationTokenSource _refresh;
    private TaskCompletionSource _stopped;
    /// <summary>
    /// Shared by every partial update and the final update of one utterance; the Transcribed
    /// handler replaces it after each final event.
    /// </summary>
    private string _itemId;
    /// <summary>
    /// The refresh loop compares new tokens against this one, so an unchanged token is not
    /// reassigned to the transcriber.
    /// </summary>
    private string _lastToken = "";

    public SpeechLiveTranscriber(
        FoundryOptions options,
        Func<CancellationToken, ValueTask<string>> speechToken,
        string context)
    {
        _options = options;
        _speechToken = speechToken;
        _context = context;
        _itemId = Guid.NewGuid().ToString("N");
    }

    public event Action<LiveUpdate> Update;
    public event Action<string> Failed;

    public async Task ConnectAsync(CancellationToken ct)
    {
        // The token is fetched before any SDK object exists, so a failing broker throws here with
        // _transcriber still null, which makes StopAsync return at once.
        _lastToken = await _speechToken(ct);

        var config = SpeechConfig.FromAuthorizationToken(_lastToken, _options.SpeechRegion);
        config.SpeechRecognitionLanguage = _options.LiveLanguage;
        // Asks the service to attach speaker ids to partial results too, so Transcribing updates
        // can carry a speaker.
        config.SetProperty(PropertyId.SpeechServiceResponse_DiarizeIntermediateResults, "true");

        // The push format must match what Write receives: AudioPipeline.Rate samples per second,
        // 16 bits, one channel.
        _push = AudioInputStream.CreatePushStream(
            AudioStreamFormat.GetWaveFormatPCM(AudioPipeline.Rate, 16, 1));
        _audio = AudioConfig.FromStreamInput(_push);
        _transcriber = new ConversationTranscriber(config, _audio);

        // context as phrase bias
        var grammar = PhraseListGrammar.FromRecognizer(_transcriber);
        foreach (var phrase in Phrases(_context))
        {
            grammar.AddPhrase(phrase);
        }

        _transcriber.Transcribing += (_, e) =>
        {
            if (e.Result.Text.Length > 0)
            {
                Update?.Invoke(new LiveUpdate(_itemId, false, e.Result.Text, SpeakerOf(e.Result.SpeakerId)));
            }
        };
        _transcriber.Transcribed += (_, e) =>
        {
            // Only recognized, non-empty text is reported as final; results with other reasons are
            // dropped but still end the current item.
            if (e.Result.Reason == ResultReason.RecognizedSpeech && e.Result.Text.Length > 0)
            {
                Update?.Invoke(new LiveUpdate(_itemId, true, e.Result.Text, SpeakerOf(e.Result.SpeakerId)));
            }
            _itemId = Guid.NewGuid().ToString("N");
        };
        _transcriber.Canceled += (_, e) =>
        {
            if (e.Reason == CancellationReason.Error)
            {
                // Only error cancellations are reported; every cancellation, error or not,
                // completes _stopped below.
                Failed?.Invoke(e.ErrorCode switch
                {
                    CancellationErrorCode.Forbidden or CancellationErrorCode.AuthenticationFailure =>
                        "Sem permissão no serviço de fala. Entre de novo na conta do Azure.",
                    CancellationErrorCode.TooManyRequests =>
                        "Limite de uso do serviço de fala atingido.",
                    CancellationErrorCode.ConnectionFailure =>
                        "Conexão do texto ao vivo caiu. A gravação continua.",
                    _ => $"Texto ao vivo parou ({e.ErrorCode}). A gravação continua.",
                });
            }
            // _stopped is null until StopAsync runs, so a cancellation or session stop before then
            // completes nothing.
            _stopped?.TrySetResult();
        };
        _transcriber.SessionStopped += (_, _) => _stopped?.TrySetResult();

        // Cancellation is checked only here, after the objects are built and before starting,
        // since StartTranscribingAsync takes no token.
        ct.ThrowIfCancellationRequested();
        await _transcriber.StartTranscribingAsync();

        _refresh = new CancellationTokenSource();
        // Not awaited; the loop runs until DisposeAsync cancels _refresh.
        _ = RefreshTokenLoopAsync(_refresh.Token);
    }

    /// <summary>
    /// Before ConnectAsync _push is null and the audio is dropped.
    /// </summary>
    public void Write(byte[] pcm16k) => _push?.Write(pcm16k, pcm16k.Length);

    public async Task StopAsync(TimeSpan timeout)
    {
        if (_transcriber is null)
        {
            return;
        }

        _stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Closing the stream marks the end of audio, letting the service finish pending speech and
        // raise SessionStopped or Canceled, which complete _stopped.
        _push?.Close();
        // Waits for whichever comes first; after the timeout the stop below is forced.
        await Task.WhenAny(_stopped.Task, Task.Delay(timeout));
        try { await _transcriber.StopTranscribingAsync(); } catch { /* already stopped/canceled */ }
    }

    /// <summary>Speech tokens live ~10min — re-broker and update every ~4min.</summary>
    private async Task RefreshTokenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first refresh happens four minutes after
                // connecting; cancellation during the delay ends the loop.
                await Task.Delay(TimeSpan.FromMinutes(4), ct);
                var token = await _speechToken(ct);
                if (token != _lastToken && _transcriber is not null)
                {
                    _transcriber.AuthorizationToken = token;
                    _lastToken = token;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // keep the session up: the next pass will retry
            }
        }
    }

    /// <summary>
    /// "Guest-1" → "1"; empty or "Unknown" → "". Only the "Guest-" prefix is removed, so any other
    /// id passes through unchanged.
    /// </summary>
    public static string SpeakerOf(string id) =>
        string.IsNullOrEmpty(id) || id.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            ? ""
            : id.Replace("Guest-", "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Phrase-list entries from the context string: comma/semicolon/newline separated
    /// fragments of 2–60 characters and at most four words pass through, plus one combined
    /// term regex pass ([A-ZÀ-Ý][\p{L}]+(?:[A-Z][\p{L}]*)* | [A-Z]{2,}[A-Z0-9]* | [\p{L}]+\d+[\p{L}\d]*).
    /// Duplicates are dropped case-insensitively and the list is capped at 500.
    /// </summary>
    public static IReadOnlyList<string> Phrases(string context)
    {
        if (string.IsNullOrWhiteSpace(context))
        {
            return Array.Empty<string>();
        }

        var phrases = new List<string>();
        // "Ana Souza; projeto X,\nCRM" yields "Ana Souza", "projeto X" and "CRM" after trimming;
        // fragments under 2 or over 60 characters are dropped.
        foreach (var part in context.Split(',', ';', '\n')
            .Select(p => p.Trim()).Where(p => p.Length is >= 2 and <= 60))
        {
            // Words are counted by single spaces, so double spaces add empty words to the count.
            if (part.Split(' ').Length <= 4)
            {
                phrases.Add(part);
            }
        }
        // The regex runs over the whole context, so capitalized words, acronyms and letter-digit
        // tokens are added even from fragments rejected above.
        phrases.AddRange(Terms().Matches(context).Select(m => m.Value));
        // Distinct keeps the first occurrence, so a fragment wins over a regex match differing
        // only in case; the cap applies after deduplication.
        return phrases.Distinct(StringComparer.OrdinalIgnoreCase).Take(500).ToList();
    }

    [GeneratedRegex(@"\b(?:[A-ZÀ-Ý][\p{L}]+(?:[A-Z][\p{L}]*)*|[A-Z]{2,}[A-Z0-9]*|[\p{L}]+\d+[\p{L}\d]*)\b")]
    private static partial Regex Terms();

    public async ValueTask DisposeAsync()
    {
        // Cancelled first so the refresh loop stops before the transcriber is disposed.
        _refresh?.Cancel();
        if (_transcriber is not null)
        {
            try { await _transcriber.StopTranscribingAsync(); } catch { /* ignore */ }
            // The transcriber is disposed before the audio config and push stream it reads from.
            _transcriber.Dispose();
        }
        _audio?.Dispose();
        _push?.Dispose();
        _refresh?.Dispose();
    }
}
