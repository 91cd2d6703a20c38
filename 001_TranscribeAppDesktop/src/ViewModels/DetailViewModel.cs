/*
 * Backs the detail screen for one recording, identified by the id passed to the constructor.
 * Reload pulls a fresh detail snapshot from the store and rebuilds everything from it: title and
 * meta line, status banner, speaker list, grouped transcript blocks, custom questions and the AI
 * panel. Each user action writes through the app services or store and then calls Reload, so the
 * bound collections always show stored state rather than local edits. Playback speed is persisted
 * through settings. The audio file is loaded into the player once, and later reloads only refresh
 * its playable parts. Changing SelectedTab recomputes the tab flags and the panel.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using TranscribeApp.Core.Capture;
using TranscribeApp.Core.Data;
using TranscribeApp.Core.Jobs;
using TranscribeApp.Desktop.Controls;
using TranscribeApp.Desktop.Services;

namespace TranscribeApp.Desktop.ViewModels;

public sealed partial class DetailViewModel : ObservableObject
{
    /// <summary>
    /// Selected-tab value for the transcript. Any tab value other than this and the custom action
    /// type is treated as a preset AI action type.
    /// </summary>
    public const string TranscriptTab = "transcript";
    private const string PlayerSpeedKey = "player_speed";

    private readonly AppServices _app;
    private RecordingDetail? _detail;
    /// <summary>
    /// Set on the first successful Player.Load. Later reloads call UpdateParts instead of loading
    /// the file again.
    /// </summary>
    private bool _audioLoaded;

    public AudioPlayback Player { get; } = new();
    public ObservableCollection<SegmentItem> Segments { get; } = [];
    public ObservableCollection<SpeakerItem> Speakers { get; } = [];
    public ObservableCollection<QuestionItem> Questions { get; } = [];

    public DetailViewModel(AppServices app, string recordingId)
    {
        _app = app;
        Id = recordingId;
        // Speed is restored before the handler is attached, so this initial assignment is not
        // written back to settings.
        Player.Speed = app.Settings.Get(PlayerSpeedKey, 1.0);
        Player.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AudioPlayback.Speed))
                app.Settings.Set(PlayerSpeedKey, Player.Speed);
        };
        // If the store has no such recording, _detail stays null and Exists reports false.
        Reload();
    }

    public string Id { get; }
    public bool Exists => _detail is not null;

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _meta = "";
    [ObservableProperty] private bool _isEditingTitle;
    [ObservableProperty] private string _editTitle = "";
    [ObservableProperty] private bool _isConfirmingDelete;

    [ObservableProperty] private string? _statusTitle;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private Severity _statusSeverity;
    [ObservableProperty] private bool _canRetry;
    [ObservableProperty] private bool _isFinal;

    [ObservableProperty] private bool _hasSegments;
    [ObservableProperty] private string _emptyTranscriptMessage = "";

    [ObservableProperty] private string _selectedTab = TranscriptTab;
    [ObservableProperty] private bool _isTranscriptTab = true;
    [ObservableProperty] private bool _isCustomTab;
    [ObservableProperty] private bool _isPresetTab;
    [ObservableProperty] private AiPanelState _panelState;
    [ObservableProperty] private string _panelResult = "";
    [ObservableProperty] private string _panelError = "";
    [ObservableProperty] private string _panelGenerateLabel = "";
    [ObservableProperty] private string _panelEmptyMessage = "";
    [ObservableProperty] private string _question = "";

    [ObservableProperty] private SpeakerItem? _editingSpeaker;
    [ObservableProperty] private string _editingSpeakerName = "";
    [ObservableProperty] private string? _speakerHint;

    [ObservableProperty] private bool _hasTranslations;
    [ObservableProperty] private bool _isLearningMode;
    [ObservableProperty] private bool _hasAudio;

    public void Reload()
    {
        _detail = _app.Store.GetDetail(Id);
        if (_detail is null) return;

        var r = _detail.Recording;
        // The placeholder is only shown. The stored title stays empty, which is why BeginRename
        // reads the stored title.
        Title = r.Title.Length > 0 ? r.Title : "Sem título";

        var spec = RecordingStore.SpecOf(r);
        // Adds a suffix to the meta line for either translation mode, such as one target language
        // or a pair shown with ⇄, and nothing otherwise.
        var translationInfo = spec switch
        {
            { Mode: TranslateSpec.ModeTo } => " · traduzido para " + Languages.NameOf(spec.Target),
            { Mode: TranslateSpec.ModeBetween } => $" · {Languages.NameOf(spec.PairA)} ⇄ {Languages.NameOf(spec.PairB)}",
            _ => ""
        };
        Meta = Format.LongDate(r.CreatedAt) + " · " + Format.Duration(r.DurationMs) + translationInfo;
        // Only "ready" counts as final, and IsFinal gates the AI panel's generate label and empty
        // message. The status tuple below shows an info banner while queued or processing, an
        // error banner with retry when failed, and no banner otherwise.
        IsFinal = r.Status == "ready";

        (StatusTitle, StatusMessage, StatusSeverity, CanRetry) = r.Status switch
        {
            "queued" or "processing" =>
                ("Transcrição final em andamento",
                 (r.LastError is null ? "" : r.LastError + " ")
                 + "Os falantes aparecem quando terminar. Leva uns 15 s por minuto de áudio; pode continuar usando o app.",
                 Severity.Info, false),
            "failed" =>
                ("Não deu para processar a gravação", r.LastError ?? "", Severity.Error, true),
            _ => (null, null, Severity.Info, false)
        };

        var speakerNames = RecordingStore.SpeakerNames(_detail.Speakers, _detail.Segments);
        // Distinct speaker ids in order of first appearance across segments. Index + 1 is the
        // speaker number used by both speaker items and transcript blocks, so the two agree:
        // segments A, B, A give A=1 and B=2. Speakers with no segments get no entry.
        var speakerIds = _detail.Segments.Where(s => s.SpeakerId is not null).Select(s => s.SpeakerId!).Distinct().ToList();
        Speakers.Clear();
        foreach (var speakerId in speakerIds)
        {
            // First requires every speaker id used by a segment to exist in the detail's speaker
            // list.
            var sp = _detail.Speakers.First(s => s.Id == speakerId);
            Speakers.Add(new SpeakerItem(sp.Id, speakerNames[sp.Id], speakerIds.IndexOf(sp.Id) + 1,
                _detail.Segments.Count(s => s.SpeakerId == sp.Id)));
        }

        // Audio is loaded before the blocks are built because the returned id set decides which
        // text parts are marked playable.
        var playable = LoadAudio(r);
        Segments.Clear();
        var translationBySource = _detail.TranslationBySource;
        // Segment ids must be unique, or ToDictionary throws.
        var byId = _detail.Segments.ToDictionary(s => s.Id);
        foreach (var block in SegmentGrouping.Group(_detail.Segments))
        {
            var (translation, translationLanguage) = SegmentGrouping.TranslationOf(block, translationBySource);
            // Blank parts are dropped. A part is playable only if LoadAudio returned its id.
            var parts = block.SegmentIds.Select(id => byId[id])
                .Where(p => p.Text.Trim().Length > 0)
                .Select(p => new TextPart(p.Id, p.Text, playable.Contains(p.Id))).ToList();
            // Blocks without a speaker get an empty name and number 1.
            Segments.Add(new SegmentItem(
                block.SpeakerId is null ? "" : speakerNames.GetValueOrDefault(block.SpeakerId, ""),
                block.SpeakerId is null ? 1 : speakerIds.IndexOf(block.SpeakerId) + 1,
                Format.Clock(block.StartMs),
                block.Text,
                block.Pass == SegmentPass.Live ? SegmentKind.Live : SegmentKind.Final,
                translation, Languages.NameOf(translationLanguage),
                parts));
        }

        HasSegments = Segments.Count > 0;
        HasTranslations = Segments.Any(s => s.Translation.Length > 0);
        // Shares its settings key with the translator view model. OnIsLearningModeChanged writes
        // changes back to it.
        IsLearningMode = _app.Settings.Get(TranslatorViewModel.LearningModeKey, false);
        EmptyTranscriptMessage = r.Status switch
        {
            "failed" => "Sem texto: o processamento falhou. Use \"Tentar de novo\" acima.",
            "ready" => "Nenhuma fala reconhecida nesta gravação.",
            _ => "O texto aparece aqui quando a transcrição final terminar."
        };

        Questions.Clear();
        // Custom actions are listed in reverse of the detail's order.
        foreach (var action in _detail.AiActions.Where(a => a.Type == AiActionType.Custom).Reverse())
            Questions.Add(new QuestionItem(
                action.Prompt ?? "", StateOf(action), action.Output ?? "", action.LastError ?? ""));

        // Runs last because it reads IsFinal and the freshly loaded AI actions.
        UpdatePanel();
    }

    public void Generate()
    {
        // On a preset tab, SelectedTab itself is the AI action type requested.
        if (!IsPresetTab) return;
        _app.Worker.RequestAiAction(Id, SelectedTab, null);
        Reload();
    }

    public void Ask()
    {
        // Blank questions are ignored. The question is trimmed, and the input is cleared before
        // reloading.
        if (string.IsNullOrWhiteSpace(Question)) return;
        _app.Worker.RequestAiAction(Id, AiActionType.Custom, Question.Trim());
        Question = "";
        Reload();
    }

    public void Retry()
    {
        _app.RetryFinalize(Id);
        Reload();
    }

    public void BeginRename()
    {
        EditTitle = _detail?.Recording.Title ?? "";
        IsEditingTitle = true;
    }

    public void CommitRename()
    {
        // A blank title leaves the stored name unchanged, but editing still ends.
        if (!string.IsNullOrWhiteSpace(EditTitle))
            _app.Store.Rename(Id, EditTitle);
        IsEditingTitle = false;
        Reload();
    }

    public void BeginSpeakerEdit(SpeakerItem speaker)
    {
        EditingSpeaker = speaker;
        EditingSpeakerName = speaker.Name;
        SpeakerHint = null;
    }

    public void CommitSpeakerEdit()
    {
        // Does nothing while no speaker is being edited or the name is blank.
        if (EditingSpeaker is null || string.IsNullOrWhiteSpace(EditingSpeakerName)) return;
        var name = EditingSpeakerName.Trim();
        var merged = _app.Store.RenameOrMergeSpeaker(EditingSpeaker.Id, name);
        // The merge hint quotes the old name, read from EditingSpeaker before it is cleared below.
        SpeakerHint = merged ? $"Os trechos de \"{EditingSpeaker.Name}\" foram juntados com \"{name}\"." : null;
        EditingSpeaker = null;
        Reload();
    }

    public void CancelSpeakerEdit() => EditingSpeaker = null;

    public void Delete()
    {
        // The player is disposed before the recording is deleted. No Reload follows.
        Player.Dispose();
        _app.DeleteRecording(Id);
    }

    /// <summary>Loads the audio and returns the ids of the parts the player can play.</summary>
    private IReadOnlySet<string> LoadAudio(Recording r)
    {
        // Only final-pass segments on the original channel that have both timestamps and non-blank
        // text are playable. They are ordered by start time.
        var parts = _detail!.Segments
            .Where(s => s.Channel == "original" && s.Pass == SegmentPass.Final
                        && s.StartMs.HasValue && s.EndMs.HasValue && s.Text.Trim().Length > 0)
            .OrderBy(s => s.StartMs)
            .Select(s => new PlayablePart(s.Id, s.StartMs!.Value, s.EndMs!.Value)).ToList();

        var audioPath = r.AudioPath is null ? null : _app.Paths.AudioFile(r.AudioPath);
        // With no audio path or a missing file, HasAudio is false and the empty set leaves every
        // text part unplayable.
        HasAudio = audioPath is not null && File.Exists(audioPath);
        if (!HasAudio)
            return new HashSet<string>();

        if (_audioLoaded)
            Player.UpdateParts(parts);
        else
        {
            _audioLoaded = true;
            // Duration is converted from milliseconds to seconds, and null becomes 0. For example,
            // 90000 ms gives 90.0.
            Player.Load(audioPath!, (r.DurationMs ?? 0) / 1000.0, parts);
        }
        return parts.Select(p => p.Id).ToHashSet();
    }

    private void UpdatePanel()
    {
        if (!IsPresetTab || _detail is null) return;
        // Only preset tabs have a panel. The last matching action in the list is the one shown.
        var action = _detail.AiActions.LastOrDefault(a => a.Type == SelectedTab);
        PanelState = action is null ? AiPanelState.Empty : StateOf(action);
        PanelResult = action?.Output ?? "";
        PanelError = action?.LastError ?? "";
        // The generate label stays empty until the transcription is final.
        PanelGenerateLabel = IsFinal ? "Gerar " + AiPrompts.Label(SelectedTab).ToLowerInvariant() : "";
        PanelEmptyMessage = IsFinal
            ? "Ainda não foi gerado para esta gravação."
            : "Disponível quando a transcrição final terminar.";
    }

    /// <summary>
    /// Any status other than "done" or "failed" shows as running.
    /// </summary>
    private static AiPanelState StateOf(AiAction a) => a.Status switch
    {
        "done" => AiPanelState.Done,
        "failed" => AiPanelState.Failed,
        _ => AiPanelState.Running,
    };

    partial void OnSelectedTabChanged(string value)
    {
        IsTranscriptTab = value == TranscriptTab;
        IsCustomTab = value == AiActionType.Custom;
        // The three flags are mutually exclusive. Any tab that is neither transcript nor custom is
        // a preset.
        IsPresetTab = !IsTranscriptTab && !IsCustomTab;
        UpdatePanel();
    }

    partial void OnIsLearningModeChanged(bool value) => _app.Settings.Set(TranslatorViewModel.LearningModeKey, value);
}
