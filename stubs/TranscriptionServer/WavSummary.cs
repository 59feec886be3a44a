// Part of the AI provider stand-in: describes a PCM WAV instead of transcribing speech.
using System.Globalization;

namespace TranscriptionServer;

internal static class WavSummary
{
    /// <summary>
    /// 16-bit samples quieter than this count as silence.
    /// </summary>
    private const int SilenceLevel = 64;

    public static string Describe(byte[] wav)
    {
        if (wav.Length < 12 || wav[0] != 'R' || wav[1] != 'I' || wav[2] != 'F' || wav[3] != 'F')
        {
            throw new InvalidOperationException("The uploaded file is not a WAV file.");
        }

        int channels = 0, sampleRate = 0, bitsPerSample = 0;
        var offset = 12;
        while (offset + 8 <= wav.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
            var size = BitConverter.ToInt32(wav, offset + 4);
            var data = offset + 8;
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(wav, data + 2);
                sampleRate = BitConverter.ToInt32(wav, data + 4);
                bitsPerSample = BitConverter.ToInt16(wav, data + 14);
            }
            else if (id == "data" && sampleRate > 0)
            {
                var length = Math.Min(size, wav.Length - data);
                var seconds = (double)length / (sampleRate * channels * (bitsPerSample / 8));
                var silent = IsSilent(wav.AsSpan(data, length), bitsPerSample);
                return string.Format(
                    CultureInfo.InvariantCulture,
                    silent ? "Silence lasting {0:0.0} seconds." : "Narration lasting {0:0.0} seconds.",
                    seconds);
            }

            offset = data + size + (size & 1);
        }

        throw new InvalidOperationException("The WAV file has no audio data.");
    }

    private static bool IsSilent(ReadOnlySpan<byte> samples, int bitsPerSample)
    {
        if (bitsPerSample == 8)
        {
            foreach (var sample in samples)
            {
                if (Math.Abs(sample - 128) > 0)
                {
                    return false;
                }
            }

            return true;
        }

        for (var index = 0; index + 1 < samples.Length; index += bitsPerSample / 8)
        {
            if (Math.Abs((int)BitConverter.ToInt16(samples[index..(index + 2)])) > SilenceLevel)
            {
                return false;
            }
        }

        return true;
    }
}
