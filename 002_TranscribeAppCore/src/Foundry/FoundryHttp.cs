using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace TranscribeApp.Core.Foundry;

/// <summary>
/// Sends requests to Azure Foundry using a credential injected by
/// <see cref="IAzureAccess"/>.
///
/// Request shapes:
///   chat        JSON body with "model", "messages" and "max_completion_tokens"
///   transcribe  multipart with the audio file and the model name
///   fast        multipart with the audio file and a JSON definition
/// </summary>
public sealed class FoundryHttp
{
    private readonly FoundryOptions _options;
    private readonly IAzureAccess _azure;
    private readonly HttpClient _http;

    public FoundryHttp(FoundryOptions options, IAzureAccess azure, HttpClient? http = null)
    {
        _options = options;
        _azure = azure;
        // Twenty minutes allows for long audio uploads and transcriptions. An injected client
        // keeps its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
    }

    public string ChatModel => _options.Chat;
    public FoundryOptions Options => _options;

    public async Task<string> ChatAsync(string system, string user, CancellationToken ct = default, string allowedScripts = "")
    {
        var best = await ChatOnceAsync(system, user, ct);
        // The reference text is the prompts plus allowedScripts, so callers can allow an alphabet
        // that appears in neither prompt by passing sample text for it.
        var bestAlien = ScriptGuard.AlienLetters(system + user + allowedScripts, best);
        // Up to two extra calls, three in all; the loop stops as soon as a reply scores zero. A
        // later reply replaces the kept one only when its count is strictly lower, so on a tie the
        // earlier reply stays.
        for (var retry = 0; retry < 2 && bestAlien > 0; retry++)
        {
            var next = await ChatOnceAsync(system, user, ct);
            var score = ScriptGuard.AlienLetters(system + user + allowedScripts, next);
            if (score < bestAlien)
            {
                best = next;
                bestAlien = score;
            }
        }
        return best;
    }

    private async Task<string> ChatOnceAsync(string system, string user, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["model"] = _options.Chat,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = system },
                new JsonObject { ["role"] = "user", ["content"] = user }),
            ["max_completion_tokens"] = 8000
        };
        var doc = await SendAsync(new FoundryCall.Chat(), new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);
        // Only the first choice is read; a missing path or an empty choices array is treated the
        // same as empty text.
        var text = (doc["choices"] as JsonArray)?.FirstOrDefault()?["message"]?["content"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(text))
            throw new FoundryException("O modelo respondeu vazio.", null, true);
        return text.Trim();
    }

    /// <summary>
    /// Diarization: the API returns timestamped segments with speaker labels.
    /// Up to 4 known speakers are sent as name + data:audio/wav base64 pairs.
    /// </summary>
    public async Task<IReadOnlyList<DiarizedSegment>> DiarizeAsync(
        byte[] audio, string fileName, IReadOnlyList<KnownSpeaker> known, CancellationToken ct = default)
    {
        using var form = AudioForm(audio, fileName, _options.Diarize);
        form.Add(new StringContent("diarized_json"), "response_format");
        form.Add(new StringContent("auto"), "chunking_strategy");
        // Only the first four known speakers are sent; any beyond that are ignored. Names and
        // clips are added in pairs, so the two arrays stay index-aligned.
        foreach (var k in known.Take(4))
        {
            form.Add(new StringContent(k.Name), "known_speaker_names[]");
            form.Add(new StringContent("data:audio/wav;base64," + Convert.ToBase64String(k.WavClip)), "known_speaker_references[]");
        }
        var doc = await SendAsync(new FoundryCall.Audio(_options.Diarize), form, ct);
        // A reply without a segments array yields an empty list rather than an error.
        var segments = doc["segments"] as JsonArray ?? new JsonArray();
        return segments
            .Select(s => new DiarizedSegment(
                s["speaker"]?.GetValue<string>() ?? "",
                s["start"]?.GetValue<double>() ?? 0,
                s["end"]?.GetValue<double>() ?? 0,
                (s["text"]?.GetValue<string>() ?? "").Trim()))
            .Where(s => s.Text.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Fast transcription via POST .../transcriptions:transcribe. Multipart with the audio
    /// file and a `definition` JSON part: locales, optional phraseList and diarization.
    /// Returns phrases with speaker label, millisecond timing and locale.
    /// </summary>
    public async Task<IReadOnlyList<FastPhrase>> FastTranscribeAsync(
        byte[] audio, string fileName,
        IReadOnlyList<string> locales, IReadOnlyList<string> phrases,
        CancellationToken ct = default,
        bool separateSpeakers = true)
    {
        var definition = new JsonObject
        {
            ["locales"] = new JsonArray(locales.Select(l => (JsonNode)l).ToArray()),
            ["diarization"] = new JsonObject { ["enabled"] = separateSpeakers, ["maxSpeakers"] = 10 }
        };
        // phraseList is left out entirely when there are no hint phrases.
        if (phrases.Count > 0)
            definition["phraseList"] = new JsonObject { ["phrases"] = new JsonArray(phrases.Select(p => (JsonNode)p).ToArray()) };

        var form = new MultipartFormDataContent();
        var audioPart = new ByteArrayContent(audio);
        audioPart.Headers.ContentType = new MediaTypeHeaderValue(
            fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? "audio/wav" : "audio/mp4");
        form.Add(audioPart, "audio", fileName);
        form.Add(new StringContent(definition.ToJsonString(), Encoding.UTF8, "application/json"), "definition");

        var doc = await SendAsync(new FoundryCall.FastTranscription(), form, ct);
        var arr = doc["phrases"] as JsonArray ?? new JsonArray();
        return arr
            .Select(p => new FastPhrase(
                p["speaker"]?.ToString() ?? "",
                p["offsetMilliseconds"]?.GetValue<long>() ?? 0,
                (p["offsetMilliseconds"]?.GetValue<long>() ?? 0) + (p["durationMilliseconds"]?.GetValue<long>() ?? 0),
                (p["text"]?.GetValue<string>() ?? "").Trim(),
                p["locale"]?.GetValue<string>()))
            .Where(p => p.Text.Length > 0)
            .ToList();
    }

    public async Task<string> TranscribeAsync(byte[] audio, string fileName, string? prompt, CancellationToken ct = default)
    {
        using var form = AudioForm(audio, fileName, _options.Transcribe);
        if (!string.IsNullOrWhiteSpace(prompt)) form.Add(new StringContent(prompt), "prompt");
        var doc = await SendAsync(new FoundryCall.Audio(_options.Transcribe), form, ct);
        return doc["text"]?.GetValue<string>()?.Trim() ?? "";
    }

    // --- internals ---

    private static MultipartFormDataContent AudioForm(byte[] audio, string fileName, string model)
    {
        var form = new MultipartFormDataContent();
        var part = new ByteArrayContent(audio);
        // The content type comes from the file extension only, case-insensitively; any extension
        // other than .wav or .mp3 is labelled audio/mp4.
        part.Headers.ContentType = new MediaTypeHeaderValue(
            fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? "audio/wav"
            : fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? "audio/mpeg"
            : "audio/mp4");
        form.Add(part, "file", fileName);
        form.Add(new StringContent(model), "model");
        return form;
    }

    private async Task<JsonNode> SendAsync(FoundryCall call, HttpContent content, CancellationToken ct)
    {
        // The request is built per call from the content, so the credential and endpoint come from
        // IAzureAccess and the HttpClient needs no base address or auth header.
        using var request = await _azure.RequestAsync(call, content, ct);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (HttpRequestException e)
        {
            throw new FoundryException("Sem conexão com o Azure.", null, true, e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new FoundryException("O Azure demorou demais para responder.", null, true, e);
        }
        using (response)
        {
            // The body is read before the status check so that a failed call can carry the
            // service's error text into the exception.
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                throw FoundryException.FromResponse(response.StatusCode, text);
            // A body of the JSON literal null parses to null and is reported as an empty reply,
            // like a blank body.
            return (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text))
                ?? throw new FoundryException("Resposta vazia do Azure.", null, true);
        }
    }
}

/// <summary>A diarized segment: who (label) said what and where in the audio.</summary>
public sealed record DiarizedSegment(string Speaker, double Start, double End, string Text);

/// <summary>A known speaker (name + WAV clip) sent as reference for diarization.</summary>
public sealed record KnownSpeaker(string Name, byte[] WavClip);

/// <summary>
/// A phrase from the fast transcription path: speaker label, text, millisecond
/// timing and locale.
/// </summary>
public sealed record FastPhrase(string Speaker, long StartMs, long EndMs, string Text, string? Locale);
