/*
 * Gives tests throwaway app storage and a scripted HTTP handler. TempApp opens and migrates a
 * database under a unique temp folder, then builds the store and queue on it. Dispose removes that
 * folder. FakeServer logs each request with its body and returns whatever the test's callback
 * builds.
 */
using System.Net;
using System.Text;
using TranscribeApp.Core;
using TranscribeApp.Core.Data;

namespace TranscribeApp.Core.Tests;

/// <summary>The app's storage in a folder of its own, migrated, deleted afterwards.</summary>
public sealed class TempApp : IDisposable
{
    public TempApp()
    {
        // The "N" format is 32 hex digits without hyphens, so each instance gets a separate
        // folder.
        Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "transcribe-tests-" + Guid.NewGuid().ToString("N")));
        Db = new Database(Paths.Database);
        Migrated = Db.Migrate();
        Store = new RecordingStore(Db);
        Queue = new JobQueue(Db);
    }

    public AppPaths Paths { get; }
    public Database Db { get; }
    public int Migrated { get; }
    public RecordingStore Store { get; }
    public JobQueue Queue { get; }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open and block the recursive
        // delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Paths.Root, recursive: true);
    }
}

/// <summary>Plays a server: each request, with its body read, is answered by the test.</summary>
public sealed class FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request without content is logged with an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // List is not thread-safe, so the lock guards concurrent sends.
        lock (Seen) Seen.Add((request, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}
