using TranscribeApp.Core.Capture;
using TranscribeApp.Core.Data;

namespace TranscribeApp.Desktop.ViewModels;

/// <summary>The runtime transcription page (ScribePage): the recorder with its level meter, time and
/// controls, and the live transcript. Everything live-backed is the shared capture machine in
/// <see cref="CaptureViewModel"/>.</summary>
public sealed class ScribeViewModel : CaptureViewModel
{
    public System.Collections.ObjectModel.ObservableCollection<LiveLine> LiveLines { get; } = [];

    public ScribeViewModel(Services.AppServices app) : base(app, RecordingKind.Transcribe) => LoadTextSize();

    /// <summary>Name of the chosen live language, e.g. "Português".</summary>
    public string LanguageLabel => Languages.NameOf(App.Options.LiveLanguage);

    /// <summary>UI-only states for the per-page gallery and tests.</summary>
    public void ShowDemo(bool stopped = false)
    {
        IsCapturing = true;
        IsStopped = stopped;
        RecordState = stopped ? Controls.RecordState.Paused : Controls.RecordState.Recording;
        Elapsed = "3:12";
        Level = 0.4;
        LiveLines.Clear();
        LiveLines.Add(new LiveLine("Falante 1", 1, "Bom dia, pessoal. Vamos fechar hoje o cronograma da migração para o Azure.", ""));
        LiveLines.Add(new LiveLine("Falante 2", 2, "O circuito do ExpressRoute já está pronto e o teste de failover fica para sexta.", ""));
        LiveLines.Add(new LiveLine("Falante 1", 1, "Perfeito. Quem fica com o runbook?", "A Maria pode cuidar disso e o Pedro confere"));
    }

    protected override ILiveEngine CreateEngine(string context)
        => new Core.Foundry.SpeechLiveTranscriber(App.Options, SpeechTokenAsync, context);

    /// <summary>
    /// Rebuilds the whole line list from the transcript on each update and lets Sync reconcile it
    /// with the bound collection. When speaker separation is off, every line gets an empty speaker,
    /// so no chips show.
    /// </summary>
    protected override void ShowLive(LiveTranscript transcript) =>
        Sync(LiveLines, [.. transcript.Blocks().Select(LiveLine.From)
                                      .Select(l => SeparateSpeakers ? l : l with { Speaker = "" })]);

    protected override void ClearLive() => LiveLines.Clear();
}

/// <summary>One rendered live transcript block with its speaker chip.</summary>
public sealed record LiveLine(string Speaker, int SpeakerIndex, string Text, string Partial)
{
    /// <summary>
    /// Zero or negative indexes, used for unattributed lines, are clamped to 1 so they get the
    /// first brush rather than a nonexistent one.
    /// </summary>
    public string SpeakerBrush => $"Brush.Speaker{((Math.Max(1, SpeakerIndex) - 1) % 6) + 1}";
    public bool HasSpeaker => Speaker.Length > 0;
    public bool HasText => Text.Length > 0;
    public bool HasPartial => Partial.Length > 0;

    /// <summary>The engine names speakers with a number alone ("1"); the chip and the copied
    /// transcript need "Falante 1". Any speaker that isn't a positive number falls into the
    /// single unattributed group ("") and the chip collapses like a continued line.</summary>
    public static LiveLine From(LiveTranscript.Block b)
    {
        // Non-numeric, missing or non-positive speaker ids all become 0, which the label check
        // below treats as unattributed.
        var n = int.TryParse(b.Speaker, out var number) ? number : 0;
        return new LiveLine(n > 0 ? $"Falante {n}" : "", n, b.Text, b.Partial);
    }
}
