using NAudio.Wave;

namespace Slicinator.Tests;

/// <summary>
/// Writes a 16-bit mono 8 kHz WAV with a tone, so lengths are easy to check.
/// </summary>
public static class TestWav
{
    public static string Write(string path, TimeSpan length)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1));
        var samples = (int)(8000 * length.TotalSeconds);
        for (var i = 0; i < samples; i++)
        {
            writer.WriteSample((float)Math.Sin(i / 8.0) * 0.5f);
        }

        return path;
    }
}
