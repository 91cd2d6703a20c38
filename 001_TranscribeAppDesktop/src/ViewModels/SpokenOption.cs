namespace TranscribeApp.Desktop.ViewModels;

/// <summary>One option of the spoken-language selector: an engine locale and its label.</summary>
public sealed record SpokenOption(string Value, string Name);
