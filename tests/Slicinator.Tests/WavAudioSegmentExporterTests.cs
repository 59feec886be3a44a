using NAudio.Wave;
using Slicinator.Models;
using Slicinator.Services;

namespace Slicinator.Tests;

public sealed class WavAudioSegmentExporterTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void EachPartHasItsSegmentsLengthAndPartsPastTheEndAreLeftOut()
    {
        // The source is 3 s long, so the 4–5 s segment lies wholly past its end and yields no
        // part.
        var source = TestWav.Write(_folder.File("narration.wav"), TimeSpan.FromSeconds(3));
        var segments = new[]
        {
            new VideoSegment(TimeSpan.Zero, TimeSpan.FromSeconds(1)),
            new VideoSegment(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(5)),
            new VideoSegment(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5))
        };
        var lines = new List<string>();

        var parts = new WavAudioSegmentExporter().ExportSegments(source, segments, _folder.File("parts"), new SyncProgress<string>(lines));

        // Slide numbers keep each segment's position (1 and 3) rather than being renumbered, and
        // one progress line is written per part.
        Assert.Equal(new[] { 1, 3 }, parts.Select(p => p.SlideNumber));
        Assert.Equal(2, lines.Count);
        Assert.Equal(1.0, Length(parts[0].AudioPath), 2);
        // The 1 s to 2.5 s segment gives 1.5 s.
        Assert.Equal(1.5, Length(parts[1].AudioPath), 2);
    }

    private static double Length(string path)
    {
        using var reader = new WaveFileReader(path);
        return reader.TotalTime.TotalSeconds;
    }
}
