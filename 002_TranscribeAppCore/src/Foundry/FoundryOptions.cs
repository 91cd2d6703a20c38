namespace TranscribeApp.Core.Foundry;

/// <summary>
/// Where the Azure AI Foundry / OpenAI resources live.
/// </summary>
public sealed record FoundryOptions
{
    /// <summary>REST base for transcription/chat (no trailing slash).</summary>
    public string Endpoint { get; init; } = "https://aif-example-resource.openai.example";

    /// <summary>Entra tenant for the login authority + cached-account lookup.</summary>
    public string TenantId { get; init; } = "00000000-0000-0000-0000-000000000000";

    /// <summary>UPN used as the silent-login hint ("" disables the hint).</summary>
    public string LoginHint { get; init; } = "user@contoso.example";

    /// <summary>Live transcription deployment.</summary>
    public string LiveTranscribe { get; init; } = "gpt-live-transcribe";

    /// <summary>Transcript deployment.</summary>
    public string Transcribe { get; init; } = "gpt-transcribe";

    /// <summary>Diarized batch deployment.</summary>
    public string Diarize { get; init; } = "gpt-4o-transcribe-diarize";

    /// <summary>Live translation deployment.</summary>
    public string Translate { get; init; } = "gpt-realtime-translate";

    /// <summary>Chat completions deployment.</summary>
    public string Chat { get; init; } = "gpt-5.4-mini";

    /// <summary>Azure Speech resource region.</summary>
    public string SpeechRegion { get; init; } = "eastus2";

    /// <summary>Azure resource id of the speech resource.</summary>
    public string SpeechResourceId { get; init; } =
        "/subscriptions/00000000-0000-0000-0000-000000000000/resourceGroups/rg-example/providers/Microsoft.CognitiveServices/accounts/aif-example-resource";

    /// <summary>BCP-47 live recognition language (Portuguese default).</summary>
    public string LiveLanguage { get; init; } = "pt-BR";

    /// <summary>Azure Speech resource custom endpoint.</summary>
    public string SpeechEndpoint { get; init; } = "https://aif-example-resource.cognitiveservices.example";

    /// <summary>Fast Transcription API version.</summary>
    public string FastTranscriptionApiVersion { get; init; } = "2025-10-15";

    /// <summary>Conversation Audio (Intelligence) API version.</summary>
    public string AudioApiVersion { get; init; } = "2025-04-01-preview";

    /// <summary>wss:// base derived from the REST endpoint.</summary>
    public string WebSocketHost => Endpoint.Replace("https://", "wss://", StringComparison.Ordinal).TrimEnd('/');
}
