using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TranscribeApp.Core.Backend;

/// <summary>Conta no backend, com plano e saldo de uso.</summary>
public sealed record BackendAccount(string Email, string PlanId, string PlanName,
    int IncludedMinutes, int UsedMinutes, int RemainingMinutes, int RemainingSeconds,
    decimal? IncludedCredits = null, decimal? RemainingCredits = null, DateTimeOffset? RenewsAt = null,
    decimal? UsedCredits = null, int? RemainingLiveSeconds = null, int? RemainingTranslateSeconds = null,
    bool Unlimited = false, bool Subscribed = false)
{
    /// <summary>Qualquer plano além do free conta como pago.</summary>
    public bool IsPaid => PlanId != "free";
}

/// <summary>Abertura de uma sessão real de uso.</summary>
public sealed record UsageSessionInfo(Guid Id, int MaxSeconds);

/// <summary>Token efêmero do Azure Speech, com a região e a validade.</summary>
public sealed record SpeechAccess(string Token, string Region, DateTimeOffset ExpiresAt);

/// A falha de transporte (sem conexão, timeout) é <see cref="Retryable"/>, assim
/// como as respostas 5xx e 429 do servidor.
public class BackendException(
    string message, System.Net.HttpStatusCode? status = null,
    bool retryable = false, Exception? inner = null) : Exception(message, inner)
{
    public System.Net.HttpStatusCode? Status { get; } = status;

    public bool Retryable { get; } = retryable;
}

/// 401: o backend recusou o token de acesso.
public sealed class BackendUnauthorizedException() : BackendException(
    "Entre na sua conta do Dranomex.",
    System.Net.HttpStatusCode.Unauthorized);

/// Ninguém entrou na conta, ou a sessão salva não se renova mais: é preciso entrar de novo.
public sealed class BackendSignInRequiredException(string message = "Entre na sua conta para continuar.") : BackendException(
    message,
    System.Net.HttpStatusCode.Unauthorized);

public sealed class NoMinutesException() : BackendException(
    "Seus créditos do mês acabaram.",
    System.Net.HttpStatusCode.PaymentRequired);

/// 409: a conta já tem outra gravação aberta (<see cref="OpenSessionId"/> traz o
/// id dela) ou a sessão foi encerrada pelo servidor. <see cref="Abandoned"/> vem
/// do corpo do ProblemDetails.
public sealed class SessionConflictException : BackendException
{
    public SessionConflictException(string message, Guid? openSessionId, bool abandoned)
        : base(message, System.Net.HttpStatusCode.Conflict)
    {
        OpenSessionId = openSessionId;
        Abandoned = abandoned;
    }

    public Guid? OpenSessionId { get; }

    public bool Abandoned { get; }
}

/// <summary>
/// Cliente do backend do Dranomex. O token de acesso chega por um delegate
/// <c>async</c>, pedido a cada requisição.
/// </summary>
public sealed class BackendClient(
    HttpClient http, BackendOptions options, Func<CancellationToken, ValueTask<string>> token)
{
    private readonly HttpClient _http = http;
    private readonly BackendOptions _options = options;
    private readonly Func<CancellationToken, ValueTask<string>> _token = token;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<BackendAccount> GetMeAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "v1/me", null, ct);
        var r = doc.RootElement;
        var plan = r.GetProperty("plan");
        return new(
            r.TryGetProperty("email", out var email) && email.ValueKind == JsonValueKind.String
                ? email.GetString()
                : null,
            plan.GetProperty("id").GetString()!,
            plan.GetProperty("name").GetString()!,
            r.GetProperty("includedMinutes").GetInt32(),
            r.GetProperty("usedMinutes").GetInt32(),
            r.GetProperty("remainingMinutes").GetInt32(),
            r.GetProperty("remainingSeconds").GetInt32(),
            // Campos opcionais: ausentes no corpo, ficam null.
            r.TryGetProperty("includedCredits", out var includedCredits)
                ? includedCredits.GetDecimal() : null,
            r.TryGetProperty("remainingCredits", out var remainingCredits)
                ? remainingCredits.GetDecimal() : null,
            r.TryGetProperty("renewsAt", out var renewsAt)
                ? renewsAt.GetDateTimeOffset() : null,
            r.TryGetProperty("usedCredits", out var usedCredits)
                ? usedCredits.GetDecimal() : null,
            r.TryGetProperty("remainingLiveSeconds", out var remainingLiveSeconds)
                ? remainingLiveSeconds.GetInt32() : null,
            r.TryGetProperty("remainingTranslateSeconds", out var remainingTranslateSeconds)
                ? remainingTranslateSeconds.GetInt32() : null,
            plan.TryGetProperty("unlimited", out var unlimited)
                && unlimited.ValueKind == JsonValueKind.True,
            r.TryGetProperty("subscribed", out var subscribed)
                && subscribed.ValueKind == JsonValueKind.True);
    }

    /// A URL de checkout do plano pedido (por padrão, "pro").
    public async Task<Uri> CheckoutUrlAsync(
        string plan = "pro", CancellationToken ct = default)
    {
        using var doc = await SendAsync(
            HttpMethod.Post, "v1/billing/checkout", new { plan }, ct);
        // A missing url property throws, and a relative or invalid string makes the Uri
        // constructor throw.
        var url = doc.RootElement.GetProperty("url").GetString()!;
        return new(url);
    }

    /// A URL do portal de cobrança da assinatura.
    public async Task<Uri> PortalUrlAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(
            HttpMethod.Post, "v1/billing/portal", new { }, ct);
        var url = doc.RootElement.GetProperty("url").GetString()!;
        return new(url);
    }

    /// Abre a sessão do tipo pedido e devolve o id dela e o teto de segundos
    /// definido pelo servidor.
    public async Task<UsageSessionInfo> StartSessionAsync(
        string kind, CancellationToken ct = default)
    {
        using var doc = await SendAsync(
            HttpMethod.Post, "v1/sessions", new { kind }, ct);
        var r = doc.RootElement;
        // Both sessionId and maxSeconds are required in the response; a missing one throws rather
        // than defaulting.
        return new(r.GetProperty("sessionId").GetGuid(), r.GetProperty("maxSeconds").GetInt32());
    }

    /// Mantém a sessão viva e devolve os segundos que o servidor já contou; a
    /// cronometragem segue o número do servidor, não o do cliente.
    public async Task<int> HeartbeatAsync(
        Guid sessionId, CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Post, $"v1/sessions/{sessionId}/heartbeat", null, ct);
        return doc.RootElement.GetProperty("elapsedSeconds").GetInt32();
    }

    /// O token do Azure AI Speech para a sessão, com a região e o vencimento.
    public async Task<SpeechAccess> SpeechTokenAsync(
        Guid sessionId, CancellationToken ct = default)
    {
        using var doc = await SendAsync(
            HttpMethod.Post, $"v1/sessions/{sessionId}/speech-token", null, ct);
        var r = doc.RootElement;
        return new(
            r.GetProperty("token").GetString()!,
            r.GetProperty("region").GetString()!,
            r.GetProperty("expiresAt").GetDateTimeOffset());
    }

    /// Encerra a sessão com os segundos contados pelo app; `abandoned` só vai no
    /// corpo quando verdadeiro. O servidor devolve o tempo cobrado, o que resta
    /// no mês e se a sessão já estava encerrada.
    public async Task<SessionEnded> EndSessionAsync(
        Guid sessionId, int seconds, bool abandoned = false,
        CancellationToken ct = default)
    {
        // Two anonymous shapes keep abandoned out of the JSON entirely when false, rather than
        // sending "abandoned": false.
        object body = abandoned ? new { seconds, abandoned } : new { seconds };
        using var doc = await SendAsync(HttpMethod.Post, $"v1/sessions/{sessionId}/end", body, ct);
        var r = doc.RootElement;
        return new(
            r.GetProperty("billedSeconds").GetInt32(),
            r.GetProperty("remainingSeconds").GetInt32(),
            r.GetProperty("alreadyEnded").GetBoolean());
    }

    private async Task<JsonDocument> SendAsync(
        HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // TrimEnd plus one trailing slash keeps the base path when combining; without the slash, a
        // base like ".../api" would have its last segment replaced by the relative path.
        using var request = new HttpRequestMessage(method, new Uri(new Uri(_options.BaseUrl.TrimEnd('/') + "/"), path));
        // The token delegate is awaited on every request, so each call gets whatever token it
        // currently returns; nothing is cached here.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token(ct));
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new BackendException("Sem conexão com o servidor do Dranomex.", retryable: true, inner: ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new BackendException("O servidor do Dranomex não respondeu a tempo.", retryable: true, inner: ex);
        }

        using (response)
        {
            // The body is read for both outcomes because error responses are parsed as
            // ProblemDetails too.
            var text = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return JsonDocument.Parse(text);
            throw Error(response.StatusCode, text);
        }
    }

    /// O contrato de erro: ProblemDetails do RFC 7807. O 409 pode trazer
    /// `openSessionId` e `abandoned`; nos demais códigos, o `title` vira a
    /// mensagem.
    private static BackendException Error(System.Net.HttpStatusCode status, string body)
    {
        JsonElement? problem = null;
        try
        {
            // Clone detaches the element from the document so it stays valid after the parse; the
            // document itself is never disposed here.
            problem = JsonDocument.Parse(body).RootElement.Clone();
        }
        catch (JsonException)
        {
            // Corpo fora do contrato (proxy, página de erro do host): cai no genérico abaixo.
        }

        static string? Member(string name, ref JsonElement? problem)
            => problem is { ValueKind: JsonValueKind.Object } p &&
               p.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        switch (status)
        {
            case System.Net.HttpStatusCode.Unauthorized:
                return new BackendUnauthorizedException();

            case System.Net.HttpStatusCode.PaymentRequired:
                return new NoMinutesException();

            case System.Net.HttpStatusCode.Conflict:
                // A missing, non-string or malformed openSessionId yields null, which selects the
                // "closed by server" message instead of the "another recording open" one.
                Guid? openSessionId = Guid.TryParse(Member("openSessionId", ref problem), out var guid)
                    ? guid
                    : null;
                // Only a JSON true sets abandoned; false, a string or a missing member all give
                // false.
                bool abandoned = problem is { ValueKind: JsonValueKind.Object } obj
                    && obj.TryGetProperty("abandoned", out var ab)
                    && ab.ValueKind == JsonValueKind.True;

                return new SessionConflictException(
                    openSessionId.HasValue
                        ? "Já existe outra gravação aberta nesta conta. Encerre a outra antes de começar."
                        : "A sessão de gravação foi encerrada pelo servidor.",
                    openSessionId,
                    abandoned);

            default:
                int code = (int)status;
                return new BackendException(
                    Member("title", ref problem) ?? $"O servidor do Dranomex respondeu {code}.",
                    status,
                    retryable: code >= 500 || code == 429);
        }
    }
}
