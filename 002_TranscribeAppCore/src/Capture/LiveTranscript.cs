namespace TranscribeApp.Core.Capture;

/// <summary>Segmento final da transcrição ao vivo: texto, idioma detectado e traduções por idioma-alvo.</summary>
public sealed record LiveSegmentData(string Text, string? Language, IReadOnlyDictionary<string, string> Translations);

/// <summary>
/// Transcrição ao vivo (independente da UI): acumula partials e finais por item, preservando a ordem
/// em que surgiram. Recebe texto já resolvido (do stream Azure ou da API REST). Thread-safe.
/// </summary>
public sealed class LiveTranscript
{
    /// <summary>Idioma de uma fala (code curto, ex.: "pt") e suas traduções por idioma-alvo.</summary>
    public sealed record Snapshot(string Text, bool IsFinal, string Speaker,
        string? Language = null, IReadOnlyDictionary<string, string>? Translations = null, int Seq = 0);

    public sealed record Block(string Speaker, string Text, string Partial);

    private sealed class Item
    {
        public string Text = "";
        public string Speaker = "";
        public bool IsFinal;
        public string? Language;
        public IReadOnlyDictionary<string, string>? Translations;
    }

    private readonly object _lock = new();
    private readonly List<Item> _items = [];
    private readonly Dictionary<string, Item> _byId = new();

    /// <summary>Aplica uma atualização genérica (ex.: vinda do Realtime). Ignora parciais atrasados pós-final.</summary>
    public void Apply(LiveUpdate u)
    {
        lock (_lock)
        {
            var it = Get(u.ItemId);
            // A final item is frozen: a partial that arrives after it is dropped, and IsFinal can
            // never go back to false.
            if (it.IsFinal && !u.IsFinal) return;
            it.Text = u.Text;
            it.IsFinal |= u.IsFinal;
            // An empty speaker or null language/translations keeps the earlier value, so later
            // updates cannot erase what was already known.
            if (u.Speaker.Length > 0) it.Speaker = u.Speaker;
            if (u.Language is not null) it.Language = u.Language;
            if (u.Translations is not null) it.Translations = u.Translations;
        }
    }

    // passthroughs p/ os consumidores de áudio (Gravador/Demo) que falam em "item + texto + final"
    public void ApplyHypothesis(string itemId, string speaker, string text)
        => Apply(new LiveUpdate(itemId, IsFinal: false, text, speaker, null, null));

    public void ApplyCompleted(string itemId, string transcript, string speaker = "")
        => Apply(new LiveUpdate(itemId, IsFinal: true, transcript, speaker, null, null));

    /// <summary>Texto incremental do Live Interpreter (delta).</summary>
    public void ApplyDelta(string itemId, string delta)
    {
        lock (_lock)
        {
            var it = Get(itemId);
            // Deltas are appended only while the item is still partial. A final text replaces the
            // text built from deltas and stops further appends.
            if (!it.IsFinal) it.Text += delta;
        }
    }

    /// <summary>Itens na ordem de chegada. <c>Seq</c> é o índice estável (identidade p/ tradução correlata).</summary>
    public IReadOnlyList<Snapshot> Items
    {
        get
        {
            // Seq is taken before blank items are filtered out, so it stays equal to the item's
            // position in _items and can skip numbers.
            lock (_lock) return _items
                .Select((i, n) => new Snapshot(i.Text.Trim(), i.IsFinal, i.Speaker, i.Language, i.Translations, n))
                .Where(s => s.Text.Length > 0).ToList();
        }
    }

    /// <summary>Agrupa turnos consecutivos do mesmo falante em um bloco único (Text + Partial).</summary>
    public IReadOnlyList<Block> Blocks()
    {
        static string Join(string a, string b) => a.Length == 0 ? b : a + " " + b;
        var blocks = new List<Block>();
        foreach (var it in Items)
        {
            var last = blocks.Count > 0 ? blocks[^1] : null;
            // An empty speaker never merges, so unattributed turns always start a new block.
            var same = last is not null && it.Speaker.Length > 0 && it.Speaker == last.Speaker;
            if (it.IsFinal)
            {
                // A final joins the previous block only when no partial is pending. Otherwise it
                // would land in front of text that came before it. For example, A final "hi"
                // followed by A final "there" gives the single block "hi there".
                if (same && last!.Partial.Length == 0)
                {
                    blocks[^1] = last with { Text = Join(last.Text, it.Text) };
                }
                else blocks.Add(new Block(it.Speaker, it.Text, ""));
            }
            else
            {
                if (same) blocks[^1] = last! with { Partial = Join(last!.Partial, it.Text) };
                else blocks.Add(new Block(it.Speaker, "", it.Text));
            }
        }
        return blocks;
    }

    public IReadOnlyList<LiveSegmentData> ToSegments() => Items
        .Select(i => new LiveSegmentData(i.Text, i.Language, i.Translations ?? new Dictionary<string, string>()))
        .ToList();

    public IReadOnlyList<string> Texts => Items.Select(i => i.Text).ToList();

    private Item Get(string id)
    {
        // An unknown id creates an item at the end of the list, so items keep the order of their
        // first update, not of their completion.
        if (!_byId.TryGetValue(id, out var it)) { it = new Item(); _byId[id] = it; _items.Add(it); }
        return it;
    }
}
