/*
 * Formats values for detail-view items: speaker brushes cycle through six palette entries, and
 * Format turns Unix-millisecond timestamps and durations into Brazilian Portuguese text. Every
 * timestamp helper converts through Local, so it uses the machine's local time zone.
 */
using TranscribeApp.Desktop.Controls;

namespace TranscribeApp.Desktop.ViewModels;

public sealed record SegmentItem(string Speaker, int SpeakerIndex, string Time, string Text, SegmentKind Kind, string Translation = "", string TranslationLanguage = "", IReadOnlyList<TextPart>? Parts = null);

public sealed record SpeakerItem(string Id, string Name, int Index, int Count)
{
    /// <summary>
    /// Wraps the 1-based index into Speaker1..Speaker6; for example, Index 7 gives ((7 - 1) % 6) +
    /// 1 = 1.
    /// </summary>
    public string Brush => $"Brush.Speaker{((Index - 1) % 6) + 1}";
    public string Label => $"{Name} · {Count}";
}

public sealed record QuestionItem(string Prompt, AiPanelState State, string Result, string Error);

public static class Format
{
    static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public static DateTime Local(long utcMs) => DateTimeOffset.FromUnixTimeMilliseconds(utcMs).LocalDateTime;

    public static string When(long utcMs)
    {
        var t = Local(utcMs);
        var today = DateTime.Today;
        // Removes any periods from the abbreviated pt-BR month name.
        var day = t.Date == today ? "Hoje" : t.Date == today.AddDays(-1) ? "Ontem" : t.ToString("d MMM", PtBr).Replace(".", "");
        return $"{day} {t:HH:mm}";
    }

    public static string LongDate(long utcMs) => Local(utcMs).ToString("dddd, d 'de' MMMM 'de' yyyy · HH:mm", PtBr);

    public static string Day(long utcMs)
    {
        var d = Local(utcMs).Date;
        if (d == DateTime.Today) return "Hoje";
        if (d == DateTime.Today.AddDays(-1)) return "Ontem";
        return d.ToString("d 'de' MMMM 'de' yyyy", PtBr);
    }

    public static string Friendly(long? ms)
    {
        // Returns an empty string for null, zero and negative values.
        if (ms is not > 0) return "";
        var t = TimeSpan.FromMilliseconds(ms.Value);
        var parts = new List<string>();
        // Uses TotalHours so spans over a day stay in hours; for example, 90,061,000 ms gives "25
        // h 1 min 1 s".
        if (t.TotalHours >= 1) parts.Add($"{(int)t.TotalHours} h");
        if (t.Minutes > 0) parts.Add($"{t.Minutes} min");
        // Shows seconds when they are nonzero or nothing else was added, so 500 ms gives "0 s".
        if (t.Seconds > 0 || parts.Count == 0) parts.Add($"{t.Seconds} s");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// An hour or more uses h:mm:ss; for example, 3,725,000 ms gives "1:02:05".
    /// </summary>
    public static string Duration(TimeSpan d) => d.ToString(d.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");

    public static string Duration(long? ms) => ms is { } value ? Duration(TimeSpan.FromMilliseconds(value)) : "";

    public static string Clock(long? ms)
    {
        if (ms is not { } value) return "";
        var t = TimeSpan.FromMilliseconds(value);
        return t.ToString(value >= 3_600_000 ? @"h\:mm\:ss" : @"m\:ss");
    }
}
