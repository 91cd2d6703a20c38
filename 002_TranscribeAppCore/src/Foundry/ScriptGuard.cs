using System.Globalization;

namespace TranscribeApp.Core.Foundry;

/// <summary>
/// Counts non-Latin letters in AI output whose Unicode block the input doesn't contain —
/// the heuristic for "the model code-switched to another script". Latin Extended Additional
/// and modifier letters are ignored.
/// </summary>
public static class ScriptGuard
{
    public static int AlienLetters(string input, string output)
    {
        // Holds the 128-character block numbers of non-Latin letters found in the input; output
        // letters in those blocks are not counted.
        var inputBlocks = new HashSet<int>();

        foreach (var c in input)
        {
            if (IsNonLatinLetter(c))
            {
                inputBlocks.Add(Block(c));
            }
        }

        var alien = 0;

        // Counts every occurrence, so one foreign word of five letters adds five.
        foreach (var c in output)
        {
            if (IsNonLatinLetter(c) && !inputBlocks.Contains(Block(c)))
            {
                alien++;
            }
        }

        return alien;
    }

    /// <summary>
    /// Code points up to 0x2AF cover Basic Latin through Latin Extended-B, so accented Portuguese
    /// letters are never counted.
    /// </summary>
    private static bool IsNonLatinLetter(char c) =>
        char.IsLetter(c)
        && c > 0x2AF                       // past Latin Extended-B
        && !(c >= 0x1E00 && c <= 0x1EFF)   // Latin Extended Additional
        && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.ModifierLetter;

    /// <summary>
    /// Buckets by 128 code points: 'α' (0x3B1) and 'Ж' (0x416) fall in blocks 7 and 8, so Greek
    /// input does not excuse Cyrillic output.
    /// </summary>
    private static int Block(char c) => c >> 7;
}
