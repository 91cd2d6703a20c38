/*
 * Plain mutable row classes and a detail record for recordings, speakers, transcript segments, AI
 * actions and queued jobs. JobQueue fills Job from whole jobs rows through Dapper. String defaults
 * keep non-nullable text properties from being null before any row is mapped onto them.
 */
namespace TranscribeApp.Core.Data;

public sealed class Recording
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = RecordingKind.Transcribe;
    public string Source { get; set; } = "mic";
    public string Title { get; set; } = "";
    /// <summary>
    /// Held as a long that defaults to 1, not as a bool, so it is read and written as a number.
    /// </summary>
    public long TitleIsAuto { get; set; } = 1;
    public long? DurationMs { get; set; }
    public string Status { get; set; } = RecordingStatus.Recording;
    public string? TranslateMode { get; set; }
    public string? TargetLang { get; set; }
    public string? PairLangA { get; set; }
    public string? PairLangB { get; set; }
    /// <summary>
    /// JSON text; the "[]" default is an empty array, so the field always holds valid JSON even
    /// when no hints are set.
    /// </summary>
    public string LanguageHints { get; set; } = "[]";
    public string Context { get; set; } = "";
    public string? AudioPath { get; set; }
    public string? LastError { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

public sealed class RecordingListItem
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "";
    public long? DurationMs { get; set; }
    public string? LastError { get; set; }
    public long CreatedAt { get; set; }
    /// <summary>First words of the transcript, projected by the list query (not persisted).</summary>
    public string? Preview { get; set; }
    /// <summary>User tags as a JSON array (not persisted).</summary>
    public string? Tags { get; set; }
}

public sealed class Speaker
{
    public string Id { get; set; } = "";
    public string RecordingId { get; set; } = "";
    public string Label { get; set; } = "";                  // S1, S2, …
    public string? DisplayName { get; set; }
    public long CreatedAt { get; set; }
}

public sealed class Segment
{
    public string Id { get; set; } = "";
    public string RecordingId { get; set; } = "";
    public string Pass { get; set; } = SegmentPass.Live;      // live|final
    public long Seq { get; set; }
    public string? SpeakerId { get; set; }
    /// <summary>
    /// Points a translation segment at the segment it translates; TranslationBySource groups on
    /// this value.
    /// </summary>
    public string? SourceSegmentId { get; set; }
    public string Channel { get; set; } = "original";
    public string? Language { get; set; }
    public string Text { get; set; } = "";
    public long? StartMs { get; set; }
    public long? EndMs { get; set; }
    public long CreatedAt { get; set; }
}

public sealed class AiAction
{
    public string Id { get; set; } = "";
    public string RecordingId { get; set; } = "";
    public string Type { get; set; } = AiActionType.Summary;  // an AiActionType
    public string? Prompt { get; set; }                       // custom actions only
    public string Status { get; set; } = "queued";
    public string? Output { get; set; }
    public string? OutputLang { get; set; }
    public string? Model { get; set; }
    public string? LastError { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

public sealed class Job
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";            // a JobKind
    public string RecordingId { get; set; } = "";
    /// <summary>
    /// Stays null unless JobQueue.Enqueue was given an AI action id.
    /// </summary>
    public string? AiActionId { get; set; }
    public string Status { get; set; } = "queued";
    /// <summary>
    /// ClaimNext increments this when a job is claimed, so JobQueue.Fail sees 1 on the first
    /// failure and waits 30s. From 5 attempts on, Fail marks the job failed.
    /// </summary>
    public long Attempts { get; set; }
    /// <summary>
    /// In the same milliseconds as Time.NowMs; ClaimNext takes only queued jobs whose value is at
    /// or before now, and Fail moves it forward by the backoff.
    /// </summary>
    public long NextRunAt { get; set; }
    public string? LastError { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

/// <summary>A recording with everything a detail view needs.</summary>
public sealed record RecordingDetail(
    Recording Recording,
    IReadOnlyList<Speaker> Speakers,
    IReadOnlyList<Segment> Segments,
    IReadOnlyList<AiAction> AiActions,
    IReadOnlyList<Segment> Translations)
{
    /// <summary>
    /// Rebuilt on every access. When several translations share a source, only the first in list
    /// order is kept: sources a, a, b give two entries.
    /// </summary>
    public IReadOnlyDictionary<string, Segment> TranslationBySource =>
        Translations.GroupBy(t => t.SourceSegmentId!).ToDictionary(g => g.Key, g => g.First());
}
