using System.Text.Json;

namespace TranscribeApp.Core.Backend;

/// <summary>
/// A backend session noted on disk: its id and a duration in seconds.
/// </summary>
public sealed record OpenSessionNote(Guid SessionId, int Seconds);

/// <summary>
/// The marker on disk: a single JSON note at a fixed path. A file that can no longer be
/// read counts as no note, so the app doesn't hang on its own damage.
/// </summary>
public sealed class OpenSessionMarker
{
    public const string FileName = "open-session.json";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the file stays readable
    /// whatever the property casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public OpenSessionMarker(string path) => Path = path;

    public string Path { get; }

    public OpenSessionNote? Read()
    {
        try
        {
            return File.Exists(Path)
                ? JsonSerializer.Deserialize<OpenSessionNote>(File.ReadAllText(Path), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Write and Clear swallow IO and access errors; the note is best-effort and a failed write
    /// only means it won't be found later.
    /// </summary>
    public void Write(OpenSessionNote note)
    {
        try { File.WriteAllText(Path, JsonSerializer.Serialize(note, Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Clear()
    {
        // File.Delete does not throw for a file that isn't there, so clearing twice is harmless.
        try { File.Delete(Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
