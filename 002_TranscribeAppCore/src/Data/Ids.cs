namespace TranscribeApp.Core.Data;

/// <summary>Ids are UUIDv7 — time-ordered, unique without coordination.</summary>
public static class Ids
{
    /// <summary>
    /// Version 7 puts the creation time first, so ids sort roughly by creation order.
    /// </summary>
    public static string New() => Guid.CreateVersion7().ToString();
}
