using Dapper;

namespace TranscribeApp.Core.Data;

/// <summary>
/// Durable work queue. Jobs are plain rows so progress is derivable and survives
/// restart. Claim is a single atomic UPDATE…RETURNING so two concurrent drains can't grab the same job.
/// </summary>
public sealed class JobQueue
{
    private readonly Database db;
    public JobQueue(Database db) => this.db = db;

    public bool Enqueue(string kind, string recordingId, string? aiActionId = null, long? runAt = null)
    {
        var now = Time.NowMs;
        using var conn = db.Open();
        // Returns false when a unique constraint rejects the row, so callers can tell a duplicate
        // enqueue from a new one.
        return conn.Execute(
            @"INSERT INTO jobs (id, kind, recording_id, ai_action_id, status, attempts, next_run_at, created_at, updated_at)
              VALUES (@id, @kind, @recordingId, @aiActionId, 'queued', 0, @runAt, @now, @now)
              ON CONFLICT DO NOTHING",
            new { id = Ids.New(), kind, recordingId, aiActionId, runAt = runAt ?? now, now }) == 1;
    }

    public Job? ClaimNext(long? now = null)
    {
        var t = now ?? Time.NowMs;
        using var conn = db.Open();
        // Ties on next_run_at fall back to created_at so equal-time jobs run in enqueue order.
        // Returns null when nothing is due.
        return conn.QueryFirstOrDefault<Job>(
            @"UPDATE jobs SET status = 'running', attempts = attempts + 1, updated_at = @t
              WHERE id = (SELECT id FROM jobs WHERE status = 'queued' AND next_run_at <= @t ORDER BY next_run_at, created_at LIMIT 1)
              RETURNING *", new { t });
    }

    public void Complete(string id)
    {
        using var conn = db.Open();
        conn.Execute("UPDATE jobs SET status = 'done', last_error = NULL, updated_at = @now WHERE id = @id",
            new { id, now = Time.NowMs });
    }

    /// <summary>
    /// Indexed by attempts minus one and clamped, so attempt 1 waits 30s, attempt 2 waits 2min, and
    /// attempt 4 or later waits 30min.
    /// </summary>
    private static readonly long[] BackoffMs = [30_000, 120_000, 480_000, 1_800_000]; // 30s → 30min
    public const int MaxAttempts = 5;

    /// <summary>Retry with backoff, or mark permanently failed when the error is non-retryable or attempts are spent.</summary>
    public bool Fail(string id, string error, bool permanent = false, long? now = null)
    {
        var t = now ?? Time.NowMs;
        using var conn = db.Open();
        var job = conn.QuerySingle<Job>("SELECT * FROM jobs WHERE id = @id", new { id });
        // Attempts was already raised by the claim, so with MaxAttempts 5 the fifth failed run
        // gives up.
        var giveUp = permanent || job.Attempts >= MaxAttempts;
        // A job given up keeps its old next_run_at, since it will never be claimed again.
        var next = giveUp ? job.NextRunAt : t + BackoffMs[Math.Clamp((int)job.Attempts - 1, 0, BackoffMs.Length - 1)];
        conn.Execute(
            "UPDATE jobs SET status = @status, last_error = @error, next_run_at = @next, updated_at = @t WHERE id = @id",
            new { id, status = giveUp ? JobStatus.Failed : JobStatus.Queued, error, next, t });
        return giveUp;
    }

    /// <summary>Crash recovery: anything left 'running' when the app quits is re-queued.</summary>
    public int ResetOrphans()
    {
        using var conn = db.Open();
        // Attempts is left unchanged here, so an interrupted run still counts toward MaxAttempts.
        return conn.Execute("UPDATE jobs SET status = 'queued', updated_at = @now WHERE status = 'running'",
            new { now = Time.NowMs });
    }

    public IReadOnlyList<Job> ForRecording(string recordingId)
    {
        using var conn = db.Open();
        return conn.Query<Job>("SELECT * FROM jobs WHERE recording_id = @recordingId ORDER BY created_at", new { recordingId }).AsList();
    }
}
