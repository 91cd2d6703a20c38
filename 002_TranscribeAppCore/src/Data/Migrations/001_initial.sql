-- The first schema: recordings with their speakers, segments (searched through segments_fts),
-- AI actions and jobs; settings; tags. Times are Unix epoch milliseconds (Time.NowMs).

CREATE TABLE recordings (
    id              TEXT PRIMARY KEY,
    kind            TEXT NOT NULL,
    source          TEXT NOT NULL,
    title           TEXT NOT NULL DEFAULT '',
    title_is_auto   INTEGER NOT NULL DEFAULT 1,
    duration_ms     INTEGER,
    status          TEXT NOT NULL,
    translate_mode  TEXT,
    target_lang     TEXT,
    pair_lang_a     TEXT,
    pair_lang_b     TEXT,
    language_hints  TEXT NOT NULL DEFAULT '[]',
    context         TEXT NOT NULL DEFAULT '',
    audio_path      TEXT,
    last_error      TEXT,
    created_at      INTEGER NOT NULL,
    updated_at      INTEGER NOT NULL
);
CREATE INDEX recordings_by_kind ON recordings (kind, created_at);

CREATE TABLE speakers (
    id            TEXT PRIMARY KEY,
    recording_id  TEXT NOT NULL REFERENCES recordings (id) ON DELETE CASCADE,
    label         TEXT NOT NULL,
    display_name  TEXT,
    created_at    INTEGER NOT NULL
);
CREATE INDEX speakers_by_recording ON speakers (recording_id);

-- row_no is the stable rowid that segments_fts points at.
CREATE TABLE segments (
    row_no             INTEGER PRIMARY KEY,
    id                 TEXT NOT NULL UNIQUE,
    recording_id       TEXT NOT NULL REFERENCES recordings (id) ON DELETE CASCADE,
    pass               TEXT NOT NULL,
    channel            TEXT NOT NULL DEFAULT 'original',
    seq                INTEGER NOT NULL,
    speaker_id         TEXT REFERENCES speakers (id) ON DELETE SET NULL,
    source_segment_id  TEXT REFERENCES segments (id) ON DELETE CASCADE,
    language           TEXT,
    text               TEXT NOT NULL,
    start_ms           INTEGER,
    end_ms             INTEGER,
    created_at         INTEGER NOT NULL
);
CREATE INDEX segments_by_recording ON segments (recording_id, pass, seq);
CREATE INDEX segments_by_speaker ON segments (speaker_id);
CREATE INDEX segments_by_source ON segments (source_segment_id);

CREATE VIRTUAL TABLE segments_fts USING fts5 (text, content = 'segments', content_rowid = 'row_no');

CREATE TRIGGER segments_fts_insert AFTER INSERT ON segments BEGIN
    INSERT INTO segments_fts (rowid, text) VALUES (new.row_no, new.text);
END;
CREATE TRIGGER segments_fts_delete AFTER DELETE ON segments BEGIN
    INSERT INTO segments_fts (segments_fts, rowid, text) VALUES ('delete', old.row_no, old.text);
END;
CREATE TRIGGER segments_fts_update AFTER UPDATE OF text ON segments BEGIN
    INSERT INTO segments_fts (segments_fts, rowid, text) VALUES ('delete', old.row_no, old.text);
    INSERT INTO segments_fts (rowid, text) VALUES (new.row_no, new.text);
END;

CREATE TABLE ai_actions (
    id            TEXT PRIMARY KEY,
    recording_id  TEXT NOT NULL REFERENCES recordings (id) ON DELETE CASCADE,
    type          TEXT NOT NULL,
    prompt        TEXT,
    status        TEXT NOT NULL,
    output        TEXT,
    output_lang   TEXT,
    model         TEXT,
    last_error    TEXT,
    created_at    INTEGER NOT NULL,
    updated_at    INTEGER NOT NULL
);
CREATE INDEX ai_actions_by_recording ON ai_actions (recording_id);

CREATE TABLE jobs (
    id            TEXT PRIMARY KEY,
    kind          TEXT NOT NULL,
    recording_id  TEXT NOT NULL REFERENCES recordings (id) ON DELETE CASCADE,
    ai_action_id  TEXT REFERENCES ai_actions (id) ON DELETE CASCADE,
    status        TEXT NOT NULL,
    attempts      INTEGER NOT NULL DEFAULT 0,
    next_run_at   INTEGER NOT NULL,
    last_error    TEXT,
    created_at    INTEGER NOT NULL,
    updated_at    INTEGER NOT NULL
);
-- One open (queued or running) job of a kind per recording and AI action: a second is refused.
CREATE UNIQUE INDEX jobs_one_open ON jobs (kind, recording_id, COALESCE(ai_action_id, ''))
    WHERE status IN ('queued', 'running');
CREATE INDEX jobs_due ON jobs (status, next_run_at, created_at);
CREATE INDEX jobs_by_recording ON jobs (recording_id);

CREATE TABLE settings (
    key         TEXT PRIMARY KEY,
    value       TEXT NOT NULL,
    updated_at  INTEGER NOT NULL
);

CREATE TABLE tags (
    id          TEXT PRIMARY KEY,
    name        TEXT NOT NULL UNIQUE COLLATE NOCASE,
    created_at  INTEGER NOT NULL
);

CREATE TABLE recording_tags (
    recording_id  TEXT NOT NULL REFERENCES recordings (id) ON DELETE CASCADE,
    tag_id        TEXT NOT NULL REFERENCES tags (id) ON DELETE CASCADE,
    PRIMARY KEY (recording_id, tag_id)
);
CREATE INDEX recording_tags_by_tag ON recording_tags (tag_id);
