namespace TranscribeApp.Core.Audio;

/// <summary>
/// Cuts a long recording into chunks for diarization: consecutive [start, end) ranges of frames
/// that cover the whole recording, none longer than the limit, each cut at the quietest frame
/// shortly before the limit so a cut rarely falls inside a word.
/// </summary>
public static class ChunkPlanner
{
    /// <param name="energy">One level per frame.</param>
    /// <param name="maxFrames">The longest chunk.</param>
    /// <param name="window">How many frames before the limit are searched for the quietest one.</param>
    public static IReadOnlyList<(int Start, int End)> Plan(IReadOnlyList<float> energy, int maxFrames, int window)
    {
        var chunks = new List<(int Start, int End)>();
        var start = 0;
        do
        {
            var limit = start + maxFrames;
            if (limit >= energy.Count)
            {
                chunks.Add((start, energy.Count));
                break;
            }
            // The quietest frame of the window opens the next chunk; on a tie the later one wins,
            // so chunks stay as long as they can.
            var cut = limit;
            for (var i = limit - 1; i >= Math.Max(start + 1, limit - window); i--)
                if (energy[i] < energy[cut]) cut = i;
            chunks.Add((start, cut));
            start = cut;
        } while (start < energy.Count);
        return chunks;
    }
}
