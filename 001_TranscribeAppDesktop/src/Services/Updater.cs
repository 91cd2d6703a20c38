namespace TranscribeApp.Desktop.Services;

using System;
using System.Threading.Tasks;
using TranscribeApp.Core;
using Velopack;
using Velopack.Sources;

/// <summary>
/// Atualização em segundo plano pela vitrine do aplicativo: baixa o que sair, e o
/// Velopack instala na próxima vez que o usuário fechar — aqui não fecha nada, então
/// usar o app não é interrompido nunca.
/// </summary>
public static class Updater
{
    /// <summary>
    /// Any failure is only logged; the app keeps running as it was.
    /// </summary>
    public static async Task CheckInBackgroundAsync()
    {
        try
        {
            var manager = new UpdateManager(new SimpleWebSource(Feed));
            // Returning before _manager is set leaves ApplyOnExit a no-op.
            if (!manager.IsInstalled) return; // rodando não-instalado: nada para atualizar

            _manager = manager;
            var update = await manager.CheckForUpdatesAsync();
            if (update is not null)
            {
                await manager.DownloadUpdatesAsync(update);
                AppLog.Write($"atualização {update.TargetFullRelease.Version} baixada; instala ao fechar o app");
            }
            // Read even when no new update was found, so a package already pending still installs
            // on exit.
            _pending = manager.UpdatePendingRestart;
        }
        catch (Exception e)
        {
            AppLog.Write("atualização: " + e.Message);
        }
    }

    /// <summary>
    /// Instala o que baixou em background, sem reabrir — quem abre é quem fechou.
    /// Velopack conhece o jeito de cada instalação (instalada na pasta dela ou no
    /// estado do fornecedor), então o app nunca adivinha o caminho.
    /// </summary>
    public static void ApplyOnExit()
    {
        // Does nothing unless the check ran and left a pending package.
        if (_manager is not { } manager || _pending is not { } pending) return;
        try
        {
            // Velopack waits for this process to exit, then installs silently without relaunching.
            manager.WaitExitThenApplyUpdates(pending, silent: true, restart: false);
            AppLog.Write($"atualização {pending.Version}: instalando ao fechar");
        }
        catch (Exception e) { AppLog.Write("atualização: " + e.Message); }
    }

    /// <summary>A mesma vitrine do instalador e da atualização.</summary>
    public const string Feed = "https://updates.example/releases";

    static UpdateManager? _manager;
    static VelopackAsset? _pending;
}
