/*
 * Holds one line of the transcript box. From SpeakerIndex it derives the header, the speaker label
 * and a brush resource key, and an index of zero or less means no speaker.
 */
namespace TranscribeApp.Desktop.ViewModels;

public sealed record RevealOption(int Seconds, string Name);

public sealed record BoxLine(
    string Text, bool IsFinal, bool IsTranslated, int SpeakerIndex, bool ShowSpeaker, string LanguageName = "", bool Hidden = false)
{
    public string Header => LanguageName.Length > 0 && Speaker.Length > 0 ? $"{Speaker} · {LanguageName}" : Speaker;
    public bool HasText => Text.Length > 0;

    public string Speaker => SpeakerIndex <= 0 ? "" : $"Falante {SpeakerIndex}";
    /// <summary>
    /// Cycles through six brush keys: index 7 gives (7−1)%6+1 = 1, so "Brush.Speaker1". Indexes of
    /// zero or less also map to 1.
    /// </summary>
    public string SpeakerBrush => $"Brush.Speaker{(Math.Max(1, SpeakerIndex) - 1) % 6 + 1}";
    public bool HasSpeakerHeader => ShowSpeaker && SpeakerIndex > 0 && HasText;
}
