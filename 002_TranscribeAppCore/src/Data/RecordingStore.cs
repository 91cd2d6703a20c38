/*
 * Stores recordings, their transcript segments, speakers and AI actions in SQLite through Dapper,
 * with every method opening and disposing its own connection from the shared Database. A recording
 * starts as queued (uploads) or recording (live capture), CompleteCapture moves a capture to
 * queued, and ReplaceFinal later writes the final transcript and marks it ready, while SetStatus
 * and FailInterruptedRecordings record failures. Segments share one table, told apart by pass
 * (live or final) and channel (original or translation), and a translation copies its source's seq
 * so it sorts beside it. The read methods show the final pass as soon as any final segment exists
 * and the live pass before that. Writes that touch several rows run in one transaction, so a
 * failure part-way leaves none of that batch stored.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using TranscribeApp.Core.Capture;

namespace TranscribeApp.Core.Data;

/// <summary>Operations over audios, segments, speakers and AI actions.</summary>
public sealed class RecordingStore
{
    /// <summary>
    /// Connection source only; no connection is held between calls, so each method is independent
    /// of the others' connection state.
    /// </summary>
    private readonly Database db;

    public RecordingStore(Database db)
    {
        this.db = db;
    }

    /// <summary>
    /// Inserts with an empty title and title_is_auto = 1 so SetAutoTitle may fill it later. The
    /// spoken locales of the spec are stored as a JSON array, or as "[]" when there is no spec.
    /// Only the source "upload" starts as Queued; any other source starts as Recording. The
    /// returned object is the one built here, not a row read back.
    /// </summary>
    public Recording CreateRecording(string kind, string source, string context, TranslateSpec? translate = null)
    {
        var now = Time.NowMs;
        var recording = new Recording
        {
            Id = Ids.New(),
            Kind = kind,
            Source = source,
            Context = context,
            LanguageHints = JsonSerializer.Serialize<IReadOnlyList<string>>(translate?.SpokenLocales ?? Array.Empty<string>()),
            Status = source == "upload" ? RecordingStatus.Queued : RecordingStatus.Recording,
            CreatedAt = now,
            UpdatedAt = now,
            TranslateMode = translate?.Mode,
            TargetLang = translate?.Target,
            PairLangA = translate?.PairA,
            PairLangB = translate?.PairB
        };
        using var cn = db.Open();
        cn.Execute(
            """
            INSERT INTO recordings (id, kind, source, title, title_is_auto, status, language_hints, context,
              translate_mode, target_lang, pair_lang_a, pair_lang_b, created_at, updated_at)
            VALUES (@Id, @Kind, @Source, '', 1, @Status, @LanguageHints, @Context,
              @TranslateMode, @TargetLang, @PairLangA, @PairLangB, @CreatedAt, @UpdatedAt)
            """, recording);
        return recording;
    }

    /// Reconstrói a configuração de tradução gravada junto com a gravação.
    public static TranslateSpec? SpecOf(Recording r) => r.TranslateMode switch
    {
        TranslateSpec.ModeTo => TranslateSpec.To(r.TargetLang, JsonSerializer.Deserialize<string[]>(r.LanguageHints)),
        TranslateSpec.ModeBetween => TranslateSpec.Between(r.PairLangA, r.PairLangB),
        _ => null,
    };

    /// Fim da captura: grava áudio e duração, põe na fila; um título informado substitui o automático.
    public void CompleteCapture(string id, string audioFileName, long durationMs, string? title)
    {
        // A null or whitespace-only title keeps the stored title and its auto flag. Otherwise the
        // trimmed title replaces it and title_is_auto becomes 0, so SetAutoTitle no longer
        // overwrites it; for example "  Weekly sync " is stored as "Weekly sync". Status is set to
        // queued whatever it was before.
        using var cn = db.Open();
        cn.Execute(
            """
            UPDATE recordings SET audio_path = @audioFileName, duration_ms = @durationMs, status = 'queued',
              title = CASE WHEN @hasTitle THEN @title ELSE title END,
              title_is_auto = CASE WHEN @hasTitle THEN 0 ELSE title_is_auto END,
              updated_at = @now
            WHERE id = @id
            """,
            new { id, audioFileName, durationMs, title = title?.Trim() ?? "", hasTitle = !string.IsNullOrWhiteSpace(title), now = Time.NowMs });
    }

    /// <summary>
    /// Grava os segmentos ao vivo; o idioma detectado é normalizado pelo código do idioma. Se
    /// houver tradução configurada, grava também a tradução de cada segmento para o seu destino.
    /// </summary>
    public void AddLiveSegments(string recordingId, IReadOnlyList<string> texts)
        => AddLiveSegments(recordingId, texts.Select(t => new LiveSegmentData(t, null, new Dictionary<string, string>())).ToList());

    /// <summary>
    /// Each segment is stored as a live original whose seq is its index in the list, so the order
    /// of the input is the reading order. The overload that takes plain strings passes no language
    /// and no translations.
    /// </summary>
    public void AddLiveSegments(string recordingId, IReadOnlyList<LiveSegmentData> segments, TranslateSpec? translate = null)
    {
        using var cn = db.Open();
        using var tx = cn.BeginTransaction();
        var now = Time.NowMs;
        for (var i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            var id = Ids.New();
            // A detected language is replaced by the code Languages.ByCode returns for it; a
            // segment with no language is stored with a null language.
            string? sourceCode = seg.Language is null ? null : Languages.ByCode(seg.Language).Code;
            cn.Execute(
                """
                INSERT INTO segments (id, recording_id, pass, channel, seq, language, text, created_at)
                VALUES (@id, @recordingId, 'live', 'original', @seq, @language, @text, @now)
                """,
                new { id, recordingId, seq = i, language = sourceCode, text = seg.Text, now }, tx);

            // The spec picks the target for this segment's language. A translation row is written
            // only when the segment carries non-empty text under that exact target key, and it
            // gets the same seq i and points at the segment just inserted.
            if (translate is null) continue;
            var target = translate.TargetFor(sourceCode);
            if (target is not null && seg.Translations.TryGetValue(target, out var translated) && translated.Length > 0)
                InsertTranslation(cn, tx, recordingId, SegmentPass.Live, i, id, target, translated, now);
        }
        // If any insert above throws, the transaction is disposed without this commit and none of
        // the batch is kept.
        tx.Commit();
    }

    /// <summary>
    /// Substitui todas as traduções de uma passada (<c>live</c> ou <c>final</c>): apaga as
    /// anteriores e grava as novas, em lote. Os segmentos de origem são procurados entre os
    /// segmentos originais da mesma passada; traduções cuja origem não está nela, ou sem
    /// texto, são ignoradas.
    /// </summary>
    public void ReplaceTranslations(string recordingId, string pass, IReadOnlyList<SegmentTranslation> translations)
    {
        using var cn = db.Open();
        using var tx = cn.BeginTransaction();
        // Only translation rows of the given pass are removed; the original segments of every pass
        // stay.
        cn.Execute(
            "DELETE FROM segments WHERE recording_id = @recordingId AND pass = @pass AND channel = 'translation'",
            new { recordingId, pass }, tx);

        // Each translation inherits the seq of its source and sorts next to it.
        var seqBySourceId = cn.Query<(string Id, long Seq)>(
                "SELECT id, seq FROM segments WHERE recording_id = @recordingId AND pass = @pass AND channel = 'original'",
                new { recordingId, pass }, tx)
            .ToDictionary(s => s.Id, s => s.Seq);

        var now = Time.NowMs;
        // Only rows read inside this transaction are matched, so a translation whose source is a
        // segment of another pass (a live segment id sent with pass final, say) is dropped.
        foreach (var t in translations)
        {
            if (!seqBySourceId.TryGetValue(t.SourceSegmentId, out var seq)) continue;
            // Empty translations are skipped rather than stored as blank rows.
            if (t.Text.Length == 0) continue;
            InsertTranslation(cn, tx, recordingId, pass, seq, t.SourceSegmentId, t.Language, t.Text, now);
        }
        tx.Commit();
    }

    /// <summary>
    /// Takes the caller's transaction so the row commits or rolls back with the rest of that batch.
    /// Each row gets a new id, the channel translation, and a link to its source segment.
    /// </summary>
    private static void InsertTranslation(SqliteConnection c, SqliteTransaction tx, string recordingId,
        string pass, long seq, string sourceId, string language, string text, long now)
    {
        c.Execute(
            """
            INSERT INTO segments (id, recording_id, pass, channel, seq, source_segment_id, language, text, created_at)
            VALUES (@id, @recordingId, @pass, 'translation', @seq, @sourceId, @language, @text, @now)
            """,
            new { id = Ids.New(), recordingId, pass, seq, sourceId, language, text, now }, tx);
    }

    /// Substitui transcrição final + falantes (usado na reprocessagem).
    public void ReplaceFinal(string recordingId, IReadOnlyList<FinalSegment> segments)
    {
        using var cn = db.Open();
        using var tx = cn.BeginTransaction();
        var now = Time.NowMs;

        // Preserva nomes de pessoas que o usuário já havia atribuído.
        var previousNames = cn.Query<(string Label, string? Name)>(
                "SELECT label, display_name FROM speakers WHERE recording_id = @recordingId",
                new { recordingId }, tx)
            .Where(s => s.Name is not null)
            .ToDictionary(s => s.Label, s => s.Name!);

        // No channel filter: final originals and final translations both go, while the live pass
        // stays as it is.
        cn.Execute("DELETE FROM segments WHERE recording_id = @recordingId AND pass = 'final'", new { recordingId }, tx);
        // Every speaker of the recording is removed and rebuilt below with new ids, so display
        // names survive only through the label lookup made above.
        cn.Execute("DELETE FROM speakers WHERE recording_id = @recordingId", new { recordingId }, tx);

        // Empty labels get no speaker row. Distinct keeps the first occurrence of each label, so
        // speakers are inserted in order of first appearance.
        var labels = segments.Select(s => s.SpeakerLabel).Where(l => l.Length > 0).Distinct().ToList();
        var speakerIdByLabel = new Dictionary<string, string>();
        foreach (var label in labels)
        {
            var id = Ids.New();
            speakerIdByLabel[label] = id;
            cn.Execute(
                "INSERT INTO speakers (id, recording_id, label, display_name, created_at) VALUES (@id, @recordingId, @label, @name, @now)",
                new { id, recordingId, label, name = previousNames.GetValueOrDefault(label), now }, tx);
        }

        for (var i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            // The end is clamped so it never precedes the start: start 5000 and end 4000 are
            // stored as 5000 and 5000.
            var end = Math.Max(seg.StartMs, seg.EndMs);
            // A segment with an empty label finds no entry in the dictionary and is stored with a
            // null speaker_id.
            cn.Execute(
                """
                INSERT INTO segments (id, recording_id, pass, channel, seq, speaker_id, language, start_ms, end_ms, text, created_at)
                VALUES (@id, @recordingId, 'final', 'original', @seq, @speakerId, @language, @startMs, @endMs, @text, @now)
                """,
                new
                {
                    id = Ids.New(), recordingId, seq = i,
                    speakerId = speakerIdByLabel.GetValueOrDefault(seg.SpeakerLabel), language = seg.Language,
                    startMs = seg.StartMs, endMs = end, text = seg.Text, now
                }, tx);
        }

        // Setting ready and clearing last_error in the same transaction means the new segments and
        // the status become visible together.
        cn.Execute("UPDATE recordings SET status = 'ready', last_error = NULL, updated_at = @now WHERE id = @recordingId",
            new { recordingId, now }, tx);
        tx.Commit();
    }

    /// <summary>
    /// last_error always takes the given value, so a call with no error clears the previous one.
    /// </summary>
    public void SetStatus(string id, string status, string? error = null)
    {
        using var cn = db.Open();
        cn.Execute("UPDATE recordings SET status = @status, last_error = @error, updated_at = @now WHERE id = @id",
            new { id, status, error, now = Time.NowMs });
    }

    /// <summary>
    /// Setting title_is_auto to 0 pins the user's title against later automatic titles.
    /// </summary>
    public void Rename(string id, string title)
    {
        using var cn = db.Open();
        cn.Execute("UPDATE recordings SET title = @title, title_is_auto = 0, updated_at = @now WHERE id = @id",
            new { id, title = title.Trim(), now = Time.NowMs });
    }

    /// Atualiza o título só se ainda for o automático (usuário pode ter renomeado enquanto gera).
    public void SetAutoTitle(string id, string title)
    {
        using var cn = db.Open();
        // The WHERE clause makes this a no-op once the title has been pinned. Whitespace is
        // trimmed first and then straight and curly quotes, so ` "Weekly sync" ` becomes `Weekly
        // sync`.
        cn.Execute("UPDATE recordings SET title = @title, updated_at = @now WHERE id = @id AND title_is_auto = 1",
            new { id, title = title.Trim().Trim('"', '“', '”'), now = Time.NowMs });
    }

    /// Renomeia o falante; se já existe um falante com esse nome, funde (mescla segmentos).
    /// Retorna true se houve fusão.
    public bool RenameOrMergeSpeaker(string speakerId, string name)
    {
        name = name.Trim();
        using var cn = db.Open();
        using var tx = cn.BeginTransaction();

        // QuerySingle throws when no speaker has this id, and the transaction is then disposed
        // without committing.
        var speaker = cn.QuerySingle<Speaker>("SELECT * FROM speakers WHERE id = @speakerId", new { speakerId }, tx);
        // Looks for another speaker in the same recording whose display name equals the new name,
        // ignoring case.
        var target = cn.QueryFirstOrDefault<string>(
            "SELECT id FROM speakers WHERE recording_id = @RecordingId AND id <> @Id AND display_name = @name COLLATE NOCASE",
            new { speaker.RecordingId, speaker.Id, name }, tx);

        bool merged = target is not null;
        if (target is not null)
        {
            // All of the renamed speaker's segments move to the speaker found, and the renamed
            // speaker is deleted; the name kept is the one the found speaker already has.
            cn.Execute("UPDATE segments SET speaker_id = @target WHERE speaker_id = @speakerId", new { target, speakerId }, tx);
            cn.Execute("DELETE FROM speakers WHERE id = @speakerId", new { speakerId }, tx);
        }
        else
        {
            // With no name clash, only the display name changes.
            cn.Execute("UPDATE speakers SET display_name = @name WHERE id = @speakerId", new { name, speakerId }, tx);
        }
        tx.Commit();
        return merged;
    }

    public IReadOnlyList<RecordingListItem> List(string? search = null, string? kind = null)
    {
        using var cn = db.Open();
        var where = new List<string>();
        // A search matches a title substring, or any segment through the full-text index.
        if (!string.IsNullOrWhiteSpace(search))
            where.Add("""
                (r.title LIKE '%' || @search || '%'
                 OR r.id IN (SELECT s.recording_id FROM segments_fts JOIN segments s ON s.rowid = segments_fts.rowid WHERE segments_fts MATCH @fts))
                """);
        if (kind is not null) where.Add("r.kind = @kind");
        // Conditions are joined with AND. For the index, each space-separated word loses its
        // double quotes and becomes a quoted prefix term, so `ana notas` becomes `"ana"*
        // "notas"*`. Rows come newest first, with a preview of the first four original segments of
        // the best pass and the tag names joined by commas.
        var whereSql = where.Count == 0 ? "" : "WHERE " + string.Join(" AND ", where);

        // 'live' durante a gravação (transcrição em construção); 'final' (que substitui) quando pronta.
        return cn.Query<RecordingListItem>(
            $"""
            SELECT r.id, r.kind, r.title, r.status, r.duration_ms, r.last_error, r.created_at,
              (SELECT group_concat(text, ' ') FROM (SELECT text FROM segments s
                 WHERE s.recording_id = r.id AND s.channel = 'original' AND s.pass = {BestPassSql}
                 ORDER BY seq LIMIT 4)) AS preview,
              (SELECT group_concat(t.name, ', ') FROM recording_tags rt JOIN tags t ON t.id = rt.tag_id WHERE rt.recording_id = r.id) AS tags
            FROM recordings r {whereSql}
            ORDER BY r.created_at DESC
            """,
            new { search = search?.Trim(), fts = string.Join(' ', search?.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => "\"" + t.Replace("\"", "") + "\"*") ?? []), kind }).AsList();
    }

    /// <summary>
    /// O passo final substitui o ao vivo assim que existe algum segmento dele; antes disso vale
    /// o ao vivo, para a transcrição nunca ficar em branco.
    /// </summary>
    private const string BestPassSql =
        "(CASE WHEN EXISTS (SELECT 1 FROM segments f WHERE f.recording_id = r.id AND f.pass = 'final') THEN 'final' ELSE 'live' END)";

    /// <summary>
    /// Returns null when the id is unknown; otherwise the parts below are read with separate
    /// queries on one connection.
    /// </summary>
    public RecordingDetail? GetDetail(string id)
    {
        using var cn = db.Open();
        var recording = cn.QueryFirstOrDefault<Recording>("SELECT * FROM recordings WHERE id = @id", new { id });
        if (recording is null) return null;

        // Speakers are ordered by creation time, then label.
        var speakers = cn.Query<Speaker>("SELECT * FROM speakers WHERE recording_id = @id ORDER BY created_at, label", new { id }).AsList();
        // The pass is chosen the same way as BestPassSql, but against @id. Originals and
        // translations are read together and split by channel below.
        var segments = cn.Query<Segment>(
            """
            SELECT * FROM segments s WHERE s.recording_id = @id
              AND s.pass = (CASE WHEN EXISTS (SELECT 1 FROM segments f WHERE f.recording_id = @id AND f.pass = 'final') THEN 'final' ELSE 'live' END)
            ORDER BY s.seq
            """, new { id }).AsList();
        var actions = cn.Query<AiAction>("SELECT * FROM ai_actions WHERE recording_id = @id ORDER BY created_at", new { id }).AsList();

        // A translation without a source segment id is left out of the detail.
        return new RecordingDetail(recording, speakers,
            segments.Where(s => s.Channel == "original").ToList(),
            actions,
            segments.Where(s => s.Channel == "translation" && s.SourceSegmentId is not null).ToList());
    }

    /// Transcrição em texto puro (com timestamps/falantes) para alimentar o LLM, cortada em
    /// <paramref name="maxChars"/> caracteres.
    public string TranscriptForPrompt(string recordingId, int maxChars = 120_000)
    {
        // Throws for an unknown recording, unlike GetDetail, which returns null.
        var detail = GetDetail(recordingId) ?? throw new InvalidOperationException("gravação não existe");
        var names = SpeakerNames(detail.Speakers, detail.Segments);
        var lines = SegmentGrouping.Group(detail.Segments).Select(block =>
        {
            // Under an hour the stamp is mm:ss, and from 3,600,000 ms it is h:mm:ss: 65,000 ms
            // gives "[01:05] " and 3,725,000 ms gives "[1:02:05] ". A block with no start gets no
            // stamp.
            var time = block.StartMs is long ms
                ? "[" + TimeSpan.FromMilliseconds(ms).ToString(ms >= 3_600_000 ? @"h\:mm\:ss" : @"mm\:ss") + "] "
                : "";
            // The speaker prefix appears only when the block's speaker id has a name in the map.
            var who = block.SpeakerId is not null && names.TryGetValue(block.SpeakerId, out var speakerName)
                ? speakerName + ": "
                : "";
            return time + who + block.Text.Trim();
        });
        var text = string.Join('\n', lines);
        // The text is cut at maxChars and a marker is added, so the result can be longer than
        // maxChars by the marker's length.
        return text.Length > maxChars ? text[..maxChars] + "\n[…transcrição cortada por tamanho…]" : text;
    }

    public static Dictionary<string, string> SpeakerNames(IReadOnlyList<Speaker> speakers, IReadOnlyList<Segment> segments)
    {
        // Speakers are ranked by their first appearance in the segments, so an unnamed speaker who
        // speaks first is "Falante 1".
        var order = segments.Where(s => s.SpeakerId is not null).Select(s => s.SpeakerId!).Distinct().ToList();
        return speakers.ToDictionary(s => s.Id, s => s.DisplayName ?? $"Falante {order.IndexOf(s.Id) + 1}");
    }

    /// Apaga a gravação (cascade remove segmentos/falantes/ações). Retorna caminho do áudio.
    public string? Delete(string id)
    {
        using var cn = db.Open();
        // The audio path is read before the delete so the caller can remove the file; the result
        // is null when the row or its path is missing.
        var path = cn.QueryFirstOrDefault<string?>("SELECT audio_path FROM recordings WHERE id = @id", new { id });
        cn.Execute("DELETE FROM recordings WHERE id = @id", new { id });
        return path;
    }

    /// Crash safety: no startup, gravações que ficaram em 'recording' foram interrompidas.
    public int FailInterruptedRecordings()
    {
        // Returns how many recordings were moved from recording to failed.
        using var cn = db.Open();
        return cn.Execute(
            "UPDATE recordings SET status = 'failed', last_error = 'Gravação interrompida: o app fechou durante a captura.', updated_at = @now WHERE status = 'recording'",
            new { now = Time.NowMs });
    }

    public AiAction CreateAiAction(string recordingId, string type, string prompt)
    {
        var now = Time.NowMs;
        // The row is inserted as queued. The returned object is built here and is not read back.
        var action = new AiAction { Id = Ids.New(), RecordingId = recordingId, Type = type, Prompt = prompt, CreatedAt = now, UpdatedAt = now };
        using var cn = db.Open();
        cn.Execute(
            """
            INSERT INTO ai_actions (id, recording_id, type, prompt, status, created_at, updated_at)
            VALUES (@Id, @RecordingId, @Type, @Prompt, 'queued', @CreatedAt, @UpdatedAt)
            """, action);
        return action;
    }

    public AiAction? GetAiAction(string id)
    {
        using var cn = db.Open();
        return cn.QueryFirstOrDefault<AiAction>("SELECT * FROM ai_actions WHERE id = @id", new { id });
    }

    public void UpdateAiAction(string id, string status, string? output = null, string? error = null, string? model = null)
    {
        using var cn = db.Open();
        // A null output or model keeps the stored value through COALESCE, but last_error is always
        // replaced, so a null error clears it.
        cn.Execute(
            """
            UPDATE ai_actions SET status = @status, output = COALESCE(@output, output), last_error = @error,
              model = COALESCE(@model, model), updated_at = @now WHERE id = @id
            """,
            new { id, status, output, error, model, now = Time.NowMs });
    }
}
