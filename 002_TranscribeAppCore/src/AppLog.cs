namespace TranscribeApp.Core;

/// <summary>
/// The app's log: timestamped lines appended to a file in <see cref="Folder"/>. Writing never
/// throws, and does nothing until a folder is set.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string? Folder { get; set; }

    public static void Write(string message)
    {
        try
        {
            if (Folder is not { } folder) return;
            lock (Gate)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "app.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}
