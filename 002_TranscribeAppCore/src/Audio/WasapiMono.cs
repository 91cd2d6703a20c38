using NAudio.Wave;

namespace TranscribeApp.Core.Audio;

/// <summary>
/// WASAPI delivers what the device runs at, in the device's own channel layout. Convert to mono here, at the source, keeping
/// the device's rate. Mono downmix: the channel sum divided by at most two, limited with tanh when it leaves full scale.
/// </summary>
public static class WasapiMono
{
    public static float Downmix(float sum, int channels)
    {
        // Stereo is averaged, while mono is kept as is; more channels are still divided by two.
        var f = sum / Math.Min(channels, 2);
        return f > 1f || f < -1f ? MathF.Tanh(f) : f;   // more than two channels can exceed full scale
    }

    /// <summary>Converts a WASAPI buffer to mono at the device's own rate. Returns the number of mono frames (0 if unusable).</summary>
    public static int Convert(WaveFormat format, byte[] buffer, int bytes, ref float[] mono)
    {
        var c = format.Channels;
        // Shared-mode WASAPI's documented format is 32-bit IEEE float; some devices report it as WAVE_FORMAT_EXTENSIBLE
        // (NAudio WaveFormatEncoding.Extensible) with a 32-bit float subformat.
        if ((format.Encoding == WaveFormatEncoding.IeeeFloat
             || (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32))
            && format.BitsPerSample == 32)
        {
            // Four bytes per float sample: a 3840-byte stereo buffer yields 480 frames.
            int frames = bytes / 4 / c;
            if (mono.Length < frames) mono = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float sum = 0;
                for (int ch = 0; ch < c; ch++) sum += BitConverter.ToSingle(buffer, (i * c + ch) * 4);
                mono[i] = Downmix(sum, c);
            }
            return frames;
        }

        if (format.BitsPerSample == 16)
        {
            // Each 16-bit sample is scaled by 1/32768 into [-1, 1).
            int frames = bytes / 2 / c;
            if (mono.Length < frames) mono = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float sum = 0;
                // -32768 maps to exactly -1.
                for (int ch = 0; ch < c; ch++) sum += BitConverter.ToInt16(buffer, (i * c + ch) * 2) / 32768f;
                mono[i] = Downmix(sum, c);
            }
            return frames;
        }

        return 0;   // format nobody asked for: skip the buffer rather than emit garbage into the transcript
    }
}
