using ScreenRecording.Metadata;
using Slicinator.Core;
using Slicinator.Models;
using Slicinator.Services;

namespace Slicinator.Tests;

/// <summary>
/// As a class fixture the video is encoded once and shared by every test here.
/// </summary>
public sealed class VideoCoreTests(TestVideo video) : IClassFixture<TestVideo>, IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task ClicksAndShortcutsStartStepsWhileCloseClicksAndWheelTurnsDoNot()
    {
        var interactions = new[]
        {
            Interaction(2.0, "mouse.click"),
            Interaction(2.5, "mouse.click"),
            Interaction(3.0, "mouse.wheel"),
            Interaction(4.0, "keyboard.shortcut"),
            Interaction(5.5, "mouse.doubleClick")
        };
        var stages = new List<AnalysisStage>();

        var steps = await new RecordingAnalyzer().FindSegmentsAsync(video.Path, interactions, new SyncProgress<AnalysisStage>(stages));

        // The first step always starts at zero. The click at 2.5 s follows another by half a
        // second, and neither the wheel turn nor the double click starts a step.
        Assert.Equal(new[] { 0.0, 2.0, 4.0 }, steps.Select(step => step.Start.TotalSeconds));
        Assert.Equal(6.0, steps[^1].End.TotalSeconds, 1);
        // Every stage is reported exactly once, in declaration order.
        Assert.Equal(Enum.GetValues<AnalysisStage>(), stages);
    }

    [Fact]
    public async Task WithoutInteractionsTheColourChangesStartStepsAndEachGetsAThumbnail()
    {
        var analyzer = new RecordingAnalyzer();

        var steps = await analyzer.FindSegmentsAsync(video.Path, Array.Empty<RecordedInteraction>());
        var thumbnails = await analyzer.CreateThumbnailsAsync(video.Path, steps, _folder.File("thumbs"));

        Assert.Equal(3, steps.Count);
        // 0.3 s allows up to three frames of drift at 10 frames per second.
        Assert.Equal(2.0, steps[1].Start.TotalSeconds, 0.3);
        Assert.Equal(4.0, steps[2].Start.TotalSeconds, 0.3);
        Assert.Equal(3, thumbnails.Count);
        // Each thumbnail must begin with the PNG signature bytes.
        Assert.All(thumbnails, path => Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(path)[..4]));
    }

    [Theory]
    [InlineData(ExportMediaFormat.AnimatedGif, "gif", 0, "GIF8")]
    [InlineData(ExportMediaFormat.Mp4, "mp4", 4, "ftyp")]
    public async Task ExportWritesOneClipASlideAndAnIndexWithEncodedNotesAndThemeColour(
        ExportMediaFormat format, string extension, int signatureOffset, string signature)
    {
        var steps = new[]
        {
            new VideoSegment(TimeSpan.Zero, TimeSpan.FromSeconds(2)),
            new VideoSegment(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4))
        };
        // SlideNumber is one-based, so this note belongs to the second step.
        var notes = new[] { new ScreenRecordingSlideNote { SlideNumber = 2, NotesText = "Press <b>Save</b>" } };
        var preferences = RecordingPreferences.Default with
        {
            ExportMediaFormat = format,
            ExportTheme = ExportSlideTheme.Custom,
            CustomBackgroundColor = "#123456"
        };
        var output = _folder.File("slides");
        Directory.CreateDirectory(output);
        // A leftover slide from an earlier, longer export must be removed, not left beside the new
        // ones.
        File.WriteAllText(Path.Combine(output, "slide-03.gif"), "old");
        var done = new List<int>();

        var index = await new SlideDeckExporter().ExportAsync(video.Path, steps, notes, preferences, output, new SyncProgress<int>(done));

        var html = File.ReadAllText(index);
        Assert.Equal(2, html.Split("<section class=\"slide\"").Length - 1);
        Assert.Contains("Press &lt;b&gt;Save&lt;/b&gt;", html);
        Assert.Contains("background:#123456", html);
        Assert.Equal(new[] { 1, 2 }, done);
        Assert.False(File.Exists(Path.Combine(output, "slide-03.gif")));
        foreach (var slide in new[] { "slide-01", "slide-02" })
        {
            var bytes = File.ReadAllBytes(Path.Combine(output, $"{slide}.{extension}"));
            // A GIF starts with "GIF8"; an MP4 starts with a four-byte box size followed by
            // "ftyp".
            Assert.Equal(signature, System.Text.Encoding.ASCII.GetString(bytes, signatureOffset, 4));
        }
    }

    private static RecordedInteraction Interaction(double seconds, string type)
    {
        return new RecordedInteraction(TimeSpan.FromSeconds(seconds), type, 0, 0) { Type = type };
    }
}
