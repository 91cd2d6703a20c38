namespace TranscribeApp.Core;

/// <summary>The clock every stored row uses: Unix epoch milliseconds, UTC.</summary>
public static class Time
{
    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
