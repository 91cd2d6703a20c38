namespace TranscribeApp.Desktop.Services;

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TranscribeApp.Core.Backend;

/// <summary>
/// Servidor local do aplicativo.
///
/// Fica escondido na pasta do aplicativo e começa junto com ele, se já não estiver
/// no ar. Sem isso, um desenvolvedor — ou qualquer pessoa que desconfie de instalador
/// — fica preso: a transcrição é para todos e recusa pedido de conta.
/// </summary>
public sealed class LocalServer
{
    /// <summary>O servidor fica escondido dentro do aplicativo, numa pasta só dele.</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "TranscribeApp.Server");

    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The short timeout makes a dead port fail the health check quickly instead of stalling the
    /// caller.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };

    readonly BackendOptions _options;
    public LocalServer(BackendOptions options) => _options = options;

    static string Exe => Path.Combine(Folder, "TranscribeApp.Server.exe");

    Uri? LocalUri => Uri.TryCreate(_options.BaseUrl, UriKind.Absolute, out var uri) && uri.IsLoopback
        ? uri : null;

    /// <summary>Garante o servidor no ar. <c>false</c> se ele não está nem pode começar.</summary>
    public async Task<bool> EnsureRunningAsync(CancellationToken ct = default)
    {
        // If the feature is disabled or BaseUrl is not loopback, this counts as success: there is
        // nothing local to start, so callers go on.
        if (!_options.Enabled || LocalUri is not { } uri) return true;
        if (await HealthyAsync(uri, ct)) return true;
        if (!File.Exists(Exe)) return false;

        // Only one caller starts the server and waits at a time. The second check after the gate
        // catches a server that whoever held it already brought up.
        await _gate.WaitAsync(ct);
        try
        {
            if (await HealthyAsync(uri, ct)) return true;

            // Quem chama começa o mesmo ao mesmo tempo. Outro já subiu o que veio aqui.
            // The Process objects are only looked at, so their handles are released at once.
            var running = Process.GetProcessesByName("TranscribeApp.Server");
            foreach (var process in running) process.Dispose();
            if (running.Length == 0)
                Process.Start(new ProcessStartInfo(Exe, "--urls " + uri.GetLeftPart(UriPartial.Authority))
                {
                    WorkingDirectory = Folder,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Environment = { ["ASPNETCORE_ENVIRONMENT"] = "Development" },
                })?.Dispose();

            // Polls up to 30 times, 500 ms apart. That is about 15 s, plus up to 2 s per timed-out
            // check, before returning false.
            for (var i = 0; i < 30; i++)
            {
                await Task.Delay(500, ct);
                if (await HealthyAsync(uri, ct)) return true;
            }
            return false;
        }
        finally { _gate.Release(); }
    }

    async Task<bool> HealthyAsync(Uri baseUri, CancellationToken ct)
    {
        // A refused connection or a timeout means "not up yet". Other exceptions propagate.
        try { using var r = await _http.GetAsync(new Uri(baseUri, "/health"), ct); return r.IsSuccessStatusCode; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
    }
}
