/*
 * Translates the final-pass segments of a Translator recording after it stops. RunAsync sends them
 * to the chat service in numbered batches with a fixed system prompt and a mode-dependent
 * instruction. Parse reads the JSON array in each reply, and every numbered entry is mapped back
 * to its segment id. All translations are stored in a single replace call at the end.
 */
using System.Text.Json.Nodes;
using TranscribeApp.Core.Capture;
using TranscribeApp.Core.Data;
using TranscribeApp.Core.Foundry;

namespace TranscribeApp.Core.Jobs;

/// <summary>
/// Traduz o pass final de uma sessão Translator depois da parada, em lotes, para os idiomas do spec.
/// </summary>
public sealed class FinalTranslator(RecordingStore store, FoundryHttp foundry)
{
    private readonly RecordingStore _store = store;
    private readonly FoundryHttp _foundry = foundry;

    /// <summary>
    /// Segments are sent in slices of this size, so 95 segments go as 40, 40 and 15.
    /// </summary>
    const int BatchSize = 40;

    const string SystemPrompt = """
        Você é um tradutor profissional. Traduza com naturalidade, mantendo nomes próprios, siglas e termos técnicos
        (ex.: ExpressRoute, failover, SAP) como no original. Não resuma, não explique, não junte trechos.
        Responda SOMENTE com JSON válido, sem texto antes ou depois.
        """;

    /// <summary>
    /// Codes missing here get an empty sample from ScriptSample and add nothing to the allowed
    /// characters.
    /// </summary>
    static readonly Dictionary<string, string> ScriptSamples = new()
    {
        ["ja"] = "日本語 ひらがな カタカナ",
        ["zh-Hans"] = "中文",
        ["ko"] = "한국어",
        ["ru"] = "русский",
        ["hi"] = "हिन्दी",
        ["ar"] = "العربية",
    };

    /// <summary>Amostra na escrita própria do idioma, repassada ao chat como caracteres permitidos.</summary>
    public static string ScriptSample(string code) => ScriptSamples.GetValueOrDefault(code, "");

    public async Task RunAsync(string recordingId, CancellationToken ct)
    {
        RecordingDetail detail = _store.GetDetail(recordingId) ?? throw new InvalidOperationException("gravação não existe mais");
        TranslateSpec spec = RecordingStore.SpecOf(detail.Recording) ?? throw new InvalidOperationException("gravação não é do Translator");
        List<Segment> segments = detail.Segments.Where(s => s.Pass == SegmentPass.Final).ToList();
        // Joins the samples of every target; targets "ja" and "en" give only the Japanese sample,
        // since "en" has none.
        string allowed = string.Concat(spec.Targets.Select(ScriptSample));

        var result = new List<SegmentTranslation>();
        for (int start = 0; start < segments.Count; start += BatchSize)
        {
            List<Segment> batch = segments.Skip(start).Take(BatchSize).ToList();
            // Numbering restarts at 1 in each batch, so reply numbers are batch-local and are
            // resolved against this batch only.
            var numbered = string.Join('\n', batch.Select((s, i) => $"{i + 1}. {s.Text.Trim()}"));
            string reply = await _foundry.ChatAsync(SystemPrompt,
                Instruction(spec) + "\n\nTrechos:\n" + numbered, ct, allowed);

            foreach ((int number, string lang, string translation) in Parse(reply))
            {
                // Drops numbers outside 1..batch.Count and entries with empty lang or text. This
                // covers the "lang": "" and "t": "" the ModeTo instruction asks for when a segment
                // is already in the target language.
                if (number < 1 || number > batch.Count || translation.Length == 0 || lang.Length == 0) continue;
                result.Add(new SegmentTranslation(batch[number - 1].Id, lang, translation));
            }
        }
        // Reached only if every chat call returned, so a failure or cancellation in any batch
        // leaves stored translations as they were. It is called even when nothing parsed.
        _store.ReplaceTranslations(recordingId, SegmentPass.Final, result);
    }

    /// <summary>
    /// ModeTo names one target language. Any other mode describes a pair: PairA text goes to PairB,
    /// and everything else goes to PairA.
    /// </summary>
    static string Instruction(TranslateSpec spec) => spec.Mode == TranslateSpec.ModeTo
        ? $$"""
            Traduza cada trecho numerado para {{Languages.NameOf(spec.Target!)}} (código "{{spec.Target}}").
            Se um trecho já estiver em {{Languages.NameOf(spec.Target!)}}, use "lang": "" e "t": "".
            Formato: [{"i": 1, "lang": "{{spec.Target}}", "t": "tradução"}, ...]
            """
        : $$"""
            A conversa é entre {{Languages.NameOf(spec.PairA!)}} ("{{spec.PairA}}") e {{Languages.NameOf(spec.PairB!)}} ("{{spec.PairB}}").
            Para cada trecho numerado: se estiver em {{Languages.NameOf(spec.PairA!)}}, traduza para {{Languages.NameOf(spec.PairB!)}};
            se estiver em {{Languages.NameOf(spec.PairB!)}} ou em qualquer outro idioma, traduza para {{Languages.NameOf(spec.PairA!)}}.
            "lang" é o código do idioma DA TRADUÇÃO.
            Formato: [{"i": 1, "lang": "{{spec.PairB}}", "t": "tradução"}, ...]
            """;

    public static IEnumerable<(int Number, string Lang, string Text)> Parse(string reply)
    {
        // Cuts from the first '[' to the last ']', so prose or fences around the array are
        // ignored. If either bracket is absent or they are reversed, nothing is yielded.
        int start = reply.IndexOf('[');
        int end = reply.LastIndexOf(']');
        if (start < 0 || end <= start) yield break;
        JsonArray? array;
        // Malformed JSON yields an empty sequence instead of throwing.
        try { array = JsonNode.Parse(reply[start..(end + 1)]) as JsonArray; }
        catch (System.Text.Json.JsonException) { yield break; }
        // A root that isn't an array yields nothing. Items that aren't objects, and fields that
        // are missing or of another kind ("i": "1", "i": 1.5, "t": 3), come out as 0 or empty and
        // are filtered by the caller.
        foreach (JsonNode? item in array ?? new JsonArray())
        {
            JsonObject? fields = item as JsonObject;
            int number = fields?["i"] is JsonValue i && i.TryGetValue(out int n) ? n : 0;
            string lang = fields?["lang"] is JsonValue l && l.TryGetValue(out string? code) ? code : "";
            string text = fields?["t"] is JsonValue t && t.TryGetValue(out string? said) ? said.Trim() : "";
            yield return (number, lang, text);
        }
    }
}
