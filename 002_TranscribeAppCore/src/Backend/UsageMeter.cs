namespace TranscribeApp.Core.Backend;

/// <summary>
/// The usage session of one recording on the account backend: opened when the recording starts,
/// kept alive by a heartbeat about once a minute, checked against the plan's ceiling, and ended
/// with the seconds recorded. The open session is noted on disk, so a crash can be settled at the
/// next start (<see cref="RecoverAsync"/>).
/// </summary>
public sealed class UsageMeter : IAsyncDisposable
{
    private static readonly TimeSpan Beat = TimeSpan.FromMinutes(1);

    private readonly BackendClient _backend;
    private readonly OpenSessionMarker _marker;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _heartbeat;
    private int _serverSeconds;
    private LimitStep _step;

    private UsageMeter(BackendClient backend, OpenSessionMarker marker, UsageSessionInfo session, TimeSpan beat)
    {
        _backend = backend;
        _marker = marker;
        Session = session;
        _heartbeat = HeartbeatAsync(beat, _stop.Token);
    }

    public UsageSessionInfo Session { get; }

    /// <summary>True once the plan's ceiling was reached: no more time may be added.</summary>
    public bool IsExhausted => _step == LimitStep.Reached;

    /// <summary>Opens a session of the given <see cref="UsageKind"/> and notes it on disk.</summary>
    public static async Task<UsageMeter> OpenAsync(BackendClient backend, string kind, OpenSessionMarker marker,
        TimeSpan? heartbeat = null, CancellationToken ct = default)
    {
        var session = await backend.StartSessionAsync(kind, ct);
        marker.Write(new OpenSessionNote(session.Id, 0));
        return new UsageMeter(backend, marker, session, heartbeat ?? Beat);
    }

    /// <summary>
    /// How close the recording is to the ceiling. The count is the server's elapsed seconds, or the
    /// recorded duration when that is further along between heartbeats. Each step is reported once,
    /// when it is crossed; <see cref="LimitStep.None"/> otherwise.
    /// </summary>
    public LimitStep Check(TimeSpan duration)
    {
        var seconds = Math.Max(Volatile.Read(ref _serverSeconds), (int)duration.TotalSeconds);
        var step = seconds >= Session.MaxSeconds ? LimitStep.Reached
            : Session.MaxSeconds - seconds < 60 ? LimitStep.Warn
            : LimitStep.None;
        if (step <= _step) return LimitStep.None;
        _step = step;
        return step;
    }

    /// <summary>
    /// Ends the session with the seconds recorded and clears the note. When the backend can't be
    /// reached, the note keeps those seconds, and the next start settles the session.
    /// </summary>
    public async Task EndAsync(TimeSpan audio)
    {
        var seconds = (int)Math.Round(audio.TotalSeconds);
        await StopHeartbeatAsync();
        try
        {
            await _backend.EndSessionAsync(Session.Id, seconds);
            _marker.Clear();
        }
        catch (BackendException ex)
        {
            AppLog.Write($"uso: sessão {Session.Id} não encerrada ({ex.Message}); fica para a próxima abertura");
            _marker.Write(new OpenSessionNote(Session.Id, seconds));
        }
    }

    /// <summary>Ends, as abandoned, a session noted by a run that never closed it.</summary>
    public static async Task RecoverAsync(BackendClient backend, OpenSessionMarker marker)
    {
        if (marker.Read() is not { } note) return;
        await backend.EndSessionAsync(note.SessionId, note.Seconds, abandoned: true);
        marker.Clear();
    }

    private async Task HeartbeatAsync(TimeSpan beat, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(beat, ct);
                try
                {
                    var seconds = await _backend.HeartbeatAsync(Session.Id, ct);
                    Volatile.Write(ref _serverSeconds, seconds);
                    _marker.Write(new OpenSessionNote(Session.Id, seconds));
                }
                catch (BackendException ex) { AppLog.Write("uso: heartbeat falhou: " + ex.Message); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task StopHeartbeatAsync()
    {
        await _stop.CancelAsync();
        await _heartbeat;
    }

    public async ValueTask DisposeAsync()
    {
        await StopHeartbeatAsync();
        _stop.Dispose();
    }
}
