using System.IO;
using NAudio.Wave;
using Slicinator.Models;

namespace Slicinator.Services;

/// <summary>
/// Cuts the narration WAV into one file a step, so each slide's narration is transcribed on its
/// own.
/// </summary>
public sealed class WavAudioSegmentExporter
{
    /// <summary>
    /// A step that is empty or starts at or after the end of the audio gets no file; the others
    /// keep their step's number, because callers map SlideNumber back to the step.
    /// </summary>
    public IReadOnlyList<WavAudioSegment> ExportSegments(
        string sourceAudioPath,
        IReadOnlyList<VideoSegment> segments,
        string outputDirectory,
        IProgress<string>? progress = null)
    {
        Directory.CreateDirectory(outputDirectory);
        var exported = new List<WavAudioSegment>();
        using var reader = new WaveFileReader(sourceAudioPath);
        var format = reader.WaveFormat;
        var bytesPerSecond = format.AverageBytesPerSecond;

        for (var index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            var startByte = AlignToBlock(segment.Start.TotalSeconds * bytesPerSecond, format.BlockAlign);
            var endByte = Math.Min(AlignToBlock(segment.End.TotalSeconds * bytesPerSecond, format.BlockAlign), reader.Length);
            if (segment.End <= segment.Start || startByte >= reader.Length || endByte <= startByte)
            {
                continue;
            }

            var slideNumber = index + 1;
            var outputPath = Path.Combine(outputDirectory, $"slide-{slideNumber:00}.wav");
            progress?.Report($"Cutting narration for slide {slideNumber}");
            reader.Position = startByte;
            using (var writer = new WaveFileWriter(outputPath, format))
            {
                var buffer = new byte[format.AverageBytesPerSecond];
                var remaining = endByte - startByte;
                while (remaining > 0)
                {
                    var read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read <= 0)
                    {
                        break;
                    }

                    writer.Write(buffer, 0, read);
                    remaining -= read;
                }
            }

            exported.Add(new WavAudioSegment(slideNumber, outputPath));
        }

        return exported;
    }

    /// <summary>
    /// Positions must fall on whole sample frames, or every later sample is read out of step.
    /// </summary>
    private static long AlignToBlock(double bytes, int blockAlign)
    {
        var position = (long)Math.Round(bytes);
        return position - position % blockAlign;
    }
}
