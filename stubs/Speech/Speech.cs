// Stand-in for the Azure Speech SDK (NuGet package Microsoft.CognitiveServices.Speech), which no
// registry reachable here serves. It holds only the types and members that the library's live
// engines call. It reaches no service: the push stream counts what is written to it (it keeps no
// audio) and marks its end, the configs keep what is set on them, and a recognizer started with a
// token cancels the way the real SDK does when it can't connect (without a token, with an
// authentication error); it recognizes no speech and raises no results. Where the real package
// can be had, it takes this project's place.
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public enum PropertyId
    {
        SpeechServiceConnection_LanguageIdMode,
        SpeechServiceConnection_AutoDetectSourceLanguageResult,
        SpeechServiceResponse_DiarizeIntermediateResults,
    }

    public enum ResultReason { NoMatch, RecognizedSpeech, TranslatedSpeech }

    public enum CancellationReason { Error = 1, EndOfStream = 2 }

    public enum CancellationErrorCode { NoError, AuthenticationFailure, Forbidden, TooManyRequests, ConnectionFailure }

    /// <summary>Named values of a config or a result; a missing one reads as "".</summary>
    public sealed class PropertyCollection
    {
        private readonly Dictionary<PropertyId, string> _values = [];

        public string GetProperty(PropertyId id) => _values.GetValueOrDefault(id, "");

        public void SetProperty(PropertyId id, string value) => _values[id] = value;
    }

    public class SpeechConfig
    {
        private protected SpeechConfig(string authorizationToken, string region)
            => (AuthorizationToken, Region) = (authorizationToken, region);

        public static SpeechConfig FromAuthorizationToken(string authorizationToken, string region)
            => new(authorizationToken, region);

        public string AuthorizationToken { get; set; }
        public string Region { get; }
        public string SpeechRecognitionLanguage { get; set; } = "";
        public PropertyCollection Properties { get; } = new();

        public void SetProperty(PropertyId id, string value) => Properties.SetProperty(id, value);

        public string GetProperty(PropertyId id) => Properties.GetProperty(id);
    }

    public sealed class AutoDetectSourceLanguageConfig
    {
        private AutoDetectSourceLanguageConfig(string[] languages) => Languages = languages;

        public static AutoDetectSourceLanguageConfig FromLanguages(string[] languages) => new(languages);

        public IReadOnlyList<string> Languages { get; }
    }

    public class SessionEventArgs(string sessionId) : EventArgs
    {
        public string SessionId { get; } = sessionId;
    }

    /// <summary>What a recognition result carries; the stand-in never makes one.</summary>
    public class RecognitionResult
    {
        private protected RecognitionResult() { }

        public string Text { get; private protected init; } = "";
        public ResultReason Reason { get; private protected init; }
        public long OffsetInTicks { get; private protected init; }
        public TimeSpan Duration { get; private protected init; }
        public PropertyCollection Properties { get; } = new();
    }

    /// <summary>Why a session ended early: an error always carries its code.</summary>
    public class CancellationEventArgs(CancellationReason reason, CancellationErrorCode errorCode, string errorDetails)
        : EventArgs
    {
        public CancellationReason Reason { get; } = reason;
        public CancellationErrorCode ErrorCode { get; } = errorCode;
        public string ErrorDetails { get; } = errorDetails;
    }

    public sealed class PhraseListGrammar
    {
        private readonly List<string> _phrases;

        private PhraseListGrammar(List<string> phrases) => _phrases = phrases;

        public static PhraseListGrammar FromRecognizer(Recognizer recognizer) => new(recognizer.Phrases);

        /// <summary>
        /// The phrases go into a list on the recognizer that nothing reads, so they shape no
        /// result, unlike the real phrase list, which biases recognition toward them.
        /// </summary>
        public void AddPhrase(string phrase) => _phrases.Add(phrase);
    }

    /// <summary>
    /// One recognition session over an audio config. No speech service is reachable, so starting
    /// cancels: without a token with an authentication error; with one, the session is cancelled
    /// with a connection failure and raises SessionStopped once.
    /// </summary>
    public abstract class Recognizer : IDisposable
    {
        private protected Recognizer(string authorizationToken) => AuthorizationToken = authorizationToken;

        public string AuthorizationToken { get; set; }
        internal List<string> Phrases { get; } = [];

        public event EventHandler<SessionEventArgs>? SessionStopped;

        /// <summary>
        /// Starting never contacts a speech service: with no token it raises Canceled with an
        /// authentication failure, otherwise Canceled with a connection failure and then
        /// SessionStopped. No Transcribing, Transcribed, Recognizing or Recognized event ever
        /// fires, while the real SDK streams the audio to the service and raises results as speech
        /// is recognized.
        /// </summary>
        private protected Task StartAsync() => Task.Run(() =>
        {
            if (string.IsNullOrEmpty(AuthorizationToken))
            {
                RaiseCanceled(new CancellationEventArgs(CancellationReason.Error,
                    CancellationErrorCode.AuthenticationFailure, "No authorization token was given."));
                return;
            }
            // The session opens, can't connect, is cancelled and ends, as the real SDK reports it.
            RaiseCanceled(new CancellationEventArgs(CancellationReason.Error,
                CancellationErrorCode.ConnectionFailure, "No speech service is reachable from this stand-in."));
            SessionStopped?.Invoke(this, new SessionEventArgs(Guid.NewGuid().ToString("N")));
        });

        // The session has already ended at the start.
        private protected Task StopAsync() => Task.CompletedTask;

        private protected abstract void RaiseCanceled(CancellationEventArgs e);

        /// <summary>
        /// Dispose does nothing here, while the real recognizer releases its native resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public sealed class AudioStreamFormat
    {
        private AudioStreamFormat(uint samplesPerSecond, byte bitsPerSample, byte channels)
            => (SamplesPerSecond, BitsPerSample, Channels) = (samplesPerSecond, bitsPerSample, channels);

        public static AudioStreamFormat GetWaveFormatPCM(uint samplesPerSecond, byte bitsPerSample, byte channels)
            => new(samplesPerSecond, bitsPerSample, channels);

        public uint SamplesPerSecond { get; }
        public byte BitsPerSample { get; }
        public byte Channels { get; }
    }

    public abstract class AudioInputStream : IDisposable
    {
        public static PushAudioInputStream CreatePushStream(AudioStreamFormat format) => new(format);

        public abstract void Dispose();
    }

    /// <summary>Audio pushed in by the caller, counted and not kept; Close marks its end.</summary>
    public sealed class PushAudioInputStream : AudioInputStream
    {
        private readonly object _lock = new();
        private bool _disposed;

        internal PushAudioInputStream(AudioStreamFormat format) => Format = format;

        public AudioStreamFormat Format { get; }
        public long Length { get { lock (_lock) return field; } private set; }
        internal bool IsClosed { get; private set; }

        /// <summary>
        /// Write only adds size to Length and drops the bytes, unlike the real push stream, whose
        /// written audio is what the recognizer reads.
        /// </summary>
        public void Write(byte[] dataBuffer, int size)
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (!IsClosed) Length += size;
            }
        }

        public void Close()
        {
            lock (_lock) IsClosed = true;
        }

        public override void Dispose()
        {
            lock (_lock) _disposed = true;
        }
    }

    public sealed class AudioConfig : IDisposable
    {
        private AudioConfig() { }

        /// <summary>
        /// The stream argument is ignored and the config holds nothing, while the real AudioConfig
        /// makes the recognizer read its audio from that stream.
        /// </summary>
        public static AudioConfig FromStreamInput(AudioInputStream audioStream) => new();

        public void Dispose() { }
    }
}

namespace Microsoft.CognitiveServices.Speech.Transcription
{
    public sealed class ConversationTranscriptionResult : RecognitionResult
    {
        private ConversationTranscriptionResult() { }

        public string SpeakerId { get; private init; } = "";
    }

    public sealed class ConversationTranscriptionEventArgs : EventArgs
    {
        private ConversationTranscriptionEventArgs(ConversationTranscriptionResult result) => Result = result;

        public ConversationTranscriptionResult Result { get; }
    }

    public sealed class ConversationTranscriptionCanceledEventArgs(CancellationEventArgs e)
        : CancellationEventArgs(e.Reason, e.ErrorCode, e.ErrorDetails);

    public sealed class ConversationTranscriber : Recognizer
    {
        /// <summary>
        /// The audio config is dropped here, as in TranslationRecognizer, so no recognizer in this
        /// stub is linked to any pushed audio.
        /// </summary>
        public ConversationTranscriber(SpeechConfig config, AudioConfig audio)
            : base(config.AuthorizationToken) => Config = config;

        public SpeechConfig Config { get; }

#pragma warning disable CS0067 // results come only from a real service
        public event EventHandler<ConversationTranscriptionEventArgs>? Transcribing;
        public event EventHandler<ConversationTranscriptionEventArgs>? Transcribed;
#pragma warning restore CS0067
        public event EventHandler<ConversationTranscriptionCanceledEventArgs>? Canceled;

        public Task StartTranscribingAsync() => StartAsync();

        public Task StopTranscribingAsync() => StopAsync();

        private protected override void RaiseCanceled(CancellationEventArgs e)
            => Canceled?.Invoke(this, new ConversationTranscriptionCanceledEventArgs(e));
    }
}

namespace Microsoft.CognitiveServices.Speech.Translation
{
    public sealed class SpeechTranslationConfig : SpeechConfig
    {
        private SpeechTranslationConfig(Uri endpoint) : base("", "") => Endpoint = endpoint;

        public static SpeechTranslationConfig FromEndpoint(Uri endpoint) => new(endpoint);

        public Uri Endpoint { get; }
        public IReadOnlyList<string> TargetLanguages => _targets;
        private readonly List<string> _targets = [];

        public void AddTargetLanguage(string language) => _targets.Add(language);
    }

    public sealed class TranslationRecognitionResult : RecognitionResult
    {
        private TranslationRecognitionResult() { }

        public IReadOnlyDictionary<string, string> Translations { get; private init; } = new Dictionary<string, string>();
    }

    public sealed class TranslationRecognitionEventArgs : EventArgs
    {
        private TranslationRecognitionEventArgs(TranslationRecognitionResult result) => Result = result;

        public TranslationRecognitionResult Result { get; }
    }

    public sealed class TranslationRecognitionCanceledEventArgs(CancellationEventArgs e)
        : CancellationEventArgs(e.Reason, e.ErrorCode, e.ErrorDetails);

    public sealed class TranslationRecognizer : Recognizer
    {
        public TranslationRecognizer(SpeechTranslationConfig config, AudioConfig audio)
            : this(config, null, audio) { }

        public TranslationRecognizer(SpeechTranslationConfig config, AutoDetectSourceLanguageConfig? languages, AudioConfig audio)
            : base(config.AuthorizationToken) => (Config, Languages) = (config, languages);

        public SpeechTranslationConfig Config { get; }
        public AutoDetectSourceLanguageConfig? Languages { get; }

#pragma warning disable CS0067 // results come only from a real service
        public event EventHandler<TranslationRecognitionEventArgs>? Recognizing;
        public event EventHandler<TranslationRecognitionEventArgs>? Recognized;
#pragma warning restore CS0067
        public event EventHandler<TranslationRecognitionCanceledEventArgs>? Canceled;

        public Task StartContinuousRecognitionAsync() => StartAsync();

        public Task StopContinuousRecognitionAsync() => StopAsync();

        private protected override void RaiseCanceled(CancellationEventArgs e)
            => Canceled?.Invoke(this, new TranslationRecognitionCanceledEventArgs(e));
    }
}
