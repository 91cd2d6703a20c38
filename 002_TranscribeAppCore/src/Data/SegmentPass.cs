namespace TranscribeApp.Core.Data;

/// <summary>Values stored in segments.Pass. Named once so no call site compares raw strings and silently disagrees.</summary>
public static class SegmentPass
{
    /// <summary>
    /// Live segments come during recording, and final ones come from finalize.
    /// </summary>
    public const string Live = "live";
    public const string Final = "final";
}
