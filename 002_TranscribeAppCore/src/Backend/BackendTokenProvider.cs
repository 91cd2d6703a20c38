using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace TranscribeApp.Core.Backend;

/// <summary>
/// The only place the app gets a token for the account backend. A person signs in either with an
/// e-mail and a code (<see cref="NativeEmailAuth"/>, kept as a <see cref="NativeSession"/>) or in
/// the system browser through MSAL (Google, or any provider the sign-in page offers). Both kinds
/// are kept under the auth folder, so the next start renews the token silently.
/// </summary>
public sealed class BackendTokenProvider
{
    private readonly BackendOptions _options;
    private readonly string _authDir;
    private readonly NativeEmailAuth _email;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private NativeSession? _native;
    private (string Token, DateTimeOffset ExpiresAt)? _access;
    private IPublicClientApplication? _msal;

    public BackendTokenProvider(BackendOptions options, string authDir, HttpClient? http = null)
    {
        _options = options;
        _authDir = authDir;
        _email = new NativeEmailAuth(http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, options);
        _native = NativeSession.Load(SessionPath);
        if (_native is { } session) Show(session.Email, session.Name, Method(session.Provider), needsSignIn: false);
    }

    private string SessionPath => Path.Combine(_authDir, "native-session.bin");
    private string[] Scopes => [_options.Scope];

    /// <summary>The signed-in address, or null.</summary>
    public string? Account { get; private set; }
    public string? DisplayName { get; private set; }
    /// <summary>"Google" or "e-mail".</summary>
    public string? SignInMethod { get; private set; }
    /// <summary>Nobody is signed in, or the session can no longer be renewed.</summary>
    public bool NeedsSignIn { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// A valid access token, renewed silently when it is within five minutes of its end. Never
    /// asks the person: without a session that renews, it throws <see cref="BackendSignInRequiredException"/>.
    /// </summary>
    public async ValueTask<string> GetTokenAsync(CancellationToken ct = default)
    {
        if (Fresh() is { } token) return token;
        await _gate.WaitAsync(ct);
        try
        {
            if (Fresh() is { } current) return current;
            var renewed = _native is { } session ? await RenewEmailAsync(session, ct) : await RenewBrowserAsync(ct);
            Show(Account, DisplayName, SignInMethod, needsSignIn: false);
            return renewed;
        }
        catch (BackendSignInRequiredException)
        {
            Show(Account, DisplayName, SignInMethod, needsSignIn: true);
            throw;
        }
        finally { _gate.Release(); }
    }

    private string? Fresh() =>
        _access is { } a && a.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(5) ? a.Token : null;

    private async Task<string> RenewEmailAsync(NativeSession session, CancellationToken ct)
    {
        NativeTokens tokens;
        try { tokens = await _email.RefreshAsync(session.RefreshToken, ct); }
        catch (EmailSignInException ex) when (!ex.Retryable) { throw new BackendSignInRequiredException(); }
        catch (EmailSignInException ex) { throw new BackendException(ex.Message, retryable: true, inner: ex); }
        // The newest refresh token replaces the saved one, so the session outlives each rotation.
        if (tokens.RefreshToken is { } refresh && refresh != session.RefreshToken)
        {
            _native = session with { RefreshToken = refresh };
            _native.Save(SessionPath);
        }
        _access = (tokens.AccessToken, tokens.ExpiresAtUtc);
        return tokens.AccessToken;
    }

    private async Task<string> RenewBrowserAsync(CancellationToken ct)
    {
        if (!HasBrowserCache) throw new BackendSignInRequiredException();
        var msal = await MsalAsync();
        var account = (await msal.GetAccountsAsync()).FirstOrDefault() ?? throw new BackendSignInRequiredException();
        try { return Adopt(await msal.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct)); }
        catch (MsalUiRequiredException) { throw new BackendSignInRequiredException(); }
        catch (MsalException ex) { throw new BackendException(ex.Message, retryable: true, inner: ex); }
    }

    /// <summary>Sends a sign-in code to the address.</summary>
    public Task<EmailCodeSent> SendEmailCodeAsync(string email) => _email.SendCodeAsync(email);

    public Task<EmailCodeSent> ResendEmailCodeAsync(EmailCodeSent sent) => _email.ResendAsync(sent);

    /// <summary>Trades the code for tokens and keeps the session, replacing any other sign-in.</summary>
    public async Task VerifyEmailCodeAsync(EmailCodeSent sent, string code)
    {
        var tokens = await _email.VerifyAsync(sent, code);
        var session = new NativeSession(
            tokens.IdToken is { } id ? NativeSession.Claim(id, "email") ?? sent.Email : sent.Email,
            tokens.RefreshToken ?? throw new EmailSignInException("Não deu para manter a sessão. Tente de novo.", "sem refresh token", false),
            tokens.IdToken is { } idToken ? NativeSession.Claim(idToken, "name") : null,
            NativeSession.EmailProvider);
        session.Save(SessionPath);
        await ForgetBrowserAccountsAsync();
        await _gate.WaitAsync();
        try
        {
            _native = session;
            _access = (tokens.AccessToken, tokens.ExpiresAtUtc);
        }
        finally { _gate.Release(); }
        Show(session.Email, session.Name, Method(session.Provider), needsSignIn: false);
    }

    /// <summary>
    /// Signs in in the system browser; <see cref="SignInProvider.Google"/> goes straight to Google.
    /// The token cancels the wait for the browser.
    /// </summary>
    public async Task SignInAsync(SignInProvider provider, CancellationToken ct = default)
    {
        var msal = await MsalAsync();
        var request = msal.AcquireTokenInteractive(Scopes)
            .WithUseEmbeddedWebView(false)
            .WithPrompt(Prompt.SelectAccount);
        if (provider == SignInProvider.Google)
            request = request.WithExtraQueryParameters("domain_hint=google.com");
        var result = await request.ExecuteAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            File.Delete(SessionPath);
            _native = null;
            Adopt(result);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Forgets both kinds of session.</summary>
    public async Task SignOutAsync()
    {
        await _gate.WaitAsync();
        try
        {
            File.Delete(SessionPath);
            _native = null;
            _access = null;
            await ForgetBrowserAccountsAsync();
        }
        finally { _gate.Release(); }
        Show(null, null, null, needsSignIn: true);
    }

    /// <summary>Keeps a browser sign-in's token and reads who it is from its id token.</summary>
    private string Adopt(AuthenticationResult result)
    {
        _access = (result.AccessToken, result.ExpiresOn);
        var claims = result.ClaimsPrincipal;
        var idp = claims?.FindFirst("idp")?.Value ?? "";
        Show(claims?.FindFirst("email")?.Value ?? result.Account.Username,
            claims?.FindFirst("name")?.Value,
            idp.Contains("google", StringComparison.OrdinalIgnoreCase) ? "Google" : "e-mail",
            needsSignIn: false);
        return result.AccessToken;
    }

    private async Task ForgetBrowserAccountsAsync()
    {
        if (!HasBrowserCache) return;
        var msal = await MsalAsync();
        foreach (var account in await msal.GetAccountsAsync())
            await msal.RemoveAsync(account);
    }

    private const string CacheFile = "msal-cache.bin";

    /// <summary>Whether a browser sign-in may be kept: without one, MSAL is never started.</summary>
    private bool HasBrowserCache => _msal is not null || File.Exists(Path.Combine(_authDir, CacheFile));

    /// <summary>The MSAL client, its token cache kept under the auth folder (DPAPI on Windows).</summary>
    private async Task<IPublicClientApplication> MsalAsync()
    {
        if (_msal is not null) return _msal;
        var msal = PublicClientApplicationBuilder.Create(_options.ClientId)
            .WithAuthority(_options.Authority)
            .WithRedirectUri("http://localhost")
            .Build();
        Directory.CreateDirectory(_authDir);
        var cache = await MsalCacheHelper.CreateAsync(new StorageCreationPropertiesBuilder(CacheFile, _authDir).Build());
        cache.RegisterCache(msal.UserTokenCache);
        return _msal = msal;
    }

    private static string Method(string provider) =>
        provider == NativeSession.GoogleProvider ? "Google" : "e-mail";

    /// <summary>Sets who is signed in, raising <see cref="Changed"/> when anything differs.</summary>
    private void Show(string? account, string? name, string? method, bool needsSignIn)
    {
        if ((Account, DisplayName, SignInMethod, NeedsSignIn) == (account, name, method, needsSignIn)) return;
        (Account, DisplayName, SignInMethod, NeedsSignIn) = (account, name, method, needsSignIn);
        Changed?.Invoke();
    }
}
