using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TranscribeApp.Core.Audio;
using TranscribeApp.Core.Backend;
using TranscribeApp.Core.Capture;
using TranscribeApp.Core.Data;
using TranscribeApp.Core.Foundry;
using TranscribeApp.Desktop.Controls;
using TranscribeApp.Desktop.Services;

namespace TranscribeApp.Desktop.ViewModels;

/// <summary>
/// Everything the capture screens share: the list of recordings, the recording session, the
/// level meter, search, the error banner and the account's credit meter. Each screen says how
/// to build its own live engine and how to show the live text.
/// </summary>
public abstract partial class CaptureViewModel : ObservableObject
{
    protected readonly AppServices App;

    /// <summary>Drives the elapsed time, the level meter and the credit checks.</summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly string _kind;

    private RecordingSession? _session;
    private UsageMeter? _meter;
    private IAudioSource? _source;
    /// <summary>
    /// Written from the session's TranscriptChanged handler, which is not sent through the
    /// dispatcher, and read by the timer tick. Volatile keeps the tick from missing that write.
    /// </summary>
    private volatile bool _liveDirty;
    private float _level;
    private bool _busy;

    /// <summary>
    /// The text size is a device preference, not an account one, so it is remembered in the same
    /// small per-device settings the app already keeps for the microphone and the capture mode.
    /// </summary>
    public const double MinTextSize = 14;
    public const double MaxTextSize = 36;
    public const double SmallTextSize = 16;
    public const double DefaultTextSize = 20;
    public const double LargeTextSize = 26;

    [ObservableProperty]
    public partial RecordState RecordState { get; set; }

    [ObservableProperty]
    public partial string Elapsed { get; set; } = "0:00";

    [ObservableProperty]
    public partial bool IsCapturing { get; set; }

    [ObservableProperty]
    public partial bool IsStopped { get; set; }

    [ObservableProperty]
    public partial double Level { get; set; }

    [ObservableProperty]
    public partial string? LiveProblem { get; set; }

    /// <summary>What the speaker is about to talk about, in plain words, handed to the session
    /// before the first word.</summary>
    [ObservableProperty]
    public partial string Context { get; set; } = "";

    [ObservableProperty]
    public partial string Search { get; set; } = "";

    [ObservableProperty]
    public partial string? ErrorTitle { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    [ObservableProperty]
    public partial bool IsSearchEmpty { get; set; }

    [ObservableProperty]
    public partial string? EmptyTitle { get; set; } = "";

    [ObservableProperty]
    public partial string? EmptyMessage { get; set; } = "";

    /// <summary>Meeting mode records the microphone and the computer's audio together; off, only
    /// the microphone is recorded. The choice is remembered in the settings.</summary>
    [ObservableProperty]
    public partial bool IsMeetingMode { get; set; }

    /// <summary>Leaves the microphone out of a meeting recording. Applied at once to an open
    /// meeting source and remembered in the settings.</summary>
    [ObservableProperty]
    public partial bool IsMicMuted { get; set; }

    /// <summary>Why the computer's audio may be missing from this recording, or null when all is
    /// well. Shown as a notice, never a blocking dialog.</summary>
    [ObservableProperty]
    public partial string? SourceWarning { get; set; }

    /// <summary>True while there are no working Foundry credentials.</summary>
    [ObservableProperty]
    public partial bool NeedsSignIn { get; set; }

    [ObservableProperty]
    public partial bool IsSigningIn { get; set; }

    public ObservableCollection<RecordingRowItem> Recordings { get; } = new();

    /// <summary>Whether new sessions keep the speakers apart; read from the settings.</summary>
    protected bool SeparateSpeakers { get; private set; } = true;

    protected CaptureViewModel(AppServices app, string kind)
    {
        App = app;
        _kind = kind;
        _timer.Tick += (_, _) => Tick();
        ReloadSettings();

        if (!app.UsesBackend)
        {
            NeedsSignIn = app.Tokens.NeedsSignIn;
            // Changed may be raised off the UI thread, so the bound property is set through the
            // dispatcher. With a backend this is never subscribed and NeedsSignIn stays false.
            app.Tokens.Changed += () => Application.Current.Dispatcher.BeginInvoke(() => NeedsSignIn = app.Tokens.NeedsSignIn);
        }

        Reload();
    }

    /// <summary>
    /// Builds this screen's own live engine for the session being started.
    /// <paramref name="context"/> is what the speaker said they are about to talk about.
    /// </summary>
    protected abstract ILiveEngine CreateEngine(string context);

    /// <summary>Pushes one snapshot of the live text - grouped differently per screen.</summary>
    protected abstract void ShowLive(LiveTranscript transcript);

    /// <summary>Clears the live text between sessions - grouped differently per screen.</summary>
    protected abstract void ClearLive();

    /// <summary>
    /// The reading text size in pixels, remembered per device.
    /// </summary>
    [ObservableProperty]
    public partial double TextSize { get; set; } = DefaultTextSize;

    public string TextSizeLabel => $"{TextSize:0}px";

    /// <summary>
    /// The remembered-setting key for this hub's reading text size. A hub may override it so the
    /// hubs persist their sizes independently.
    /// </summary>
    protected virtual string TextSizeKey => "scribe_text_size";
    /// <summary>
    /// The setting is stored as a whole number and clamped on load. A stored 40 reads as 36, and a
    /// stored 10 reads as 14.
    /// </summary>
    protected void LoadTextSize() =>
        TextSize = Math.Clamp(App.Settings.Get<int>(TextSizeKey, (int)DefaultTextSize), MinTextSize, MaxTextSize);

    partial void OnSearchChanged(string value) => Reload();

    partial void OnIsMeetingModeChanged(bool value)
    {
        OnPropertyChanged(nameof(SourceLabel));
        App.Settings.Set(SettingsStore.CaptureMode, value ? CaptureModes.Meeting : CaptureModes.Microphone);
        // Clearing the mute also writes MicMutedByDefault as false, through OnIsMicMutedChanged.
        if (!value)
            IsMicMuted = false;
    }

    partial void OnIsMicMutedChanged(bool value)
    {
        OnPropertyChanged(nameof(SourceLabel));
        App.Settings.Set(SettingsStore.MicMutedByDefault, value);
        if (_source is MeetingAudioSource meeting)
            meeting.MicMuted = value;
    }

    partial void OnTextSizeChanged(double value)
    {
        // Rounded to whole pixels on save, so 20.6 is remembered as 21.
        App.Settings.Set(TextSizeKey, (int)Math.Round(value));
        OnPropertyChanged(nameof(TextSizeLabel));
    }

    /// <summary>
    /// Picks up a change made in Settings (the capture mode, the microphone mute, speaker separation).
    /// Never while recording: the live source and the recorded track are a pair, and swapping one of
    /// them out from under a session would record one thing while timestamping another.
    /// </summary>
    public void ReloadSettings()
    {
        if (IsCapturing)
            return;

        IsMeetingMode = App.Settings.Get(SettingsStore.CaptureMode, CaptureModes.Meeting) == CaptureModes.Meeting;
        // Mute only means something in meeting mode. In microphone mode it is forced off whatever
        // the stored default is.
        IsMicMuted = IsMeetingMode && App.Settings.Get(SettingsStore.MicMutedByDefault, false);
        SeparateSpeakers = App.Settings.Get(SettingsStore.SeparateSpeakers, true);
    }

    /// <summary>
    /// Meeting audio is microphone and system output together. The words say what the speaker
    /// turned on - never a capture device's fixed name - so the record keeps saying the same
    /// thing on any computer.
    /// </summary>
    public string SourceLabel => IsMeetingMode
        ? IsMicMuted ? "Só o áudio do computador" : "Microfone + áudio do computador"
        : "Só microfone";

    public async Task SignInAsync()
    {
        if (IsSigningIn)
            return;

        IsSigningIn = true;
        try
        {
            await App.Tokens.SignInAsync();
            App.Worker.Kick();
            DismissError();
        }
        catch (Exception ex)
        {
            // A Foundry error's own message is shown as-is. Any other failure is prefixed as a
            // cancelled or failed sign-in.
            ShowError("Não deu para entrar", ex is FoundryException ? ex.Message : $"O login foi cancelado ou falhou. {ex.Message}");
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    public async Task ToggleRecordAsync()
    {
        // Guards against a second click while the previous toggle is still awaiting.
        if (_busy)
            return;

        _busy = true;
        try
        {
            await ToggleCoreAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ToggleCoreAsync()
    {
        // A Saving session matches no case, so clicking the button during a save does nothing.
        switch (_session?.State)
        {
            case null or SessionState.Saved or SessionState.Discarded:
                await StartAsync();
                break;

            case SessionState.Recording:
                // The mic button stops rather than pauses. The session then waits in Stopped for
                // Continue, save or discard.
                _session.Stop();
                break;

            // Adding time after the credits ran out would record for free, so resuming is refused
            // while there is nothing left.
            case SessionState.Paused:
            case SessionState.Stopped:
                if (!MinutesExhausted())
                    _session.Resume();
                break;
        }

        SyncState();
    }

    /// <summary>
    /// The "Continue" button on the stopped bar: resumes the session, under the same credit check
    /// the mic button's Paused case takes.
    /// </summary>
    public void Continue()
    {
        // With no session, Resume is skipped and SyncState only refreshes the buttons.
        if (MinutesExhausted())
            return;

        _session?.Resume();
        SyncState();
    }

    public async Task SaveAsync(string? title)
    {
        if (_session is null)
            return;

        RecordState = RecordState.Uploading;
        IsStopped = false;
        try
        {
            var audio = _session.Duration;
            await _session.SaveAsync(string.IsNullOrWhiteSpace(title) ? null : title);

            // Usage is settled only after a successful save. If SaveAsync throws, the meter stays
            // open and a later save attempt still settles it.
            await FinishUsageAsync(audio);
            App.Worker.Kick(); // finish it right away rather than on the next launch
            await EndSessionAsync();
        }
        catch (Exception ex)
        {
            ShowError("Não deu para salvar", ex.Message);
            SyncState(); // Buttons back to what they were, instead of frozen on Uploading.
        }
        // Runs after success and failure alike, so a saved recording appears in the list at once.
        Reload();
    }

    public async Task DiscardAsync()
    {
        if (_session is null)
            return;

        var audio = _session.Duration; // Discard disposes the recorder, which forgets it.
        await _session.DiscardAsync();
        await FinishUsageAsync(audio);
        await EndSessionAsync();
        Reload();
    }

    /// <summary>Re-submits a recording whose transcription failed, using the audio that was kept for it.</summary>
    public void Retry(string recordingId)
    {
        App.RetryFinalize(recordingId);
        Reload();
    }

    /// <summary>Deletes a recording and its kept audio, so its confidential material does not linger.</summary>
    public void Delete(string recordingId)
    {
        App.DeleteRecording(recordingId);
        Reload();
    }

    protected virtual void OnCapturingChanged() { }

    /// <summary>Whether the live view redraws on every tick rather than only when the transcript
    /// changed.</summary>
    protected virtual bool RefreshEveryTick => false;

    protected void RefreshLive()
    {
        if (_session is not null)
            ShowLive(_session.Transcript);
    }

    public void DismissError() => ErrorTitle = ErrorMessage = null;

    public void Reload()
    {
        var items = App.Store
            .List(Search, _kind)
            .Select(RecordingRowItem.From)
            .ToList();

        // A date heading goes above each day's first row only.
        for (var i = 0; i < items.Count; i++)
        {
            // Relies on the store returning each day's rows next to each other. A day that appears
            // in two runs gets two headings.
            if (i == 0 || items[i].Day != items[i - 1].Day)
                items[i] = items[i] with { ShowDay = true };
        }

        Recordings.Clear();
        foreach (var item in items)
            Recordings.Add(item);

        IsEmpty = items.Count == 0;

        var isTranslation = _kind == RecordingKind.Translate;
        // A blank or whitespace-only search shows the plain empty state, not "nothing found".
        IsSearchEmpty = IsEmpty && !string.IsNullOrWhiteSpace(Search);
        if (IsSearchEmpty)
        {
            EmptyTitle = $"Nada encontrado para “{Search.Trim()}”";
            EmptyMessage = "Tente outra palavra ou apague a busca.";
        }
        else
        {
            EmptyTitle = isTranslation ? "Nenhuma tradução ainda" : "Nenhuma gravação ainda";
            EmptyMessage = isTranslation
                ? "Escolha os idiomas e clique no microfone para começar."
                : "Clique no microfone para começar a gravar.";
        }
    }

    private static bool ConfirmEndForgotten() => MessageBox.Show(
        "Esta conta tem outra gravação aberta. Se ela não está gravando em outro computador (por exemplo, " +
        "o app fechou no meio), dá para encerrá-la agora e começar esta. Ela é cobrada só até o último " +
        "minuto confirmado.\n\nEncerrar a outra gravação e começar?",
        "Já existe outra gravação aberta", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// Opens this recording's usage session on the account backend, or shows why it can't be
    /// opened and returns false.
    /// </summary>
    private async Task<bool> OpenUsageAsync(BackendClient backend)
    {
        var kind = _kind == RecordingKind.Translate ? UsageKind.Translate : UsageKind.Live;
        try
        {
            _meter = await UsageMeter.OpenAsync(backend, kind, App.UsageMarker);
            return true;
        }
        catch (SessionConflictException ex) when (ex.OpenSessionId is { } open)
        {
            // Declining leaves no meter open and starts nothing.
            if (!ConfirmEndForgotten())
                return false;
            try
            {
                // Ends the forgotten session with zero added time. Per the prompt shown to the
                // speaker, it is charged only up to its last confirmed minute. Opening is retried
                // once. A second failure is shown through ShowUsageError.
                await backend.EndSessionAsync(open, 0, abandoned: true);
                _meter = await UsageMeter.OpenAsync(backend, kind, App.UsageMarker);
                return true;
            }
            catch (BackendException again) { ShowUsageError(again); }
        }
        catch (BackendException ex) { ShowUsageError(ex); }
        return false;
    }

    private void ShowUsageError(BackendException ex)
    {
        switch (ex)
        {
            case NoMinutesException:
                ShowError("Seus créditos acabaram", ex.Message + " Assine um plano em Configurações > Conta para continuar gravando.");
                break;
            case BackendUnauthorizedException or BackendSignInRequiredException:
                ShowError("Entre na sua conta", "Entre na sua conta para gravar.");
                break;
            default:
                ShowError("Sem conexão com o servidor", ex.Message);
                break;
        }
    }

    /// <summary>Settles what this session cost.</summary>
    private async Task FinishUsageAsync(TimeSpan audio)
    {
        // Clear first: a second save click must not re-send the same usage record.
        var meter = _meter;
        if (meter is null) return;
        _meter = null;

        await meter.EndAsync(audio);
        await meter.DisposeAsync();
        App.RefreshAccountAsync();
    }

    /// <summary>True - and explains why - when resuming would mean free time.</summary>
    private bool MinutesExhausted()
    {
        // Without a meter there are no credits to run out of, so this is never true.
        if (_meter is { IsExhausted: true })
        {
            ShowError("Seus créditos acabaram", "Não dá para continuar esta gravação. Salve ou descarte o que foi gravado.");
            return true;
        }
        return false;
    }

    private async Task EndSessionAsync()
    {
        _timer.Stop();
        if (_session is not null)
            await _session.DisposeAsync();
        _session = null;
        ClearLive();
        Level = 0;
        Elapsed = "0:00";
        SyncState();
    }

    private void SyncState()
    {
        var state = _session?.State;
        RecordState = state switch
        {
            SessionState.Recording => RecordState.Recording,
            SessionState.Paused or SessionState.Stopped => RecordState.Paused,
            SessionState.Saving => RecordState.Uploading,
            _ => RecordState.Idle,
        };
        IsCapturing = state is SessionState.Recording or SessionState.Paused or SessionState.Stopped or SessionState.Saving;
        IsStopped = state == SessionState.Stopped;
        OnCapturingChanged();
    }

    private async Task StartAsync()
    {
        DismissError();
        ClearLive();

        var spec = CreateSpec(out var specProblem);
        if (specProblem is not null)
        {
            ShowError("Confira os idiomas", specProblem);
            return;
        }

        // Usage is opened before any audio device. Every later failure in this method settles the
        // meter for zero time. Without a backend there is no meter, so nothing is metered or
        // checked against credits.
        if (App.Backend is { } backend && !await OpenUsageAsync(backend))
            return;

        IAudioSource source;
        try
        {
            var microphone = App.Settings.Get<string?>(SettingsStore.MicDevice, null);
            // A plain dictation opens the microphone and nothing else. A meeting opens both,
            // because the whole point of a meeting is what the other side said.
            source = IsMeetingMode
                ? _source = new MeetingAudioSource(microphone) { MicMuted = IsMicMuted }
                : _source = new MicrophoneSource(microphone);
        }
        catch (Exception ex)
        {
            ShowError("Não deu para usar o microfone", ex.Message);
            // Settles for no time: a just-opened session that never recorded costs nothing.
            await FinishUsageAsync(TimeSpan.Zero);
            return;
        }

        // Trimmed once and captured. The engine factory and the session keep the text as it was at
        // start, even if the box is edited mid-session.
        var context = Context.Trim();
        _session = new RecordingSession(
            App.Store, App.Queue, App.Paths, source,
            () => CreateEngine(context),
            context, spec);

        _session.TranscriptChanged += () => _liveDirty = true;
        // Peak hold: a new reading only lowers the level by 15% per sample, so a loud burst stays
        // visible between ticks. Tick then decays it further and scales it for display.
        _session.LevelChanged += rms => _level = Math.Max(_level * 0.85f, rms); // A needle, not a meter.
        // SyncState sets bound properties, so it runs on the dispatcher whatever thread raised the
        // event.
        _session.StateChanged += () => Application.Current.Dispatcher.BeginInvoke(SyncState);

        // An audio source that dies mid-session (the device went away, the stream broke) stops the
        // session and says why.
        _session.SourceEnded += e =>
        {
            // A null error is a source ending without a problem and is ignored. The session is
            // re-read on the dispatcher because it may already be gone by then.
            if (e is not null)
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    ShowError("A gravação parou", e.Message);
                    _session?.Stop();
                });
        };

        try
        {
            await _session.StartAsync();
        }
        catch (Exception ex)
        {
            ShowError("Não deu para começar a gravar", ex.Message);
            // Disposed and cleared before usage is settled. The failed start then leaves no
            // session behind and costs nothing.
            await _session.DisposeAsync();
            _session = null;
            await FinishUsageAsync(TimeSpan.Zero);
            return;
        }
        // Problems with the live text or the computer's audio are notices, not dialogs: the
        // recording goes on.
        LiveProblem = _session.LiveProblem;
        // Only a meeting source can report a loopback problem. A microphone-only start sets this
        // to null, clearing any earlier notice.
        SourceWarning = (_source as MeetingAudioSource)?.LoopbackProblem;
        _timer.Start();
    }

    /// <summary>Runs every 150 ms while recording. The live view is redrawn only when something it
    /// shows changed, or on every tick where a screen asks for that.</summary>
    private void Tick()
    {
        if (_session is null)
            return;

        Elapsed = Format.Duration(_session.Duration);
        // The raw level is multiplied by 8 and capped at 1. An RMS of 0.05 shows as 0.4, and
        // anything at or above 0.125 pins the needle. With no new samples the next tick shows
        // 0.28.
        Level = Math.Min(1, _level * 8);
        _level *= 0.7f;
        // While the live connection is still being made, no problem is shown.
        LiveProblem = _session.LiveConnecting ? null : _session.LiveProblem;

        switch (_meter?.Check(_session.Duration))
        {
            case LimitStep.Warn:
                ShowError("Seus créditos estão acabando",
                          "A gravação para sozinha em menos de 1 minuto.");
                break;
            // Check is given the session's duration. With no meter the switch gets null and
            // matches no case.
            case LimitStep.Reached:
                // Stopped, not discarded: what was recorded can still be saved.
                _session.Stop();
                ShowError("Seus créditos acabaram", "A gravação parou. Salve ou descarte o que foi gravado.");
                break;
        }

        if (!_liveDirty && !RefreshEveryTick)
            return;

        // Cleared before redrawing, so a transcript change that arrives during ShowLive still
        // triggers the next tick.
        _liveDirty = false;
        ShowLive(_session.Transcript);
    }

    /// <summary>
    /// Builds this screen's engine inputs. Null problem on success - otherwise the problem is a
    /// sentence the speaker can act on.
    /// </summary>
    protected virtual TranslateSpec? CreateSpec(out string? problem)
        { problem = null; return null; }

    /// <summary>The one place any hub asks its own token provider for a Speech token.</summary>
    protected ValueTask<string> SpeechTokenAsync(CancellationToken ct)
        => App.Azure.SpeechTokenAsync(_meter?.Session.Id, ct);

    protected void ShowError(string title, string message)
    {
        ErrorTitle = title;
        ErrorMessage = message;
    }

    /// <summary>
    /// Makes a live collection match a fresh list WITHOUT rebuilding it: rows that did not change
    /// keep their slot and their containers, so bound controls only redraw what actually changed.
    /// </summary>
    protected static void Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        // Rows that still exist keep their slot - and their containers.
        for (var i = 0; i < items.Count; i++)
        {
            // Rows are matched by position, not by identity. Target [A,B,C] against items
            // [A,X,C,D] replaces slot 1 and appends D. Target [A,B,C] against [B,C] replaces slots
            // 0 and 1 and then drops the last row. So an insert or removal near the top rewrites
            // every slot after it.
            if (i >= target.Count)
                target.Add(items[i]);
            else if (!EqualityComparer<T>.Default.Equals(target[i], items[i]))
                target[i] = items[i];
        }

        // Rows that fell off the end are removed from the end.
        while (target.Count > items.Count)
            target.RemoveAt(target.Count - 1);
    }
}
