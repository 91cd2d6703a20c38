using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TranscribeApp.Core.Capture;
using TranscribeApp.Core.Data;
using TranscribeApp.Core.Foundry;
using TranscribeApp.Desktop.Services;

namespace TranscribeApp.Desktop.ViewModels;

/// <summary>
/// Live translation: translates the audio while it is being captured. Two modes: "to"
/// shows the spoken words beside their translation into one target language; "between"
/// gives each language of a two-language conversation its own column.
/// </summary>
public sealed partial class TranslatorViewModel : CaptureViewModel
{
    private const string Auto = "auto";
    private const string DefaultSpoken = "en-US";

    public const string LearningModeKey = "learning_mode";
    private const string LearningRevealKey = "learning_reveal";
    private const string ViewKey = "translate_view";

    /// <summary>Both columns.</summary>
    public const string ViewBoth = "both";

    /// <summary>The source column alone.</summary>
    public const string ViewSource = "source";

    /// <summary>The translation column alone.</summary>
    public const string ViewTranslation = "translation";

    private readonly Dictionary<int, DateTime> _finalAt = [];

    public TranslatorViewModel(AppServices app) : base(app, RecordingKind.Translate)
    {
        RevealOptions = [new RevealOption(0, "ao passar o mouse"), new RevealOption(5, "após 5 s"), new RevealOption(10, "após 10 s")];
        Languages = Core.Capture.Languages.All;
        List<SpokenOption> spoken = [new SpokenOption(Auto, "Detectar (menos preciso)")];
        spoken.AddRange(Core.Capture.Languages.All.Select(l => new SpokenOption(l.Locale, l.Name)));
        SpokenOptions = spoken;

        SettingsStore settings = app.Settings;
        IsBetweenMode = settings.Get("translate_mode", TranslateSpec.ModeTo) == TranslateSpec.ModeBetween;
        TargetCode = settings.Get("translate_target", "pt");
        SpokenCode = settings.Get("translate_spoken", DefaultSpoken);
        PairA = settings.Get("translate_pair_a", "pt");
        PairB = settings.Get("translate_pair_b", "en");
        IsLearningMode = settings.Get(LearningModeKey, false);
        // These assignments fire the change handlers, which write each value back to settings and
        // refresh labels or the live view, before the constructor ends.
        RevealSeconds = settings.Get(LearningRevealKey, 5);
        string view = settings.Get(ViewKey, ViewBoth);
        // A stored view other than the two single-column values falls back to both columns.
        View = view is ViewSource or ViewTranslation ? view : ViewBoth;

        // Called explicitly because the headers depend on several properties and the defaults may
        // match stored values, in which case no change handler runs.
        UpdateLabels();
        LoadTextSize();
    }

    /// <summary>Which columns show.</summary>
    [ObservableProperty]
    public partial string View { get; set; } = ViewBoth;

    public bool ShowSourceColumn => View != ViewTranslation;
    public bool ShowTranslationColumn => View != ViewSource;
    public bool ShowColumnDivider => View == ViewBoth;

    protected override string TextSizeKey => "translate_text_size";
    public IReadOnlyList<RevealOption> RevealOptions { get; }
    public IReadOnlyList<Language> Languages { get; }
    public IReadOnlyList<SpokenOption> SpokenOptions { get; }

    /// <summary>
    /// Whether the view shows a two-language conversation ("between") rather than a
    /// translation into one target ("to").
    /// </summary>
    [ObservableProperty]
    public partial bool IsBetweenMode { get; set; }

    /// <summary>The "to" mode's target, and the spoken language it came from (auto allowed).</summary>
    [ObservableProperty]
    public partial string TargetCode { get; set; } = "pt";

    [ObservableProperty]
    public partial string SpokenCode { get; set; } = DefaultSpoken;

    /// <summary>The "between" mode's pair — two independent sides, not a before and after.</summary>
    [ObservableProperty]
    public partial string PairA { get; set; } = "pt";

    [ObservableProperty]
    public partial string PairB { get; set; } = "en";

    [ObservableProperty]
    public partial string BoxAName { get; set; } = "";

    [ObservableProperty]
    public partial string BoxBName { get; set; } = "";

    [ObservableProperty]
    public partial string SourceHeader { get; set; } = "Transcrição";

    [ObservableProperty]
    public partial string TranslationHeader { get; set; } = "";

    [ObservableProperty]
    public partial string TargetName { get; set; } = "";

    /// <summary>Languages can change only while capturing is off.</summary>
    [ObservableProperty]
    public partial bool CanChangeLanguages { get; set; } = true;

    /// <summary>
    /// Learning mode: in "to" mode the translation column arrives covered until it is
    /// revealed, on hover or after <see cref="RevealSeconds"/>.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLearningMode { get; set; }

    /// <summary>
    /// How long a line's translation stays covered after the line became final;
    /// 0 reveals on hover.
    /// </summary>
    [ObservableProperty]
    public partial int RevealSeconds { get; set; } = 5;

    /// <summary>
    /// The left column: in "to" mode the words spoken; in "between" mode the
    /// <see cref="PairA"/> side.
    /// </summary>
    public ObservableCollection<BoxLine> BoxA { get; } = [];

    /// <summary>
    /// The right column: in "to" mode the same words translated into
    /// <see cref="TargetCode"/>, covered while learning mode is on; in "between" mode the
    /// <see cref="PairB"/> side.
    /// </summary>
    public ObservableCollection<BoxLine> BoxB { get; } = [];

    /// <summary>Reloads the shared learning-mode setting into the view.</summary>
    public void SyncLearningMode()
        => IsLearningMode = App.Settings.Get(LearningModeKey, false);

    // Only the reveal-seconds clocks need a refresh on every tick.
    protected override bool RefreshEveryTick
        => IsLearningMode && !IsBetweenMode && RevealSeconds > 0;

    /// <summary>Swaps the two languages of the between pair.</summary>
    public void SwapPair()
        => (PairA, PairB) = (PairB, PairA);

    protected override TranslateSpec CreateSpec(out string? problem)
    {
        problem = null;
        if (!IsBetweenMode)
        {
            // Auto becomes a null list, which leaves the spoken language to detection; any other
            // choice is passed as the single candidate.
            IReadOnlyList<string>? spoken = SpokenCode == Auto ? null : [SpokenCode];
            return TranslateSpec.To(TargetCode, spoken);
        }
        if (PairA == PairB)
        {
            problem = "Escolha dois idiomas diferentes para a conversa.";
            // Callers must check the problem before using the spec; the null return is only meant
            // to be paired with a problem message.
            return null!;
        }
        return TranslateSpec.Between(PairA, PairB);
    }

    protected override ILiveEngine CreateEngine(string context)
        => new SpeechLiveTranslator(App.Options, SpeechTokenAsync, CreateSpec(out _), context);

    /// <summary>
    /// Keeps the language selectors locked for the length of a capture, since the engine's spec is
    /// built once at start.
    /// </summary>
    protected override void OnCapturingChanged() => CanChangeLanguages = !IsCapturing;

    protected override void ShowLive(LiveTranscript transcript)
    {
        // Only the last 200 items are rebuilt on each refresh, so older lines drop off both boxes
        // while the transcript keeps growing.
        var recent = transcript.Items.TakeLast(200).ToList();
        var showSpeaker = new bool[recent.Count];
        for (int i = 0; i < recent.Count; i++)
            showSpeaker[i] = SeparateSpeakers && recent[i].Speaker.Length > 0 && (i == 0 || recent[i].Speaker != recent[i - 1].Speaker);

        if (!IsBetweenMode)
        {
            // Two columns over one stream: the source words on the left, their translation
            // into the target on the right. The right side stays covered in learning mode
            // until the hover/reveal-seconds policy frees it.
            DateTime now = DateTime.UtcNow;
            Sync(BoxA, recent.Select((i, n) => new BoxLine(
                i.Text, i.IsFinal, false, SpeakerNumber(i.Speaker), showSpeaker[n], Core.Capture.Languages.NameOf(i.Language))).ToList());
            Sync(BoxB, recent.Select((i, n) =>
                {
                    // The first final sighting of a sequence number fixes its reveal clock; TryAdd
                    // keeps later refreshes from restarting it. The entries are cleared only by
                    // ClearLive.
                    if (i.IsFinal)
                        _finalAt.TryAdd(i.Seq, now);
                    // With RevealSeconds at 0 this is never true, so a hidden line stays hidden
                    // here and is left to the hover policy. With 5, a line that became final at
                    // 12:00:00 is uncovered on the first refresh at or after 12:00:05.
                    bool revealed = RevealSeconds > 0
                        && _finalAt.TryGetValue(i.Seq, out DateTime at)
                        && now - at >= TimeSpan.FromSeconds(RevealSeconds);
                    // Lines that are not final yet never get a clock, so in learning mode they
                    // stay covered until they settle.
                    return Box(i, TargetCode, showSpeaker[n]) with { Hidden = IsLearningMode && !revealed };
                }).ToList());
            return;
        }

        // Two independent sides: each box shows every line in its own language.
        Sync(BoxA, recent.Select((i, n) => Box(i, PairA, showSpeaker[n])).ToList());
        Sync(BoxB, recent.Select((i, n) => Box(i, PairB, showSpeaker[n])).ToList());
    }

    private static BoxLine Box(LiveTranscript.Snapshot i, string code, bool showSpeaker)
    {
        // A line counts as spoken in this box's language when its detected language maps to the
        // same code, compared without case; then it shows the original text, otherwise the
        // translation for that code, or an empty string until one arrives.
        bool spoken = i.Language is not null && Core.Capture.Languages.ByCode(i.Language).Code.Equals(code, StringComparison.OrdinalIgnoreCase);
        return new BoxLine(spoken ? i.Text : i.Translations?.GetValueOrDefault(code) ?? "",
            i.IsFinal, !spoken, SpeakerNumber(i.Speaker), showSpeaker);
    }

    private static int SpeakerNumber(string speaker)
        => int.TryParse(speaker, out int n) ? n : 0;

    protected override void ClearLive()
    {
        // Clearing the clocks with the boxes keeps sequence numbers from a previous capture from
        // revealing new lines early.
        _finalAt.Clear();
        BoxA.Clear();
        BoxB.Clear();
    }

    /// <summary>Fills both boxes with a sample pair of dialogues.</summary>
    public void ShowDemo(bool stopped = false)
    {
        IsCapturing = true;
        // The demo sets the capture state directly, with a fixed elapsed time and level, so the
        // screen looks live without an engine.
        RecordState = stopped ? Controls.RecordState.Paused : Controls.RecordState.Recording;
        IsStopped = stopped;
        Elapsed = "1:24";
        Level = 0.45;
        BoxA.Clear();
        BoxB.Clear();
        (string a, string b, int speaker, bool showSpeaker)[] lines =
        [
            ("Good morning, everyone. Let's start with the migration plan.", "Bom dia a todos. Vamos começar pelo plano de migração.", 1, true),
            ("The ExpressRoute circuit is ready and the failover test is on Friday.", "O circuito ExpressRoute está pronto e o teste de failover é na sexta.", 1, false),
            ("Great. Who owns the runbook?", "Ótimo. Quem fica com o runbook?", 2, true),
        ];
        foreach ((string a, string b, int speaker, bool showSpeaker) in lines)
        {
            BoxA.Add(new BoxLine(a, true, false, speaker, showSpeaker, "Inglês"));
            BoxB.Add(new BoxLine(b, true, true, speaker, showSpeaker));
        }
        // The last pair is left non-final to show a line still in progress.
        BoxA.Add(new BoxLine("Maria will take it, and Peter checks the", false, false, 3, true, "Inglês"));
        BoxB.Add(new BoxLine("A Maria fica com ele, e o Peter confere os", false, true, 3, true));
    }

    private void UpdateLabels()
    {
        BoxAName = Core.Capture.Languages.NameOf(PairA);
        BoxBName = Core.Capture.Languages.NameOf(PairB);
        TargetName = Core.Capture.Languages.NameOf(TargetCode);
        SourceHeader = IsBetweenMode
            ? BoxAName : SpokenCode == Auto ? "Original" : Core.Capture.Languages.NameOf(SpokenCode);
        TranslationHeader = IsBetweenMode ? BoxBName : TargetName;
    }

    partial void OnViewChanged(string value)
    {
        App.Settings.Set(ViewKey, value);
        // The column flags are computed from View, so they need their own notifications.
        OnPropertyChanged(nameof(ShowSourceColumn));
        OnPropertyChanged(nameof(ShowTranslationColumn));
        OnPropertyChanged(nameof(ShowColumnDivider));
    }

    partial void OnIsBetweenModeChanged(bool value)
    {
        App.Settings.Set("translate_mode", value ? TranslateSpec.ModeBetween : TranslateSpec.ModeTo);
        UpdateLabels();
    }

    partial void OnTargetCodeChanged(string value)
    {
        App.Settings.Set("translate_target", value);
        UpdateLabels();
    }

    partial void OnSpokenCodeChanged(string value)
    {
        App.Settings.Set("translate_spoken", value);
        UpdateLabels();
    }

    partial void OnPairAChanged(string value)
    {
        App.Settings.Set("translate_pair_a", value);
        UpdateLabels();
    }

    partial void OnPairBChanged(string value)
    {
        App.Settings.Set("translate_pair_b", value);
        UpdateLabels();
    }

    partial void OnIsLearningModeChanged(bool value)
    {
        App.Settings.Set(LearningModeKey, value);
        // Re-rendering applies the new covering state to lines already shown, not only to later
        // ones.
        RefreshLive();
    }

    partial void OnRevealSecondsChanged(int value)
    {
        App.Settings.Set(LearningRevealKey, value);
        RefreshLive();
    }
}
