using TranscribeApp.Core.Data;

namespace TranscribeApp.Core.Jobs;

/// <summary>What each AI action asks of the model, and the name its tab shows.</summary>
public static class AiPrompts
{
    /// <summary>The instruction for an action type; a custom action is the person's own question.</summary>
    public static string For(string type, string? prompt) => type switch
    {
        AiActionType.Summary => "Resuma a conversa em poucos parágrafos curtos: do que se tratou, o que foi decidido e o que ficou em aberto.",
        AiActionType.KeyPoints => "Liste os pontos-chave da conversa, um por tópico, do mais importante ao menos importante.",
        AiActionType.Todo => "Liste as tarefas combinadas na conversa: o que fazer, quem ficou responsável e o prazo, quando mencionados.",
        AiActionType.SpeakerSummary => "Para cada falante, resuma em poucas linhas o que ele disse, pediu e defendeu.",
        AiActionType.SpeakerQuotes => "Para cada falante, destaque as falas mais marcantes, citadas literalmente entre aspas.",
        AiActionType.NamedEntities => "Liste as pessoas, empresas, produtos, lugares e datas mencionados, agrupados por tipo.",
        AiActionType.Custom => prompt ?? "",
        _ => throw new NotSupportedException($"ação desconhecida: {type}"),
    };

    /// <summary>The tab's name.</summary>
    public static string Label(string type) => type switch
    {
        AiActionType.Summary => "Resumo",
        AiActionType.KeyPoints => "Pontos-chave",
        AiActionType.Todo => "Tarefas",
        AiActionType.SpeakerSummary => "Resumo por falante",
        AiActionType.SpeakerQuotes => "Citações",
        AiActionType.NamedEntities => "Entidades",
        AiActionType.Custom => "Perguntas",
        _ => type,
    };

    /// <summary>The chat message that pairs an instruction with the transcript it is about.</summary>
    public static string UserMessage(string instruction, string transcript) =>
        $"{instruction}\n\nTranscrição:\n\"\"\"\n{transcript}\n\"\"\"";
}
