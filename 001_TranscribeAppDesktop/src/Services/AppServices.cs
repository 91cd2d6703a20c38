using System.IO;
using System.Net.Http;
using TranscribeApp.Core;
using TranscribeApp.Core.Backend;
using TranscribeApp.Core.Data;
using TranscribeApp.Core.Foundry;
using TranscribeApp.Core.Jobs;

namespace TranscribeApp.Desktop.Services;

public sealed class AppServices : IAsyncDisposable
{
    public AppServices()
    {
        Paths = new AppPaths();
        // The log folder is set first so that opening the database and migrating are already
        // logged.
        AppLog.Folder = Path.Combine(Paths.Root, "logs");
        AppLog.Write("app aberto");
        Database = new Database(Paths.Database);
        Database.Migrate();

        Store = new RecordingStore(Database);
        Queue = new JobQueue(Database);
        Settings = new SettingsStore(Database);
        Options = new FoundryOptions();
        Tokens = new TokenProvider(Options, Paths.Auth);
        BackendOptions = BackendOptions.Load(Paths.Root);
        UsageMarker = new OpenSessionMarker(Path.Combine(Paths.Root, OpenSessionMarker.FileName));

        // Por quem a transcrição paga, se há uma conta Voxtra.
        if (BackendOptions.Enabled)
        {
            // Com conta, o login passa pelo servidor local.
            BackendTokens = new BackendTokenProvider(BackendOptions, Paths.Auth);
            LocalServer = new LocalServer(BackendOptions);
            Backend = new BackendClient(
                new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, BackendOptions, BackendTokens.GetTokenAsync);
            // Each token change rereads the account; the handler discards the task, so failures
            // only land in AccountProblem and the log.
            BackendTokens.Changed += () => _ = RefreshAccountAsync();
            Azure = new BackendAzureAccess(Backend, BackendOptions, BackendTokens.GetTokenAsync);
            // Em silêncio a conta muda: entrando de volta, o trabalho retido segue.
            BackendTokens.Changed += () =>
            {
                // Worker is assigned last in the constructor, so a token change before that finds
                // it null and is skipped.
                if (!BackendTokens.NeedsSignIn) Worker?.Kick();
            };
        }
        else
        {
            // Modo pessoal: cada usuário traz o próprio Azure e leva a própria conta.
            Azure = new PersonalAzureAccess(Options, Tokens);
        }

        Foundry = new FoundryHttp(Options, Azure);

        // The speaker setting is read through a delegate, so each finalize uses the current value,
        // not the one at startup.
        Finalizer = new Finalizer(Store, Foundry, Paths, () => Settings.Get(SettingsStore.SeparateSpeakers, true));
        Tags = new TagStore(Database);
        Worker = new JobWorker(Queue, Store, Finalizer, Foundry);
    }

    public BackendOptions BackendOptions { get; }
    public BackendClient? Backend { get; }
    public BackendTokenProvider? BackendTokens { get; }
    public OpenSessionMarker UsageMarker { get; }
    /// <summary>O servidor local, de pé já para o login que ele hospeda.</summary>
    public LocalServer? LocalServer { get; }

    /// <summary>Entrega as horas de uma sessão que caiu antes de fechar.</summary>
    public async Task RecoverUsageAsync()
    {
        if (Backend is null) return;
        // The local server is started before reaching the backend, because the login it hosts may
        // be needed.
        if (LocalServer is not null) await LocalServer.EnsureRunningAsync();
        try { await UsageMeter.RecoverAsync(Backend, UsageMarker); }
        catch (Exception ex) { AppLog.Write("recuperar horas: " + ex.Message); }
    }

    /// <summary>A conta de quem está aberto agora, ou nada. Quem ouve: a tela inicial.</summary>
    public BackendAccount? Account { get; private set; }
    /// <summary>Pede que se entre de novo na conta.</summary>
    public bool AccountNeedsSignIn { get; private set; }
    /// <summary>O que impediu ler a conta, para mostrar.</summary>
    public string? AccountProblem { get; private set; }
    public event Action? AccountChanged;

    /// <summary>Lê de novo a conta no servidor e avisa quem ouve.</summary>
    public async Task RefreshAccountAsync()
    {
        if (Backend is null) return;
        if (LocalServer is not null) await LocalServer.EnsureRunningAsync();
        try
        {
            Account = await Backend.GetMeAsync();
            AccountProblem = null;
            AccountNeedsSignIn = false;
        }
        catch (BackendException ex)
        {
            AppLog.Write($"conta: {ex.GetType().Name}: {ex.Message}");
            // Only sign-in and unauthorized errors ask for a new login; any other backend error is
            // shown as its message.
            AccountNeedsSignIn = ex is BackendSignInRequiredException or BackendUnauthorizedException;
            Account = null;
            AccountProblem = AccountNeedsSignIn ? "Entre na sua conta do Voxtra em Configurações." : ex.Message;
        }
        // Listeners are told on success and on handled failure alike; exceptions other than
        // BackendException skip this.
        AccountChanged?.Invoke();
    }
    public AppPaths Paths { get; }
    public Database Database { get; }
    public RecordingStore Store { get; }
    public JobQueue Queue { get; }
    public SettingsStore Settings { get; }
    public FoundryOptions Options { get; }
    public TokenProvider Tokens { get; }
    public IAzureAccess Azure { get; }
    public bool UsesBackend => Backend is not null;
    public FoundryHttp Foundry { get; }
    public Finalizer Finalizer { get; }
    public TagStore Tags { get; }
    public JobWorker Worker { get; }

    /// <summary>Tenta de novo uma gravação presa na finalização.</summary>
    public void RetryFinalize(string recordingId)
    {
        // Status goes back to queued before the job is enqueued, so the list shows it waiting
        // while the worker is kicked.
        Store.SetStatus(recordingId, RecordingStatus.Queued);
        Queue.Enqueue(JobKind.Finalize, recordingId);
        Worker.Kick();
    }

    public void DeleteRecording(string recordingId)
    {
        var audio = Store.Delete(recordingId);
        if (audio is not null) File.Delete(Paths.AudioFile(audio));
        // A pendência que tenha sobrado também se vai.
        File.Delete(Paths.WorkingWav(recordingId));
    }

    public ValueTask DisposeAsync() => Worker.DisposeAsync();
}
