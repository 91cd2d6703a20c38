/*
 * Runs JobWorker against a FakeServer that plays the backend's Foundry routes. Fast transcription
 * returns two phrases, and chat requests are told apart by text in their body: translation, title,
 * or otherwise an AI action. Saved prepares a recording the way a finished capture leaves it, with
 * a finalize job queued, and DrainAsync runs whatever is queued. The server's handler reads
 * _answer on every request, so a test can swap the answers partway through.
 */
using System.Net;
using TranscribeApp.Core.Backend;
using TranscribeApp.Core.Capture;
using TranscribeApp.Core.Data;
using TranscribeApp.Core.Foundry;
using TranscribeApp.Core.Jobs;

namespace TranscribeApp.Core.Tests;

/// <summary>The job worker over the backend's Foundry routes, played by a test server.</summary>
public sealed class ProcessingTests : IDisposable
{
    /// <summary>
    /// Two speakers; the second phrase starts at 1,600 ms and lasts 900 ms.
    /// </summary>
    private const string Phrases = """
        {"phrases": [
          {"speaker": 1, "offsetMilliseconds": 0, "durationMilliseconds": 1500, "text": "Bom dia, pessoal.", "locale": "pt-BR"},
          {"speaker": 2, "offsetMilliseconds": 1600, "durationMilliseconds": 900, "text": "Bom dia!", "locale": "pt-BR"}
        ]}
        """;

    private readonly TempApp _app = new();
    private readonly FakeServer _server;
    private Func<HttpRequestMessage, string, HttpResponseMessage> _answer;
    private readonly JobWorker _worker;

    public ProcessingTests()
    {
        _answer = Plays;
        _server = new FakeServer((request, body) => _answer(request, body));
        var options = new BackendOptions { Enabled = true, BaseUrl = "https://backend.test/api" };
        var backend = new BackendClient(new HttpClient(_server), options, _ => ValueTask.FromResult("account-token"));
        // Foundry calls go through the backend with the account token; both HTTP clients reach the
        // same test server.
        var foundry = new FoundryHttp(new FoundryOptions(), new BackendAzureAccess(backend, options, _ => ValueTask.FromResult("account-token")), new HttpClient(_server));
        _worker = new JobWorker(_app.Queue, _app.Store, new Finalizer(_app.Store, foundry, _app.Paths), foundry);
    }

    public void Dispose()
    {
        // The test class disposes synchronously, so this blocks until the worker has stopped.
        _worker.DisposeAsync().AsTask().Wait();
        _app.Dispose();
    }

    /// <summary>
    /// Wraps content in the choices[0].message.content shape of a chat completion.
    /// </summary>
    private static HttpResponseMessage Chat(string content) =>
        FakeServer.Json(new System.Text.Json.Nodes.JsonObject
        {
            ["choices"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
            {
                ["message"] = new System.Text.Json.Nodes.JsonObject { ["content"] = content },
            }),
        }.ToJsonString());

    private static HttpResponseMessage Plays(HttpRequestMessage request, string body)
    {
        // Every request must carry the account token, or the assertion fails inside the handler.
        Assert.Equal("Bearer account-token", request.Headers.Authorization?.ToString());
        return request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/foundry/fast-transcription" => FakeServer.Json(Phrases),
            "/api/v1/foundry/chat" when body.Contains("Trechos:") => Chat("""[{"i": 1, "lang": "en", "t": "Good morning, everyone."}, {"i": 2, "lang": "en", "t": "Good morning!"}]"""),
            "/api/v1/foundry/chat" when body.Contains("Sugira um t") => Chat("Bom dia da equipe"),
            "/api/v1/foundry/chat" => Chat("• Cumprimentos da equipe."),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        };
    }

    /// <summary>A recording saved the way a capture saves it, with its audio on disk and its finalize queued.</summary>
    private string Saved(TranslateSpec? spec = null)
    {
        // A spec makes it a translate recording; without one it is a transcribe recording.
        var r = _app.Store.CreateRecording(spec is null ? "transcribe" : "translate", "mic", "", spec);
        File.WriteAllBytes(_app.Paths.AudioFile(r.Id + ".m4a"), [0, 1, 2, 3]);
        _app.Store.AddLiveSegments(r.Id, ["bom dia pessoal"]);
        // Records the audio file name and a duration of 2,500 ms for the capture.
        _app.Store.CompleteCapture(r.Id, r.Id + ".m4a", 2_500, null);
        Assert.True(_app.Queue.Enqueue("finalize", r.Id));
        return r.Id;
    }

    [Fact]
    public async Task A_translator_recording_gets_its_final_transcript_speakers_title_and_translation()
    {
        var id = Saved(TranslateSpec.To("en", ["pt-BR"]));

        await _worker.DrainAsync();

        var detail = _app.Store.GetDetail(id)!;
        Assert.Equal(("ready", "Bom dia da equipe"), (detail.Recording.Status, detail.Recording.Title));
        Assert.Equal(["Bom dia, pessoal.", "Bom dia!"], detail.Segments.Select(s => s.Text));
        // The second phrase's span, 1,600 + 900 = 2,500 ms, is kept as its start and end.
        Assert.Equal([1_600L, 2_500L], new[] { detail.Segments[1].StartMs!.Value, detail.Segments[1].EndMs!.Value });
        Assert.Equal(["1", "2"], detail.Speakers.Select(s => s.Label).Order());
        // The phrase locale pt-BR is stored as pt.
        Assert.All(detail.Segments, s => Assert.Equal("pt", s.Language));
        Assert.Equal("Good morning!", detail.TranslationBySource[detail.Segments[1].Id].Text);
        Assert.All(_app.Queue.ForRecording(id), j => Assert.Equal("done", j.Status));
    }

    [Fact]
    public async Task A_translation_item_the_model_numbers_with_a_string_is_skipped_and_the_rest_kept()
    {
        var id = Saved(TranslateSpec.To("en", ["pt-BR"]));
        // The first item's index is a string, so only that item is dropped and the job still
        // completes.
        _answer = (request, body) => body.Contains("Trechos:")
            ? Chat("""[{"i": "1", "lang": "en", "t": "Good morning, everyone."}, {"i": 2, "lang": "en", "t": "Good morning!"}]""")
            : Plays(request, body);

        await _worker.DrainAsync();

        var detail = _app.Store.GetDetail(id)!;
        Assert.False(detail.TranslationBySource.ContainsKey(detail.Segments[0].Id));
        Assert.Equal("Good morning!", detail.TranslationBySource[detail.Segments[1].Id].Text);
        Assert.All(_app.Queue.ForRecording(id), j => Assert.Equal("done", j.Status));
    }

    [Fact]
    public async Task An_ai_action_is_answered_and_stored()
    {
        var id = Saved();
        await _worker.DrainAsync();

        var action = _worker.RequestAiAction(id, AiActionType.Summary);
        await _worker.DrainAsync();

        var stored = _app.Store.GetAiAction(action.Id)!;
        Assert.Equal(("done", "• Cumprimentos da equipe."), (stored.Status, stored.Output));
        // The last request seen is the action's chat; it pairs the summary instruction with the
        // final transcript.
        var (_, asked) = _server.Seen.Last();
        Assert.Contains("Resuma a conversa", asked);
        Assert.Contains("Bom dia, pessoal.", asked);
    }

    [Fact]
    public async Task A_retryable_failure_waits_its_backoff_and_a_permanent_one_fails_the_recording()
    {
        var id = Saved();
        // A 503 is treated as retryable.
        _answer = (_, _) => FakeServer.Json("""{"error": {"message": "ocupado"}}""", HttpStatusCode.ServiceUnavailable);
        var before = Time.NowMs;

        await _worker.DrainAsync();

        var job = Assert.Single(_app.Queue.ForRecording(id));
        Assert.Equal(("queued", 1L), (job.Status, job.Attempts));
        // The first retry is scheduled about 30 s after the failure.
        Assert.InRange(job.NextRunAt - before, 30_000, 35_000);
        Assert.Equal("queued", _app.Store.GetDetail(id)!.Recording.Status);

        var other = Saved();
        // A 400 is permanent; its error message becomes the recording's LastError.
        _answer = (_, _) => FakeServer.Json("""{"error": {"message": "Arquivo inválido."}}""", HttpStatusCode.BadRequest);
        await _worker.DrainAsync();

        Assert.Equal("failed", Assert.Single(_app.Queue.ForRecording(other)).Status);
        var recording = _app.Store.GetDetail(other)!.Recording;
        Assert.Equal(("failed", "Arquivo inválido."), (recording.Status, recording.LastError));
    }

    [Fact]
    public async Task Jobs_left_running_by_a_crash_are_handed_back_at_start()
    {
        var id = Saved();
        // Claiming the job without finishing it leaves it running, as a crash would.
        Assert.Equal("finalize", _app.Queue.ClaimNext()!.Kind);
        // This recording never completes its capture, like one cut off by a crash.
        var interrupted = _app.Store.CreateRecording("transcribe", "mic", "");

        _worker.Start();

        // Start must hand the claimed job back and finish it; this polls for up to about 5 s.
        for (var i = 0; i < 100 && _app.Store.GetDetail(id)!.Recording.Status != "ready"; i++)
            await Task.Delay(50);
        Assert.Equal("ready", _app.Store.GetDetail(id)!.Recording.Status);
        Assert.Equal("failed", _app.Store.GetDetail(interrupted.Id)!.Recording.Status);
    }
}
