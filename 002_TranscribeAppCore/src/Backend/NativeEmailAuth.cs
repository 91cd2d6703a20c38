using System.Text.Json;
using System.Text.Json.Nodes;

namespace TranscribeApp.Core.Backend;

/// <summary>
/// Email-and-code sign-in done natively, instead of opening a hosted page in the browser.
/// This speaks Microsoft's *Native authentication* API directly: POST a user id, Microsoft
/// mails a code, POST that back with a token request and it answers with tokens.
///
/// Things about the API worth knowing:
///   * It is reached through the *tenant's domain*:
///     https://{tenant}.ciamlogin.com/{tenant}.onmicrosoft.com/&lt;path&gt;.
///   * It answers "nativeauthapi_disabled" until native authentication is switched on for
///     the app registration.
///   * A NEW account is created through the signup endpoints (v1.0/start → challenge →
///     continue → token); an EXISTING account signs in through oauth2/v2.0/initiate →
///     challenge → token. Both use the "oob redirect" challenge type.
/// </summary>
public sealed class NativeEmailAuth
{
    private readonly HttpClient _http;
    private readonly BackendOptions _options;

    public NativeEmailAuth(HttpClient http, BackendOptions options) => (_http, _options) = (http, options);

    private string Base
    {
        get
        {
            var authority = new Uri(_options.Authority);
            var tenant = authority.Host.Split('.')[0]; // the tenant subdomain doubles as its CIAM domain
            return $"{authority.Scheme}://{authority.Host}/{tenant}.onmicrosoft.com/";
        }
    }

    /// <summary>
    /// openid and offline_access are always added to the configured scope; without offline_access
    /// no refresh token would come back for RefreshAsync to use.
    /// </summary>
    private string Scopes => $"{_options.Scope} openid offline_access";

    /// <summary>Starts an email code sign-in for an address — new accounts are created on the fly.</summary>
    public async Task<EmailCodeSent> SendCodeAsync(string email, CancellationToken ct = default)
    {
        email = email.Trim();

        var start = await PostAsync("oauth2/v2.0/initiate", new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["challenge_type"] = "oob redirect",
            ["username"] = email,
        }, ct);

        // Only "user_not_found" turns the initiate into a signup; any other error goes on to
        // ThrowIfError below, and no error means an existing account.
        if (start.Error == "user_not_found")
        {
            // A new account: signup/v1.0/start, with the local part of the address as its display name.
            var signup = await PostAsync("signup/v1.0/start", new Dictionary<string, string>
            {
                ["client_id"] = _options.ClientId,
                ["challenge_type"] = "oob redirect",
                ["username"] = email,
                ["attributes"] = new JsonObject { ["displayName"] = email.Split('@')[0] }.ToJsonString(),
            }, ct);
            signup.ThrowIfError();
            // The signup continuation token, not the initiate one, drives the challenge;
            // NewAccount is recorded so resend and verify go to the signup endpoints too.
            return await ChallengeAsync("signup/v1.0/challenge", email, true, signup.Continuation, ct);
        }

        start.ThrowIfError();
        // An existing account: challenge it for the emailed code.
        return await ChallengeAsync("oauth2/v2.0/challenge", email, false, start.Continuation, ct);
    }

    /// <summary>Sends another code for the same sign-in.</summary>
    public Task<EmailCodeSent> ResendAsync(EmailCodeSent sent, CancellationToken ct = default)
        => ChallengeAsync(sent.NewAccount ? "signup/v1.0/challenge" : "oauth2/v2.0/challenge", sent.Email, sent.NewAccount, sent.ContinuationToken, ct);

    /// <summary>Trades the emailed code for tokens, finishing a new account first when there is one to finish.</summary>
    public async Task<NativeTokens> VerifyAsync(EmailCodeSent sent, string code, CancellationToken ct = default)
    {
        // Every non-digit is dropped, so input with no digits reaches the server as an empty code
        // and fails there.
        code = new string(code.Where(char.IsDigit).ToArray()); // tolerate a pasted "123 456" or "123-456"

        if (!sent.NewAccount)
        {
            // Existing account: token endpoint, oob grant — the response carries the
            // tokens straight away.
            var signin = await PostAsync("oauth2/v2.0/token", new Dictionary<string, string>
            {
                ["client_id"] = _options.ClientId,
                ["grant_type"] = "oob",
                ["oob"] = code,
                ["continuation_token"] = sent.ContinuationToken,
                ["scope"] = Scopes,
            }, ct);
            signin.ThrowIfError();
            return signin.Tokens();
        }

        // New account: signup/v1.0/continue with the code, then fill in any attributes the
        // tenant wants (a display name, usually), then trade the continuation token for tokens.
        var reply = await PostAsync("signup/v1.0/continue", new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["grant_type"] = "oob",
            ["oob"] = code,
            ["continuation_token"] = sent.ContinuationToken,
        }, ct);

        // The continue call can stop to ask for attributes; each name containing "name" gets the
        // local part of the address and every other attribute an empty string, and the attempt is
        // sent once only.
        if (reply.Error == "attributes_required")
        {
            var attributes = new JsonObject();
            var required = reply.Json["required_attributes"]?.AsArray() ?? [];
            foreach (var attribute in required)
            {
                var name = attribute?["name"]?.GetValue<string>();
                if (name is not null)
                    attributes[name] = name.Contains("name", StringComparison.OrdinalIgnoreCase)
                        ? sent.Email.Split('@')[0]
                        : "";
            }

            // This second continue must use the continuation token from the attributes_required
            // reply; the one from the code step is used up.
            reply = await PostAsync("signup/v1.0/continue", new Dictionary<string, string>
            {
                ["client_id"] = _options.ClientId,
                ["grant_type"] = "attributes",
                ["attributes"] = attributes.ToJsonString(),
                ["continuation_token"] = reply.Continuation,
            }, ct);
        }

        // The final token call trades the last continuation token, so it has to follow both
        // continue steps; username is required on this grant.
        reply.ThrowIfError();
        var tokens = await PostAsync("oauth2/v2.0/token", new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["grant_type"] = "continuation_token",
            ["continuation_token"] = reply.Continuation,
            ["username"] = sent.Email,
            ["scope"] = Scopes,
        }, ct);
        tokens.ThrowIfError();
        return tokens.Tokens();
    }

    /// <summary>Swaps a refresh token for a fresh one — for as long as the refresh token itself holds out.</summary>
    public async Task<NativeTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        var reply = await PostAsync("oauth2/v2.0/token", new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["scope"] = Scopes,
        }, ct);
        reply.ThrowIfError();

        var tokens = reply.Tokens();
        // A refresh that doesn't rotate the refresh token leaves it out of the response.
        return tokens with { RefreshToken = tokens.RefreshToken ?? refreshToken };
    }

    /// <summary>
    /// Both signup and sign-in challenges share this form; only the path differs.
    /// </summary>
    private async Task<EmailCodeSent> ChallengeAsync(string path, string email, bool newAccount, string continuation, CancellationToken ct)
    {
        var reply = await PostAsync(path, new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["challenge_type"] = "oob redirect",
            ["continuation_token"] = continuation,
        }, ct);
        reply.ThrowIfError();

        // "redirect" means Microsoft wants this account to sign in another way. There's
        // nothing native to do, and saying so beats showing a code box that gets no code.
        if (reply.Json["challenge_type"]?.GetValue<string>()?.Trim() == "redirect")
            throw new EmailSignInException(
                "Este e-mail precisa entrar pelo navegador. Use \"Entrar com Google\" se for uma conta Google.",
                "redirect", false);

        return new EmailCodeSent(
            email,
            newAccount,
            reply.Json["challenge_target_label"]?.GetValue<string>() ?? email,
            reply.Json["code_length"]?.GetValue<int>() ?? 8,
            reply.Continuation);
    }

    /// <summary>
    /// Transport failures become a retryable EmailSignInException; HTTP error statuses do not throw
    /// here, since the API reports its errors in the JSON body and callers decide via Reply.Error.
    /// </summary>
    private async Task<Reply> PostAsync(string path, Dictionary<string, string> form, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsync(Base + path, new FormUrlEncodedContent(form), ct);
        }
        catch (HttpRequestException ex)
        {
            AppLog.Write("login e-mail: sem conexão: " + ex.Message);
            throw new EmailSignInException("Sem conexão. Verifique a internet e tente de novo.", null, true);
        }

        using (response)
        {
            var raw = await response.Content.ReadAsStringAsync(ct);
            JsonObject json;
            // An empty, non-JSON or non-object body becomes an empty object, so Error reads null
            // and only the status is logged.
            try { json = JsonNode.Parse(raw) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { json = new JsonObject(); }

            var reply = new Reply(json);
            if (reply.Error is not null)
                AppLog.Write($"login e-mail: {path} → {(int)response.StatusCode} {reply.Error}/{reply.SubError}: {json["error_description"]?.GetValue<string>()?.Split('\n')[0]}");
            else if (!response.IsSuccessStatusCode)
                AppLog.Write($"login e-mail: {path} → {(int)response.StatusCode}");
            return reply;
        }
    }

    private sealed record Reply(JsonObject Json)
    {
        public string? Error => Json["error"]?.GetValue<string>();
        public string? SubError => Json["suberror"]?.GetValue<string>();
        /// <summary>
        /// An absent continuation token reads as an empty string rather than null, so it can still
        /// go into the form dictionary.
        /// </summary>
        public string Continuation => Json["continuation_token"]?.GetValue<string>() ?? "";

        /// <summary>
        /// Tokens is only called after ThrowIfError; a success body without access_token throws
        /// here. Without expires_in the expiry defaults to an hour from now.
        /// </summary>
        public NativeTokens Tokens() => new(
            AccessToken: Json["access_token"]!.GetValue<string>(),
            ExpiresAtUtc: DateTimeOffset.UtcNow.AddSeconds(Json["expires_in"]?.GetValue<int>() ?? 3600),
            RefreshToken: Json["refresh_token"]?.GetValue<string>(),
            IdToken: Json["id_token"]?.GetValue<string>());

        public void ThrowIfError()
        {
            if (Error is null) return;

            var message = (Error, SubError) switch
            {
                ("invalid_grant", "invalid_oob_value") => "Código incorreto. Confira e tente de novo.",
                ("invalid_grant", _) when Json["error_description"]?.GetValue<string>()?.Contains("AADSTS50126") == true => "Código incorreto.",
                ("invalid_grant", _) => "Não deu para entrar com este e-mail. Peça outro código.",
                ("invalid_client", "nativeauthapi_disabled") => "O login por e-mail ainda não está ligado no servidor.",
                ("expired_token", _) => "O código expirou. Peça outro.",
                ("user_already_exists", _) => "Já existe uma conta com este e-mail.",
                ("invalid_request", _) when Json["error_description"]?.GetValue<string>()?.Contains("username", StringComparison.OrdinalIgnoreCase) == true => "Este e-mail não parece válido.",
                _ => "Não deu para entrar (" + Error + ").",
            };

            // Only temporarily_unavailable counts as retryable; the log detail is the suberror
            // when present, otherwise the error code.
            throw new EmailSignInException(message, SubError ?? Error, Error == "temporarily_unavailable");
        }
    }
}

/// <summary>Which account the code was sent to, and whether it needs final details before it's a signed-in account.</summary>
public sealed record EmailCodeSent(string Email, bool NewAccount, string MaskedTarget, int CodeLength, string ContinuationToken);

/// <summary>What the emailed code exchanges for.</summary>
public sealed record NativeTokens(string AccessToken, DateTimeOffset ExpiresAtUtc, string? RefreshToken, string? IdToken);

/// <summary>A sign-in Microsoft wouldn't complete. <see cref="Retryable"/> separates "try again now" from "this won't work".</summary>
public sealed class EmailSignInException : Exception
{
    /// <summary>
    /// Constructing the exception writes the log line, so every thrown instance is logged once,
    /// whether or not anyone catches it.
    /// </summary>
    public EmailSignInException(string message, string? detail, bool retryable) : base(message)
    {
        // Lets the wizard show a calm line on screen while the file gets the real reason.
        AppLog.Write($"login e-mail (falhou): {message}" + (detail is null ? "" : " — " + detail));
        Retryable = retryable;
    }

    /// <summary>True when doing the same thing again could work — the network blinked, Microsoft was busy.</summary>
    public bool Retryable { get; }
}
