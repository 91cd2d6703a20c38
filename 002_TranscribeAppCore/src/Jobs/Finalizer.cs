using TranscribeApp.Core.Audio;
using TranscribeApp.Core.Data;
using TranscribeApp.Core.Foundry;

namespace TranscribeApp.Core.Jobs;

/// <summary>Finaliza uma gravação: transcrição rápida até 1h50 de áudio; acima disso, diarização em porções do WAV.</summary>
public sealed class Finalizer(RecordingStore store, FoundryHttp foundry, AppPaths paths, Func<bool>? separateSpeakers = null)
{
    private readonly RecordingStore _store = store;
    private readonly FoundryHttp _foundry = foundry;
    private readonly AppPaths _paths = paths;
    private readonly Func<bool>? _separateSpeakers = separateSpeakers;

    /// <summary>
    /// Recordings up to 110 minutes use one fast transcription call. Longer ones, or a failed fast
    /// call, go through chunked diarization.
    /// </summary>
    static readonly TimeSpan FastLimit = TimeSpan.FromMinutes(110);

    /// <summary>recordingId, done, total — 1/1 no caminho rápido, N chunks no lento.</summary>
    public event Action<string, int, int>? Progress;

    public async Task RunAsync(string recordingId, CancellationToken ct)
    {
        RecordingDetail detail = _store.GetDetail(recordingId) ?? throw new InvalidOperationException("gravação não existe mais");
        _store.SetStatus(recordingId, RecordingStatus.Processing);
        Recording rec = detail.Recording;
        string wav = _paths.WorkingWav(recordingId);
        string audio = _paths.AudioFile(rec.AudioPath ?? throw new InvalidOperationException("gravação sem áudio"));

        IReadOnlyList<FinalSegment>? final = null;
        // A missing duration counts as zero, so it still tries the fast path. A missing compressed
        // file skips straight to diarization.
        if (TimeSpan.FromMilliseconds(rec.DurationMs ?? 0) <= FastLimit && File.Exists(audio))
        {
            try
            {
                Progress?.Invoke(recordingId, 0, 1);
                // Locales come from the translate spec when there is one. Otherwise the live
                // language is the single locale.
                IReadOnlyList<string> locales = RecordingStore.SpecOf(rec)?.SpokenLocales ?? [_foundry.Options.LiveLanguage];
                final = (await _foundry.FastTranscribeAsync(
                        await File.ReadAllBytesAsync(audio, ct), Path.GetFileName(audio), locales,
                        SpeechLiveTranscriber.Phrases(rec.Context), ct, _separateSpeakers?.Invoke() ?? true))
                    .Select(p => new FinalSegment(p.Speaker, p.StartMs, p.EndMs, p.Text,
                        // A API devolve a tag completa (ex.: "en-US"); a captura usa o código base.
                        // Copiar a tag crua vira um idioma que não existe na captura no rebuild do rascunho.
                        p.Locale is null ? null : Capture.Languages.ByCode(p.Locale).Code)).ToList();
                Progress?.Invoke(recordingId, 1, 1);
            }
            catch (FoundryException ex) when (!ex.Retryable) { final = null; }
        }
        if (final is null)
        {
            // The chunked path needs the working WAV. Without it, the whole compressed file is
            // diarized in one call with no voice references.
            final = File.Exists(wav)
                ? await FromWavAsync(recordingId, wav, ct)
                : (await _foundry.DiarizeAsync(await File.ReadAllBytesAsync(audio, ct), Path.GetFileName(audio), [], ct))
                    .Select(s => ToFinal(s)).ToList();
        }

        // The WAV is deleted only after the final transcript is stored. A failure before this
        // point leaves it for a retry.
        _store.ReplaceFinal(recordingId, final);
        if (File.Exists(wav)) File.Delete(wav);
    }

    /// <summary>
    /// WAV longo: divide em porções de até 14400 décimos de segundo, codifica cada uma em AAC e diariza.
    /// A primeira porção fornece as referências de voz; as demais sobem em paralelo.
    /// </summary>
    private async Task<IReadOnlyList<FinalSegment>> FromWavAsync(string recordingId, string wav, CancellationToken ct)
    {
        IReadOnlyList<(int Start, int End)> chunks = ChunkPlanner.Plan(AudioFiles.Energy100ms(wav), 14400, 300);
        Progress?.Invoke(recordingId, 0, chunks.Count);
        (int start, int end) = chunks[0];
        IReadOnlyList<DiarizedSegment> first = await _foundry.DiarizeAsync(
            await Task.Run(() => AudioFiles.EncodeAacSlice(wav, start * 1_600L, end * 1_600L, 24000), ct),
            "chunk-0.m4a", [], ct);
        Progress?.Invoke(recordingId, 1, chunks.Count);
        var all = new List<FinalSegment>(first.Select(s => ToFinal(s)));
        // A single chunk needs no cross-chunk speaker matching.
        if (chunks.Count == 1) return all;
        // References come only from chunk 0. Speakers first heard later cannot be matched back to
        // earlier chunks.
        IReadOnlyList<KnownSpeaker> known = PickReferences(wav, first);
        // Chunks finish in any order, hence Interlocked. Progress counts may be reported out of
        // order.
        int done = 1; // o chunk 0 já foi
        foreach (var batch in await Task.WhenAll(Enumerable.Range(1, chunks.Count - 1).Select(async i =>
        {
            (int chunkStart, int chunkEnd) = chunks[i];
            byte[] aac = await Task.Run(() => AudioFiles.EncodeAacSlice(wav, chunkStart * 1_600L, chunkEnd * 1_600L, 24000), ct);
            IReadOnlyList<DiarizedSegment> segs = await _foundry.DiarizeAsync(aac, $"chunk-{i}.m4a", known, ct);
            Progress?.Invoke(recordingId, Interlocked.Increment(ref done), chunks.Count);
            // The chunk start is in 100 ms frames. For example, frame 14400 gives an offset of
            // 1,440,000 ms.
            long offsetMs = chunkStart * 100L;
            var knownNames = known.Select(k => k.Name).ToHashSet();
            return segs.Select(s =>
            {
                // Speakers not matched to a reference get the 1-based chunk number as a prefix.
                // Chunk index 2's "A" becomes "3A", so it can't collide with the same label from
                // another chunk.
                DiarizedSegment named = knownNames.Contains(s.Speaker) ? s : s with { Speaker = $"{i + 1}{s.Speaker}" };
                return ToFinal(named, offsetMs);
            }).ToList();
        }))) all.AddRange(batch);
        return all;
    }

    /// <summary>
    /// Referências de voz da primeira porção: para cada um dos até 4 falantes com mais fala,
    /// o maior turno entre 3 e 9 segundos.
    /// </summary>
    private static IReadOnlyList<KnownSpeaker> PickReferences(string wav, IReadOnlyList<DiarizedSegment> first)
    {
        // Times are in seconds. Speakers are ranked only by their 3–9 s turns, so someone who
        // speaks only in long or short turns gets no reference.
        return first
            .Where(s => s.End - s.Start is >= 3 and <= 9)
            .GroupBy(s => s.Speaker)
            .OrderByDescending(g => g.Sum(s => s.End - s.Start))
            .Select(g => g.OrderByDescending(s => s.End - s.Start).First())
            .Take(4)
            .Select(s => new KnownSpeaker(s.Speaker,
                AudioFiles.WavSlice(wav, (long)(s.Start * AudioPipeline.Rate), (long)(s.End * AudioPipeline.Rate))))
            .ToList();
    }

    /// <summary>
    /// Seconds become milliseconds plus the chunk offset. The locale is left null because
    /// diarization gives none.
    /// </summary>
    static FinalSegment ToFinal(DiarizedSegment s, long offsetMs = 0) =>
        new(s.Speaker, offsetMs + (long)(s.Start * 1000), offsetMs + (long)(s.End * 1000), s.Text, null);
}
