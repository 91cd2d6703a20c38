namespace TranscribeApp.Core.Capture;

/// <summary>Idioma (rótulo + locale BCP-47 usado pelo Azure Speech).</summary>
public sealed record Language(string Name, string Locale, string Code);

/// <summary>Catálogo de idiomas oferecidos (auto-detect multilíngue).</summary>
public static class Languages
{
    /// <summary>
    /// Order here is the order the languages are offered. Code holds the short form used for
    /// translation targets, and Locale holds the BCP-47 form used for recognition.
    /// </summary>
    public static readonly IReadOnlyList<Language> All =
    [
        new("Português", "pt-BR", "pt"),
        new("Inglês", "en-US", "en"),
        new("Espanhol", "es-ES", "es"),
        new("Francês", "fr-FR", "fr"),
        new("Alemão", "de-DE", "de"),
        new("Italiano", "it-IT", "it"),
        new("Japonês", "ja-JP", "ja"),
        new("Chinês (simplificado)", "zh-CN", "zh-Hans"),
        new("Coreano", "ko-KR", "ko"),
        new("Russo", "ru-RU", "ru"),
        new("Hindi", "hi-IN", "hi"),
        new("Árabe", "ar-SA", "ar")
    ];

    /// <summary>Idiomas da própria reunião por padrão (auto-detect). O tradutor deriva o outro lado.</summary>
    public static readonly IReadOnlyList<string> DefaultSpoken = ["pt-BR", "en-US", "es-ES"];

    /// <summary>
    /// Matches either the short code ("es") or the locale ("es-ES"), ignoring case. An unknown
    /// input never returns null; it returns a Language whose Name, Locale and Code all equal the
    /// input.
    /// </summary>
    public static Language ByCode(string code) =>
        All.FirstOrDefault(l =>
            l.Code.Equals(code, StringComparison.OrdinalIgnoreCase) ||
            l.Locale.Equals(code, StringComparison.OrdinalIgnoreCase))
        ?? new Language(code, code, code);

    /// <summary>Nome legível (ex.: "Espanhol") de um código/locale (ex.: "es-ES"); vazio se desconhecido.</summary>
    public static string NameOf(string codeOrLocale) =>
        string.IsNullOrEmpty(codeOrLocale) ? "" : ByCode(codeOrLocale).Name;
}

/// <summary>
/// Tradução embarcada na captura ao vivo. <b>to</b>: um alvo fixo → todos os outros idiomas.
/// <b>between</b>: par A↔B livre (fala em A → em B; fala em B → em A). Mesmo idioma na origem
/// e no destino nunca traduz. <see cref="SpokenLocales"/> diz quais idiomas a própria reunião fala —
/// com isso (em "to") entram no auto-detect de conversa e as falas nesses idiomas ficam SEM tradução;
/// só o outro idioma recebe a tradução, dando a impressão de conversa de duas vias.
/// </summary>
public sealed record TranslateSpec(string Mode, string? Target, string? PairA, string? PairB,
    IReadOnlyList<string> SpokenLocales)
{
    public const string ModeTo = "to", ModeBetween = "between";

    /// <summary>
    /// A null or empty spoken list falls back to DefaultSpoken, so SpokenLocales is never empty in
    /// "to" mode.
    /// </summary>
    public static TranslateSpec To(string targetCode, IReadOnlyList<string>? spoken = null) =>
        new(ModeTo, targetCode, null, null, spoken is { Count: > 0 } ? spoken : Languages.DefaultSpoken);

    /// <summary>
    /// Each side is resolved to its locale for SpokenLocales. For example, Between("pt", "en")
    /// gives ["pt-BR", "en-US"]. An unknown code is kept as given.
    /// </summary>
    public static TranslateSpec Between(string a, string b) =>
        new(ModeBetween, null, a, b,
            [Languages.ByCode(a).Locale, Languages.ByCode(b).Locale]);

    /// <summary>Todos os idiomas de destino possíveis (cada síntese dispara uma tradução distinta).</summary>
    public IReadOnlyList<string> Targets =>
        Mode == ModeTo ? [Target!] : [PairA!, PairB!];

    /// <summary>Destino para a fala em <paramref name="sourceCode"/>; null = não traduzir (mesmo idioma).</summary>
    public string? TargetFor(string sourceCode)
    {
        // Codes are compared ignoring case. Speech already in Target returns null, which means no
        // translation.
        if (Mode == ModeTo)
            return string.Equals(sourceCode, Target, StringComparison.OrdinalIgnoreCase) ? null : Target;
        // Any source other than PairA goes to PairA, not only PairB. With the pair pt/en, "en" and
        // "es" both map to "pt", and only "pt" maps to "en".
        return string.Equals(sourceCode, PairA, StringComparison.OrdinalIgnoreCase) ? PairB : PairA;
    }
}
