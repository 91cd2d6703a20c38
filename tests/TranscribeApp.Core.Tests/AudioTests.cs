/*
 * Checks that the audio pipeline turns 48 kHz float input into a 16 kHz, 16-bit mono WAV with no
 * drift in length. Also checks that the chunk planner cuts at the quietest frame near each limit.
 * Files go into a per-test temp directory that Dispose deletes.
 */
using NAudio.Wave;
using TranscribeApp.Core.Audio;

namespace TranscribeApp.Core.Tests;

public sealed class AudioTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("transcribe-audio-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void The_pipeline_turns_48_kHz_input_into_a_16_kHz_wav_of_the_same_length()
    {
        var wav = Path.Combine(_dir, "work.wav");
        var pcm = 0L;
        using (var pipeline = new AudioPipeline(48_000, wav))
        {
            pipeline.Pcm16k += bytes => pcm += bytes.Length;
            // 500 frames is not a whole number of 16 kHz samples: the length must not drift.
            var seconds = Enumerable.Range(0, 480_000).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 48_000)).ToArray();
            for (var at = 0; at < seconds.Length; at += 500)
                pipeline.Push(seconds[at..(at + 500)], 500);
            pipeline.Close();
            // 10 s at 16 kHz is 160,000 samples; one sample of slack allows for rounding.
            Assert.InRange(pipeline.Duration.TotalSeconds * 16_000, 159_999, 160_000);
        }

        using var reader = new WaveFileReader(wav);
        Assert.Equal((16_000, 16, 1), (reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels));
        Assert.InRange(reader.SampleCount, 159_999, 160_000);
        // The bytes raised through Pcm16k must add up to exactly the WAV's data length.
        Assert.Equal(reader.Length, pcm);
        var energy = AudioFiles.Energy100ms(wav);
        Assert.Equal(100, energy.Length);
        // A sine of amplitude 0.5 has an RMS of about 0.354, so each 100 ms window after the first
        // reads about 0.35.
        Assert.All(energy.Skip(1), e => Assert.Equal(0.35, e, 0.02));
    }

    [Fact]
    public void Chunks_cover_the_recording_and_are_cut_at_the_quietest_frame_before_the_limit()
    {
        var energy = Enumerable.Repeat(1f, 250).ToArray();
        energy[90] = 0.2f;
        energy[95] = 0.1f;
        energy[50] = 0f; // outside the window: not a cut

        // With a 100-frame limit and a 20-frame window, the first cut lands on the lowest frame in
        // 80–99, which is 95. The window 175–194 is flat, so the next cut falls at 195, and the
        // remainder runs to 250.
        var chunks = ChunkPlanner.Plan(energy, 100, 20);

        Assert.Equal([(0, 95), (95, 195), (195, 250)], chunks);
        // Forty frames fit under the limit, so the whole recording is a single chunk.
        Assert.Equal([(0, 40)], ChunkPlanner.Plan(new float[40], 100, 20));
    }
}
