/*
 * Drives UsageMeter and BackendTokenProvider against a FakeServer, which answers each request from
 * a handler and keeps the requests it saw, with their bodies, in Seen. The metering tests open a
 * session and let the heartbeat write the server's count into the on-disk note. They then step
 * through Check's thresholds and either end the session or leave it open and recover it. The
 * sign-in tests check that nothing is sent without an account, and run the e-mail code exchange
 * and the token renewal. Each test's marker file lives under its own TempApp root.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using TranscribeApp.Core.Backend;

namespace TranscribeApp.Core.Tests;

/// <summary>Account mode: usage metering and the e-mail sign-in, over a test server that plays the backend.</summary>
public sealed class AccountTests : IDisposable
{
    private static readonly Guid SessionId = Guid.Parse("0199a0e0-0000-7000-8000-000000000001");
    private static readonly BackendOptions Options = new()
    {
        Enabled = true, BaseUrl = "https://backend.test/", Authority = "https://contoso.ciamlogin.test/", ClientId = "app", Scope = "api://app/use",
    };

    private readonly TempApp _app = new();
    private readonly OpenSessionMarker _marker;

    /// <summary>
    /// The marker sits under this test's app root, with the file name the marker class itself uses,
    /// so tests never share a note.
    /// </summary>
    public AccountTests() => _marker = new OpenSessionMarker(Path.Combine(_app.Paths.Root, OpenSessionMarker.FileName));

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// The token callback always yields the same token, so the metering tests need no sign-in at
    /// all.
    /// </summary>
    private static BackendClient Backend(FakeServer server) => new(new HttpClient(server), Options, _ => ValueTask.FromResult("account-token"));

    /// <summary>
    /// Opening a session answers with a 120-second ceiling, and every heartbeat reports 65 elapsed
    /// seconds; with these numbers 120 - 65 = 55 leaves less than a minute, which is what turns
    /// Check to Warn. Any other path is a 404.
    /// </summary>
    private static HttpResponseMessage Sessions(HttpRequestMessage request) => request.RequestUri!.AbsolutePath switch
    {
        "/v1/sessions" => FakeServer.Json($$"""{"sessionId": "{{SessionId}}", "maxSeconds": 120}"""),
        var p when p.EndsWith("/heartbeat") => FakeServer.Json("""{"elapsedSeconds": 65}"""),
        var p when p.EndsWith("/end") => FakeServer.Json("""{"billedSeconds": 60, "remainingSeconds": 3000, "alreadyEnded": false}"""),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    };

    [Fact]
    public async Task A_recordings_usage_session_is_opened_warned_reached_and_ended_with_its_seconds()
    {
        var server = new FakeServer((request, _) => Sessions(request));
        // A 20 ms heartbeat lets the first beat land within the polling loop below instead of
        // after a minute.
        await using var meter = await UsageMeter.OpenAsync(Backend(server), UsageKind.Live, _marker, TimeSpan.FromMilliseconds(20));

        Assert.Equal(new UsageSessionInfo(SessionId, 120), meter.Session);
        // The open request carries the usage kind in its JSON body.
        Assert.Equal("""{"kind":"live"}""", server.Seen[0].Body);
        // 30 s against a 120 s ceiling leaves 90 s, at least 60, so no step is crossed.
        Assert.Equal(LimitStep.None, meter.Check(TimeSpan.FromSeconds(30)));
        // OpenAsync wrote the note with 0 seconds; this polls, for up to about 2 s, until the
        // heartbeat rewrites it with the server's 65.
        for (var i = 0; i < 200 && _marker.Read()?.Seconds != 65; i++) await Task.Delay(10);
        Assert.Equal(new OpenSessionNote(SessionId, 65), _marker.Read());

        // The server's 65 s count, not the 30 s recorded, leaves less than a minute.
        Assert.Equal(LimitStep.Warn, meter.Check(TimeSpan.FromSeconds(30)));
        // The count is still max(65, 31) = 65, so the step is still Warn; it is not above the step
        // already reported, so Check gives None.
        Assert.Equal(LimitStep.None, meter.Check(TimeSpan.FromSeconds(31)));
        Assert.False(meter.IsExhausted);
        // 120 reaches MaxSeconds, so Reached is reported once and IsExhausted turns true.
        Assert.Equal(LimitStep.Reached, meter.Check(TimeSpan.FromSeconds(120)));
        Assert.True(meter.IsExhausted);

        // Math.Round turns 119.6 into 120, which is the number the end request must carry.
        await meter.EndAsync(TimeSpan.FromSeconds(119.6));

        var (end, body) = server.Seen.Last();
        Assert.Equal($"/v1/sessions/{SessionId}/end", end.RequestUri!.AbsolutePath);
        Assert.Equal("""{"seconds":120}""", body);
        // A successful end clears the note, so nothing is left for the next start.
        Assert.Null(_marker.Read());
    }

    [Fact]
    public async Task A_session_left_open_is_noted_and_settled_as_abandoned_at_the_next_start()
    {
        // While this is false, only the open request is answered and every later call throws, so
        // the end request fails as if the network were down.
        var reachable = false;
        var server = new FakeServer((request, _) => reachable || request.RequestUri!.AbsolutePath == "/v1/sessions"
            ? Sessions(request) : throw new HttpRequestException("sem rede"));
        var meter = await UsageMeter.OpenAsync(Backend(server), UsageKind.Translate, _marker);
        // EndAsync must absorb the failure and rewrite the note with the 42 seconds it was given.
        await meter.EndAsync(TimeSpan.FromSeconds(42));
        // Disposing stops the heartbeat and releases the token source; the note stays on disk for
        // the next run.
        await meter.DisposeAsync();
        Assert.Equal(new OpenSessionNote(SessionId, 42), _marker.Read());

        reachable = true;
        // Recovery reads the note, ends that session as abandoned with its noted seconds, and
        // clears the note.
        await UsageMeter.RecoverAsync(Backend(server), _marker);

        var (end, body) = server.Seen.Last();
        Assert.Equal($"/v1/sessions/{SessionId}/end", end.RequestUri!.AbsolutePath);
        Assert.Equal("""{"seconds":42,"abandoned":true}""", body);
        Assert.Null(_marker.Read());
        // A second recovery finds no note and must send nothing.
        var seen = server.Seen.Count;
        await UsageMeter.RecoverAsync(Backend(server), _marker);
        Assert.Equal(seen, server.Seen.Count);
    }

    [Fact]
    public async Task Nobody_signed_in_asks_for_a_sign_in_before_any_request()
    {
        // Any request at all throws, so the test proves that the sign-in check happens before the
        // network is touched.
        var server = new FakeServer((_, _) => throw new InvalidOperationException("no request expected"));
        var tokens = new BackendTokenProvider(Options, _app.Paths.Auth, new HttpClient(server));
        var changed = 0;
        tokens.Changed += () => changed++;

        var backend = new BackendClient(new HttpClient(server), Options, tokens.GetTokenAsync);
        // The client asks the provider for a token first; with no saved session, that request
        // fails with the sign-in exception instead of being sent.
        await Assert.ThrowsAsync<BackendSignInRequiredException>(() => backend.GetMeAsync());

        Assert.True(tokens.NeedsSignIn);
        Assert.Null(tokens.Account);
        // Changed is raised exactly once, when the provider switches to needing a sign-in.
        Assert.Equal(1, changed);
        Assert.Empty(server.Seen);
    }

    /// <summary>
    /// Builds an ID-token-shaped string with a fixed first part, a payload, and a dummy signature.
    /// The payload is the claims JSON with an email and a name, base64url-encoded: padding trimmed,
    /// + and / swapped for - and _.
    /// </summary>
    private static string IdToken(string email, string name) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject { ["email"] = email, ["name"] = name }.ToJsonString()))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    [Fact]
    public async Task The_email_sign_in_trades_the_code_for_tokens_and_renews_them()
    {
        var server = new FakeServer((request, body) =>
        {
            // The auth routes post form-encoded bodies, so each pair is split on = and unescaped,
            // with + read as a space.
            var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
            // Routes by path and grant type. Only code 123456 with continuation c2 yields tokens;
            // the first access token expires in 60 s, and a refresh with rt1 yields at2. Any other
            // code gets the invalid-code error.
            return (request.RequestUri!.AbsolutePath, form.GetValueOrDefault("grant_type")) switch
            {
                ("/contoso.onmicrosoft.com/oauth2/v2.0/initiate", _) => FakeServer.Json("""{"continuation_token": "c1"}"""),
                ("/contoso.onmicrosoft.com/oauth2/v2.0/challenge", _) => FakeServer.Json("""{"continuation_token": "c2", "challenge_type": "oob", "challenge_target_label": "a***@exemplo.com", "code_length": 6}"""),
                ("/contoso.onmicrosoft.com/oauth2/v2.0/token", "oob") when form["oob"] == "123456" && form["continuation_token"] == "c2" =>
                    FakeServer.Json($$"""{"access_token": "at1", "expires_in": 60, "refresh_token": "rt1", "id_token": "{{IdToken("ana@exemplo.com", "Ana")}}"}"""),
                ("/contoso.onmicrosoft.com/oauth2/v2.0/token", "oob") => FakeServer.Json("""{"error": "invalid_grant", "suberror": "invalid_oob_value"}""", HttpStatusCode.BadRequest),
                ("/contoso.onmicrosoft.com/oauth2/v2.0/token", "refresh_token") when form["refresh_token"] == "rt1" =>
                    FakeServer.Json("""{"access_token": "at2", "expires_in": 3600}"""),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            };
        });
        var tokens = new BackendTokenProvider(Options, _app.Paths.Auth, new HttpClient(server));

        // The address is trimmed before use; the masked target and the code length come from the
        // challenge answer.
        var sent = await tokens.SendEmailCodeAsync(" ana@exemplo.com ");
        Assert.Equal(("ana@exemplo.com", false, "a***@exemplo.com", 6), (sent.Email, sent.NewAccount, sent.MaskedTarget, sent.CodeLength));
        var wrong = await Assert.ThrowsAsync<EmailSignInException>(() => tokens.VerifyEmailCodeAsync(sent, "654321"));
        // The invalid-code error reaches the caller as this user-facing message.
        Assert.Equal("Código incorreto. Confira e tente de novo.", wrong.Message);

        // The code is typed with a space and still matches 123456. The task is left unawaited so
        // each platform branch can observe its own outcome.
        var verify = tokens.VerifyEmailCodeAsync(sent, "123 456");
        if (!OperatingSystem.IsWindows())
        {
            // The session is saved behind DPAPI, which runs on Windows only: here the sign-in stops there.
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => verify);
            Assert.Null(tokens.Account);
            return;
        }
        await verify;
        // The account comes from the ID token's email claim and the display name from its name
        // claim.
        Assert.Equal(("ana@exemplo.com", "Ana", "e-mail", false), (tokens.Account, tokens.DisplayName, tokens.SignInMethod, tokens.NeedsSignIn));

        // The first token ends within a minute, so the next request renews it, keeping the refresh token.
        Assert.Equal("at2", await tokens.GetTokenAsync());
        // A fresh provider over the same auth folder also gets at2, either from the saved token or
        // by renewing with the kept refresh token; either way, the session survives on disk.
        Assert.Equal("at2", await new BackendTokenProvider(Options, _app.Paths.Auth, new HttpClient(server)).GetTokenAsync());
    }
}
