using System.Text.Json;
using Dapper;

namespace TranscribeApp.Core.Data;

/// <summary>One stored transcript line.</summary>
public sealed record FinalSegment(string SpeakerLabel, long StartMs, long EndMs, string Text, string? Language = null);

public sealed record SegmentTranslation(string SourceSegmentId, string Language, string Text);

public sealed class TagStore(Database db)
{
    public IReadOnlyList<TagItem> List()
    {
        using var conn = db.Open();
        return conn.Query<TagItem>("SELECT id AS Id, name AS Name FROM tags ORDER BY created_at").ToList();
    }

    public bool Add(string name)
    {
        // Trimming first makes whitespace-only names count as empty and rejected.
        name = name.Trim();
        if (name.Length == 0) return false;
        using var conn = db.Open();
        // INSERT OR IGNORE returns 0 rows on a conflict, so false means either blank input or a
        // row the table refused, such as a duplicate name if one is enforced.
        return conn.Execute("INSERT OR IGNORE INTO tags (id, name, created_at) VALUES (@id, @name, @now)",
            new { id = Ids.New(), name, now = Time.NowMs }) == 1;
    }

    public void Delete(string id)
    {
        using var conn = db.Open();
        conn.Execute("DELETE FROM tags WHERE id = @id", new { id });
    }
}

public sealed record TagItem(string Id, string Name);

/// <summary>A merged run of consecutive segments from one speaker — one block in the UI.</summary>
public sealed record SpeakerBlock(string? SpeakerId, long? StartMs, long? EndMs, string Text, string Pass,
    IReadOnlyList<string> SegmentIds);

/// <summary>
/// Pure grouping of chunked STT output: consecutive final segments that share a speaker (text joined with a
/// space, time span kept) become one block; an interim never absorbs and is always its own trailing block.
/// Presentation-time merge only — stored segments stay one per chunk. No UI; easy to test.
/// </summary>
public static class SegmentGrouping
{
    public static IReadOnlyList<SpeakerBlock> Group(IEnumerable<Segment> segments)
    {
        var blocks = new List<SpeakerBlock>();
        foreach (var s in segments)
        {
            var text = s.Text.Trim();
            // Blank segments are dropped before merging, so they neither make a block nor split a
            // speaker's run.
            if (text.Length == 0) continue;
            SpeakerBlock? last = blocks.Count > 0 ? blocks[^1] : null;
            // Merging needs both sides final and a non-null speaker that matches, so an interim or
            // an unlabelled segment always opens its own block.
            bool merge = last is not null
                         && s.Pass == SegmentPass.Final && last.Pass == SegmentPass.Final
                         && s.SpeakerId is not null && s.SpeakerId == last.SpeakerId;
            if (merge)
            {
                blocks[^1] = last! with
                {
                    // A merged segment with no end time leaves the block's earlier end in place
                    // instead of clearing it.
                    EndMs = s.EndMs ?? last.EndMs,
                    Text = last.Text + " " + text,
                    SegmentIds = [.. last.SegmentIds, s.Id],
                };
            }
            else
            {
                blocks.Add(new SpeakerBlock(s.SpeakerId, s.StartMs, s.EndMs, text, s.Pass, [s.Id]));
            }
        }
        return blocks;
    }

    /// <summary>Joined translation text for a block, matched by segment id; (text, language) — empty text when missing.</summary>
    public static (string Text, string? Language) TranslationOf(SpeakerBlock block,
        IReadOnlyDictionary<string, Segment> bySource)
    {
        // Segments with no translation are skipped, so the joined text may cover only part of the
        // block; the language comes from the first match.
        var found = block.SegmentIds.Select(id => bySource.GetValueOrDefault(id)).Where(t => t is not null).ToList();
        return (string.Join(" ", found.Select(t => t!.Text.Trim())), found.FirstOrDefault()?.Language);
    }
}

public sealed class SettingsStore(Database db)
{
    public const string CaptureMode = "capture_mode";
    public const string MicDevice = "mic_device";
    public const string SeparateSpeakers = "separate_speakers";
    public const string MicMutedByDefault = "mic_muted";

    public T Get<T>(string key, T fallback)
    {
        using var conn = db.Open();
        var raw = conn.QueryFirstOrDefault<string>("SELECT value FROM settings WHERE key = @key", new { key });
        if (raw is null) return fallback;
        // A missing row, a stored JSON null, or a value that no longer fits T all give the
        // fallback instead of throwing.
        try { return JsonSerializer.Deserialize<T>(raw) ?? fallback; }
        catch (JsonException) { return fallback; }
    }

    public void Set<T>(string key, T value)
    {
        using var conn = db.Open();
        // The upsert keeps one row per key and refreshes updated_at on every write.
        conn.Execute("""
            INSERT INTO settings (key, value, updated_at) VALUES (@key, @value, @now)
            ON CONFLICT (key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at
            """, new { key, value = JsonSerializer.Serialize(value), now = Time.NowMs });
    }
}
