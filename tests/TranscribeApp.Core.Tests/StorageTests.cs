/*
 * Exercises the SQLite store on a per-test TempApp database. Migrations apply once and roll back
 * whole when a step fails. Recordings are listed, searched by title and by spoken text, and shown
 * in detail, and final transcripts keep speakers' given names. Deleting clears every dependent
 * table. The queue refuses a second open job of a kind per recording, and tags refuse a repeated
 * name.
 */
using Dapper;
using TranscribeApp.Core.Capture;
using TranscribeApp.Core.Data;

namespace TranscribeApp.Core.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly TempApp _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Creates one live segment with its English translation, then completes the capture with 5,000
    /// ms and a title.
    /// </summary>
    private string SavedTranslation()
    {
        var r = _app.Store.CreateRecording("translate", "mic", "", TranslateSpec.To("en", ["pt-BR"]));
        _app.Store.AddLiveSegments(r.Id,
            [new LiveSegmentData("Bom dia, equipe da migração", "pt-BR", new Dictionary<string, string> { ["en"] = "Good morning, migration team" })],
            RecordingStore.SpecOf(_app.Store.GetDetail(r.Id)!.Recording));
        _app.Store.CompleteCapture(r.Id, r.Id + ".m4a", 5_000, "Planejamento semanal");
        return r.Id;
    }

    [Fact]
    public void A_fresh_database_migrates_once()
    {
        Assert.Equal(1, _app.Migrated);
        // TempApp already migrated on creation, so a second run applies nothing.
        Assert.Equal(0, _app.Db.Migrate());
    }

    [Fact]
    public void A_migration_that_fails_partway_leaves_none_of_it_and_runs_whole_the_next_time()
    {
        var db = new Database(Path.Combine(_app.Paths.Root, "partial.db"));
        // A pre-existing tags table makes a later migration step fail after earlier steps have
        // run.
        using (var connection = db.Open()) connection.Execute("CREATE TABLE tags (id TEXT)");

        Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => db.Migrate());

        using (var connection = db.Open()) connection.Execute("DROP TABLE tags");
        // With the clash removed, the whole migration applies as one, so the failed run left none
        // of its steps behind.
        Assert.Equal(1, db.Migrate());
    }

    [Fact]
    public void A_recording_is_listed_found_by_title_and_by_spoken_word_and_shown_in_detail()
    {
        var id = SavedTranslation();

        var row = Assert.Single(_app.Store.List(null, "translate"));
        // A completed capture is queued, and the preview is its first live segment.
        Assert.Equal(("Planejamento semanal", "queued", "Bom dia, equipe da migração"), (row.Title, row.Status, row.Preview));
        Assert.Empty(_app.Store.List(null, "transcribe"));
        Assert.Equal(id, Assert.Single(_app.Store.List("semanal")).Id);
        // The search matches spoken text in segments as well as titles.
        Assert.Equal(id, Assert.Single(_app.Store.List("migração")).Id);
        Assert.Empty(_app.Store.List("orçamento"));

        var detail = _app.Store.GetDetail(id)!;
        var segment = Assert.Single(detail.Segments);
        Assert.Equal("pt", segment.Language);
        Assert.Equal("Good morning, migration team", detail.TranslationBySource[segment.Id].Text);
        Assert.Equal(5_000, detail.Recording.DurationMs);
    }

    [Fact]
    public void Final_transcripts_keep_given_names_and_a_rename_to_an_existing_name_merges()
    {
        var id = SavedTranslation();
        FinalSegment[] final = [new("1", 0, 1_000, "Olá"), new("2", 1_000, 2_000, "Oi"), new("1", 2_000, 3_000, "Tudo bem?")];
        _app.Store.ReplaceFinal(id, final);
        var first = _app.Store.GetDetail(id)!.Speakers.Single(s => s.Label == "1");
        // Renaming to a name no other speaker has returns false, meaning no merge took place.
        Assert.False(_app.Store.RenameOrMergeSpeaker(first.Id, "Ana"));

        // Replacing the final transcript again keeps three segments rather than adding three more,
        // and keeps the given name on label 1.
        _app.Store.ReplaceFinal(id, final);
        var detail = _app.Store.GetDetail(id)!;
        Assert.Equal("ready", detail.Recording.Status);
        Assert.Equal(3, detail.Segments.Count);
        Assert.Equal("Ana", detail.Speakers.Single(s => s.Label == "1").DisplayName);

        // The new name matches the first speaker's name apart from case, so the two speakers merge
        // and the call returns true.
        Assert.True(_app.Store.RenameOrMergeSpeaker(detail.Speakers.Single(s => s.Label == "2").Id, "ana"));
        detail = _app.Store.GetDetail(id)!;
        var ana = Assert.Single(detail.Speakers);
        Assert.All(detail.Segments, s => Assert.Equal(ana.Id, s.SpeakerId));
    }

    [Fact]
    public void Delete_removes_every_row_of_the_recording()
    {
        var id = SavedTranslation();
        _app.Store.ReplaceFinal(id, [new("1", 0, 1_000, "Olá")]);
        _app.Store.CreateAiAction(id, "summary", "");
        _app.Queue.Enqueue("finalize", id);

        // Delete returns the audio file name, which the caller needs in order to remove the file.
        Assert.Equal(id + ".m4a", _app.Store.Delete(id));

        Assert.Null(_app.Store.GetDetail(id));
        Assert.Empty(_app.Store.List("migração"));
        using var cn = _app.Db.Open();
        foreach (var table in new[] { "speakers", "segments", "ai_actions", "jobs" })
            Assert.Equal(0, cn.ExecuteScalar<long>($"SELECT COUNT(*) FROM {table}"));
    }

    [Fact]
    public void A_second_open_job_of_a_kind_and_a_second_tag_of_a_name_are_refused()
    {
        var id = SavedTranslation();
        Assert.True(_app.Queue.Enqueue("finalize", id));
        // Only one open job of a kind per recording; a different kind is accepted, and once
        // finalize completes, a new finalize is accepted again.
        Assert.False(_app.Queue.Enqueue("finalize", id));
        Assert.True(_app.Queue.Enqueue("title", id));
        _app.Queue.Complete(_app.Queue.ForRecording(id).Single(j => j.Kind == "finalize").Id);
        Assert.True(_app.Queue.Enqueue("finalize", id));

        var tags = new TagStore(_app.Db);
        Assert.True(tags.Add("Cliente"));
        // Tag names are compared after trimming and without regard to case.
        Assert.False(tags.Add(" cliente "));
        Assert.Single(tags.List());
    }
}
