using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TranscribeApp.Core.Audio;

/// <summary>
/// Files made from a recording's working WAV: the saved AAC (through Media Foundation, on
/// Windows), slices of it for chunked diarization and voice references, and its energy curve.
/// </summary>
public static class AudioFiles
{
    /// <summary>The rate handed to the AAC encoder, which takes 44.1 or 48 kHz only.</summary>
    private const int AacRate = 48_000;

    public static void EncodeAac(string wav, string m4a, int bitrate = 64_000)
    {
        using var reader = new WaveFileReader(wav);
        MediaFoundationApi.Startup();
        MediaFoundationEncoder.EncodeToAac(ForAac(reader.ToSampleProvider()), m4a, bitrate);
    }

    /// <summary>The samples [start, end) of the WAV, encoded as the bytes of an .m4a file.</summary>
    public static byte[] EncodeAacSlice(string wav, long startSample, long endSample, int bitrate)
    {
        using var reader = new WaveFileReader(wav);
        var slice = Slice(reader, startSample, endSample);
        var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".m4a");
        try
        {
            MediaFoundationApi.Startup();
            MediaFoundationEncoder.EncodeToAac(ForAac(new RawSourceWaveStream(slice, reader.WaveFormat).ToSampleProvider()), temp, bitrate);
            return File.ReadAllBytes(temp);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>The samples [start, end) of the WAV as a WAV file in memory.</summary>
    public static byte[] WavSlice(string wav, long startSample, long endSample)
    {
        using var reader = new WaveFileReader(wav);
        var slice = Slice(reader, startSample, endSample);
        using var output = new MemoryStream();
        using (var writer = new WaveFileWriter(output, reader.WaveFormat))
            slice.CopyTo(writer);
        return output.ToArray();
    }

    /// <summary>The RMS level of every 100 ms frame of the WAV, the last one possibly shorter.</summary>
    public static float[] Energy100ms(string wav)
    {
        using var reader = new WaveFileReader(wav);
        var samples = reader.ToSampleProvider();
        var frame = new float[reader.WaveFormat.SampleRate / 10 * reader.WaveFormat.Channels];
        var levels = new List<float>();
        int read;
        while ((read = samples.Read(frame, 0, frame.Length)) > 0)
        {
            double sum = 0;
            for (var i = 0; i < read; i++) sum += frame[i] * frame[i];
            levels.Add((float)Math.Sqrt(sum / read));
        }
        return [.. levels];
    }

    private static MemoryStream Slice(WaveFileReader reader, long startSample, long endSample)
    {
        var block = reader.WaveFormat.BlockAlign;
        var start = Math.Clamp(startSample * block, 0, reader.Length);
        var end = Math.Clamp(endSample * block, start, reader.Length);
        reader.Position = start;
        var bytes = new byte[end - start];
        reader.ReadExactly(bytes);
        return new MemoryStream(bytes);
    }

    private static IWaveProvider ForAac(ISampleProvider samples) =>
        (samples.WaveFormat.SampleRate == AacRate ? samples : new WdlResamplingSampleProvider(samples, AacRate)).ToWaveProvider16();
}
