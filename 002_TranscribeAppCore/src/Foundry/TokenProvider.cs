namespace TranscribeApp.Core.Foundry;

using Azure.Core;
using Azure.Identity;

/// <summary>
/// Único ponto do app que obtém token do Foundry.
///
/// O login roda no navegador do sistema. O registro da conta fica em disco, e o cache
/// persistente de tokens renova o acesso em silêncio nas sessões seguintes.</summary>
///
/// <param name="allowAzureCli">
/// true tenta antes a credencial da CLI do Azure; se ela não estiver disponível, segue
/// com a conta registrada.
/// </param>
public sealed class TokenProvider(FoundryOptions options, string authDir, bool allowAzureCli = false)
{
    private static readonly TokenRequestContext Scope = new(["https://cognitiveservices.azure.com/.default"]);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _recordPath = Path.Combine(authDir, "account.json");
    // A new box for each token: a reader takes the whole box at once, so its token and expiry
    // always belong together.
    private System.Runtime.CompilerServices.StrongBox<AccessToken>? _cached;
    private AuthenticationRecord? _record;
    private bool _recordLoaded;

    public string? Account => _record?.Username;
    /// <summary>Ninguém entrou ainda, ou o login precisa ser refeito.</summary>
    public bool NeedsSignIn { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Token válido agora, em silêncio: renova antes de expirar sem abrir janela. Nunca
    /// dispara login — a falta de login vira <see cref="SignInRequiredException"/>.
    /// </summary>
    public async ValueTask<string> GetTokenAsync(CancellationToken ct = default)
    {
        // Fast path without the lock; a token within 5 minutes of expiry counts as expired, so
        // callers never get one that dies mid-use.
        if (_cached is { } cached && cached.Value.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(5)) return cached.Value.Token;

        await _gate.WaitAsync(ct);
        try
        {
            // Rechecked under the gate so concurrent callers trigger only one acquisition.
            if (_cached is { } current && current.Value.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(5)) return current.Value.Token;
            var token = await AcquireSilentlyAsync(ct);
            _cached = new(token);
            SetNeedsSignIn(false);
            return token.Token;
        }
        catch (SignInRequiredException)
        {
            SetNeedsSignIn(true);
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Abre o navegador para entrar na conta pessoal. Bloqueia até concluir.</summary>
    public async Task SignInAsync(CancellationToken ct = default)
    {
        var record = await Browser(null).AuthenticateAsync(Scope, ct);
        // Tenant is checked before the record is written, so an account from another directory is
        // never saved.
        if (!string.Equals(record.TenantId, options.TenantId, StringComparison.OrdinalIgnoreCase))
            throw new FoundryException($"A conta {record.Username} é de outro diretório. Entre com a conta do tenant pessoal ({options.LoginHint}).");

        Directory.CreateDirectory(authDir);
        await using (var write = File.Create(_recordPath)) await record.SerializeAsync(write, ct);

        _record = record;
        _recordLoaded = true;
        // Fetches the first token right after sign-in so the next GetTokenAsync needs no round
        // trip.
        _cached = new(await Browser(record).GetTokenAsync(Scope, ct));
        SetNeedsSignIn(false);
        Changed?.Invoke();
    }

    public void SignOut()
    {
        // Only the record file is deleted; the persistent token cache stays, but without the
        // record silent renewal stops.
        File.Delete(_recordPath);
        _record = null;
        _cached = null;
        SetNeedsSignIn(true);
        Changed?.Invoke();
    }

    private async Task<AccessToken> AcquireSilentlyAsync(CancellationToken ct)
    {
        if (allowAzureCli)
        {
            // The CLI is tried only when allowed; if it is unavailable or fails, the saved account
            // is used.
            try { return await new AzureCliCredential(new AzureCliCredentialOptions { TenantId = options.TenantId }).GetTokenAsync(Scope, ct); }
            catch (Exception ex) when (ex is CredentialUnavailableException or AuthenticationFailedException) { }
        }
        // With no saved record there is no way to renew silently, so the caller must sign in.
        var record = await LoadRecordAsync(ct) ?? throw new SignInRequiredException();
        try { return await Browser(record).GetTokenAsync(Scope, ct); }
        catch (AuthenticationRequiredException) { throw new SignInRequiredException(); }
    }

    /// <param name="record">
    /// Nulo força abrir o navegador. Com o registro, o cache persistente renova o token em
    /// silêncio.
    /// </param>
    private InteractiveBrowserCredential Browser(AuthenticationRecord? record) => new(new InteractiveBrowserCredentialOptions
    {
        TenantId = options.TenantId,
        LoginHint = options.LoginHint,
        AuthenticationRecord = record,
        // Sem isso o cache de tokens fica só na memória e morre com o processo; com isso
        // ele persiste e as sessões seguintes renovam em silêncio.
        TokenCachePersistenceOptions = new() { Name = "TranscribeApp" },
        DisableAutomaticAuthentication = true,
    });

    private async Task<AuthenticationRecord?> LoadRecordAsync(CancellationToken ct)
    {
        // The file is read only once per process; after sign-out, _record stays null until the
        // next sign-in.
        if (_recordLoaded) return _record;
        if (File.Exists(_recordPath)) await using (var read = File.OpenRead(_recordPath)) _record = await AuthenticationRecord.DeserializeAsync(read, ct);
        _recordLoaded = true;
        return _record;
    }

    private void SetNeedsSignIn(bool value)
    {
        if (NeedsSignIn == value) return;
        NeedsSignIn = value;
        Changed?.Invoke();
    }
}

/// <summary>Não há login nem cache silencioso: o chamador decide se espera o login ou pula.</summary>
public sealed class SignInRequiredException(string message = "Entre na sua conta do Azure para transcrever. A gravação fica salva e é processada depois do login.") : FoundryException(message, retryable: true);
