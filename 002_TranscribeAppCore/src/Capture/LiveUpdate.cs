namespace TranscribeApp.Core.Capture;

/// <summary>A partial result or an accepted final line, for live display.</summary>
public sealed record LiveUpdate(string ItemId, bool IsFinal, string Text, string Speaker = "",
    string? Language = null, IReadOnlyDictionary<string, string>? Translations = null);
