/*
 * Converts a stored recording list entry into an immutable desktop list row, mapping its raw
 * status string to a three-state status and formatting time, duration and day text.
 */
using TranscribeApp.Core.Data;
using RecordingStatus = TranscribeApp.Desktop.Controls.RecordingStatus;

namespace TranscribeApp.Desktop.ViewModels;

public sealed record RecordingRowItem(
    string Id,
    string Time,
    string Title,
    string Preview,
    string Tags,
    RecordingStatus Status,
    bool IsTranslation,
    string Duration = "",
    string Day = "",
    bool ShowDay = false)
{
    /// <summary>
    /// The when guard covers both queued and processing, so a pending entry that already has
    /// preview text falls through to the default arm; any unrecognised status counts as Ready, and
    /// ShowDay keeps its false default.
    /// </summary>
    public static RecordingRowItem From(RecordingListItem r) => new(
        Id: r.Id,
        Time: Format.LongDate(r.CreatedAt),
        Title: r.Title,
        Preview: r.Status switch
        {
            "failed" => r.LastError ?? "Falhou.",
            "queued" or "processing" when string.IsNullOrEmpty(r.Preview) =>
                Format.Duration(r.DurationMs) + " de áudio. A transcrição final está a caminho.",
            _ => r.Preview ?? "",
        },
        Tags: r.Tags ?? "",
        Status: r.Status switch
        {
            "queued" or "processing" => RecordingStatus.Processing,
            "failed" => RecordingStatus.Failed,
            _ => RecordingStatus.Ready,
        },
        IsTranslation: r.Kind == RecordingKind.Translate,
        Duration: Format.Friendly(r.DurationMs),
        Day: Format.Day(r.CreatedAt));
}
