namespace TranscribeApp.Core;

/// <summary>
/// Where the app keeps its data: a root folder under the user's local application data, with the
/// database, the sign-in records, the working WAVs and the saved audio inside it. The folders are
/// created on construction.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string? root = null)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TranscribeApp");
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Auth);
        Directory.CreateDirectory(Working);
        Directory.CreateDirectory(Audio);
    }

    public string Root { get; }
    public string Database => Path.Combine(Root, "transcribe.db");
    public string Auth => Path.Combine(Root, "auth");
    private string Working => Path.Combine(Root, "working");
    private string Audio => Path.Combine(Root, "audio");

    /// <summary>The 16 kHz WAV a recording writes while it is captured and until it is finalized.</summary>
    public string WorkingWav(string recordingId) => Path.Combine(Working, recordingId + ".wav");

    /// <summary>A saved audio file, by the name stored with its recording.</summary>
    public string AudioFile(string name) => Path.Combine(Audio, name);
}
