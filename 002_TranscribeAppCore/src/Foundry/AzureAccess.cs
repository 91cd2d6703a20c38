using System.Net.Http.Headers;
using TranscribeApp.Core.Backend;

namespace TranscribeApp.Core.Foundry;

/// <summary>Qual chamada ao servidor de IA está sendo feita.</summary>
public abstract record FoundryCall
{
    public sealed record Chat : FoundryCall;
    public sealed record Audio(string Deployment) : FoundryCall;
    public sealed record FastTranscription : FoundryCall;
}

/// <summary>Direto ao recurso da Azure configurado, com tokens do <see cref="TokenProvider"/>.</summary>
public sealed class PersonalAzureAccess : IAzureAccess
{
    private readonly FoundryOptions _options;
    private readonly TokenProvider _tokens;

    public PersonalAzureAccess(FoundryOptions options, TokenProvider tokens) => (_options, _tokens) = (options, tokens);

    public async ValueTask<string> SpeechTokenAsync(Guid? usageSession, CancellationToken ct)
    {
        var token = await _tokens.GetTokenAsync(ct);
        return $"aad#{_options.SpeechResourceId}#{token}";
    }

    public async ValueTask<HttpRequestMessage> RequestAsync(FoundryCall call, HttpContent content, CancellationToken ct)
    {
        var url = call switch
        {
            FoundryCall.Chat => $"{_options.Endpoint}/openai/v1/chat/completions",
            FoundryCall.Audio audio => $"{_options.Endpoint}/openai/deployments/{audio.Deployment}/audio/transcriptions?api-version={_options.AudioApiVersion}",
            FoundryCall.FastTranscription => $"{_options.SpeechEndpoint.TrimEnd('/')}/speechtotext/transcriptions:transcribe?api-version={_options.FastTranscriptionApiVersion}",
            _ => throw new ArgumentOutOfRangeException(nameof(call))
        };
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokens.GetTokenAsync(ct));
        return request;
    }
}

/// <summary>Pelo backend do Voxtra: as chamadas passam pelo servidor, autenticadas com o
/// token da conta do usuário.</summary>
public sealed class BackendAzureAccess : IAzureAccess
{
    private readonly BackendClient _backend;
    private readonly BackendOptions _options;
    private readonly Func<CancellationToken, ValueTask<string>> _backendToken;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private (Guid Session, string Token, DateTimeOffset ExpiresAt)? _speech;

    public BackendAzureAccess(BackendClient backend, BackendOptions options, Func<CancellationToken, ValueTask<string>> backendToken)
    {
        _backend = backend;
        _options = options;
        _backendToken = backendToken;
    }

    public async ValueTask<string> SpeechTokenAsync(Guid? usageSession, CancellationToken ct)
    {
        // Sem sessão de gravação aberta, o servidor não tem como contar o uso.
        if (usageSession is not { } session)
            throw new FoundryException("Sem sessão de gravação aberta no servidor do Voxtra.", null, false);

        await _gate.WaitAsync(ct);
        try
        {
            // O token é guardado com a sessão em que nasceu e reaproveitado enquanto for da
            // mesma sessão e ainda valer por mais de 3 minutos.
            if (_speech is { Session: var s, Token: var token, ExpiresAt: var exp }
                && s == session && exp > DateTimeOffset.UtcNow.AddMinutes(3))
                return token;

            var fresh = await Translate(() => _backend.SpeechTokenAsync(session, ct));
            _speech = (session, fresh.Token, fresh.ExpiresAt);
            return fresh.Token;
        }
        finally { _gate.Release(); }
    }

    public async ValueTask<HttpRequestMessage> RequestAsync(FoundryCall call, HttpContent content, CancellationToken ct)
    {
        var path = call switch
        {
            FoundryCall.Chat => "v1/foundry/chat",
            FoundryCall.Audio audio => $"v1/foundry/audio/{Uri.EscapeDataString(audio.Deployment)}",
            FoundryCall.FastTranscription => "v1/foundry/fast-transcription",
            _ => throw new ArgumentOutOfRangeException(nameof(call))
        };

        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.BaseUrl.TrimEnd('/') + "/"), path)) { Content = content };
        // O token da conta é pedido depois de a requisição estar montada.
        var token = await Translate(async () => await _backendToken(ct));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>Expressa no vocabulário que o resto do app já conhece: perder a conta pede
    /// um login, e as demais falhas do servidor seguem a regra de tentar de novo ou de parar.</summary>
    private static async Task<T> Translate<T>(Func<Task<T>> call)
    {
        try { return await call(); }
        catch (BackendException ex) when (ex is BackendSignInRequiredException or BackendUnauthorizedException)
        { throw new SignInRequiredException("Entre na sua conta do Voxtra (Configurações). A gravação fica salva e é processada depois do login."); }
        catch (BackendException ex)
        { throw new FoundryException(ex.Message, ex.Status, ex.Retryable, ex); }
    }
}
