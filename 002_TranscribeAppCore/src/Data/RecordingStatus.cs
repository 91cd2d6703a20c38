/*
 * Declares five string constants, one per recording status, so each value is spelled in a single
 * place.
 */
namespace TranscribeApp.Core.Data;

/// <summary>Values stored in recordings.Status.</summary>
public static class RecordingStatus
{
    public const string Recording = "recording";
    public const string Queued = "queued";
    public const string Processing = "processing";
    public const string Ready = "ready";
    public const string Failed = "failed";
}
