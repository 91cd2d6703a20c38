namespace TranscribeApp.Core.Data;

/// <summary>Values stored in jobs.Kind.</summary>
public static class JobKind
{
    /// <summary>
    /// These strings are persisted; renaming one orphans the rows already stored.
    /// </summary>
    public const string Finalize = "finalize";
    public const string Title = "title";
    /// <summary>
    /// Final translation job, separate from the live translation usage kind.
    /// </summary>
    public const string TranslateFinal = "translate_final";
    /// <summary>One question asked ABOUT this recording.</summary>
    public const string AiAction = "ai_action";
}

public static class JobStatus
{
    /// <summary>
    /// A job moves from Queued through Running to either Done or Failed.
    /// </summary>
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Done = "done";
    public const string Failed = "failed";
}

// A recording is either a transcript in the recording's own language or a translation of the same speech into another language.
public static class RecordingKind
{
    public const string Transcribe = "transcribe";
    public const string Translate = "translate";
}

/// <summary>What an AI action asks about a recording, named once.</summary>
public static class AiActionType
{
    /// <summary>
    /// Stored values; Custom carries its own user-written question.
    /// </summary>
    public const string Summary = "summary";
    public const string KeyPoints = "key_points";
    public const string Todo = "todo";
    public const string SpeakerSummary = "speaker_summary";
    public const string SpeakerQuotes = "speaker_quotes";
    public const string NamedEntities = "named_entities";
    public const string Custom = "custom";
}
