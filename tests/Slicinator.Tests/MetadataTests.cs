using ScreenRecording.Metadata;
using Slicinator.Models;
using Slicinator.Services;

namespace Slicinator.Tests;

/// <summary>
/// Each test works in its own temporary folder, which is removed on Dispose.
/// </summary>
public sealed class MetadataTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void StoreRoundTripsAnEnvelopeAndRefusesOverwriteAndCorruptFiles()
    {
        var store = new ScreenRecordingMetadataStore();
        var video = _folder.File("demo.mp4");
        var envelope = new ScreenRecordingMetadataEnvelope
        {
            Recording = new ScreenRecordingMetadata { Width = 640, Height = 360, FrameRate = 30 },
            Events = new[] { new ScreenRecordingEvent { Type = "mouse.click", TimeMs = 1500, X = 10, Button = "left" } },
            SlideNotes = new[] { new ScreenRecordingSlideNote { SlideNumber = 1, NotesText = "Open the menu" } }
        };

        // The first write succeeds because no metadata file exists yet; the same call again must
        // throw.
        store.Write(video, envelope, overwrite: false);
        var read = store.Read(video)!;

        // The metadata path is the whole video file name plus ".metadata.json", so "demo.mp4"
        // gives "demo.mp4.metadata.json".
        Assert.Equal(_folder.File("demo.mp4.metadata.json"), ScreenRecordingMetadataStore.GetMetadataPath(video));
        // Properties, and on events also Keys, are set to null on both sides so only the other
        // fields are compared.
        Assert.Equal(envelope.Recording with { Properties = null }, read.Recording with { Properties = null });
        Assert.Equal(envelope.Events[0] with { Keys = null, Properties = null }, read.Events.Single());
        Assert.Equal(envelope.SlideNotes, read.SlideNotes);
        Assert.Equal(envelope.CreatedUtc, read.CreatedUtc);
        Assert.Throws<ScreenRecordingMetadataException>(() => store.Write(video, envelope, overwrite: false));

        // Unreadable JSON makes Read throw a ScreenRecordingMetadataException that wraps the
        // JsonException.
        File.WriteAllText(ScreenRecordingMetadataStore.GetMetadataPath(video), "{ not json");
        var error = Assert.Throws<ScreenRecordingMetadataException>(() => store.Read(video));
        Assert.IsAssignableFrom<System.Text.Json.JsonException>(error.InnerException);
    }

    [Fact]
    public async Task SavedRecordingLoadsBackWithInteractionsInTimeOrderAndItsAudio()
    {
        var service = new RecordingMetadataService();
        var video = _folder.File("demo.mp4");
        var audio = TestWav.Write(_folder.File("demo.wav"), TimeSpan.FromSeconds(1));
        var interactions = new[]
        {
            new RecordedInteraction(TimeSpan.FromSeconds(3), "Shortcut Ctrl+S", 300, 200) { Type = "keyboard.shortcut", Keys = new[] { "Ctrl", "S" } },
            new RecordedInteraction(TimeSpan.FromSeconds(1), "Left click", 120, 80) { Type = "mouse.click", X = 20, Y = 30, Button = "left" }
        };

        await service.SaveAsync(new RecordingResult(video, interactions, 640, 360, 30, DateTimeOffset.UtcNow,
            new RecordingAudioResult(audio, 8000, 1, 1000, null)));
        var details = service.LoadDetails(video);

        Assert.Equal(new[] { "Left click", "Shortcut Ctrl+S" }, details.Interactions.Select(i => i.Kind));
        // The screen position comes from the constructor arguments 120 and 80, not from X and Y.
        Assert.Equal((120, 80), (details.Interactions[0].ScreenX, details.Interactions[0].ScreenY));
        Assert.Equal(audio, details.AudioPath);

        var note = new ScreenRecordingSlideNote { SlideNumber = 1, NotesText = "Save the file" };
        // Saving notes must keep the interactions already stored.
        await service.SaveAiNotesAsync(video, Array.Empty<ScreenRecordingTranscriptSegment>(), new[] { note });
        var withNotes = service.LoadDetails(video);
        Assert.Equal(2, withNotes.Interactions.Count);
        Assert.Equal(note, withNotes.SlideNotes!.Single());

        // With a token cancelled before the call, the save throws and the stored interactions stay
        // loadable.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.SaveAiNotesAsync(
            video, Array.Empty<ScreenRecordingTranscriptSegment>(), Array.Empty<ScreenRecordingSlideNote>(), new CancellationToken(true)));
        Assert.Equal(2, service.LoadDetails(video).Interactions.Count);
    }

    [Fact]
    public void OlderSidecarFileIsReadThenRemovedByTheNextSave()
    {
        var service = new RecordingMetadataService();
        var video = _folder.File("old.mp4");
        // The older sidecar drops ".mp4" from the name and stores Time as an "hh:mm:ss" string.
        var sidecar = _folder.File("old.slicinator.json");
        File.WriteAllText(sidecar, """{ "Interactions": [ { "Time": "00:00:02", "Kind": "Left click", "ScreenX": 5, "ScreenY": 6 } ] }""");

        var interactions = service.LoadInteractions(video);
        Assert.Equal("Left click", interactions.Single().Kind);

        // Saving writes the new metadata file and deletes the old sidecar; the interaction still
        // loads back at 2 s.
        service.Save(video, interactions);
        Assert.False(File.Exists(sidecar));
        Assert.Equal(TimeSpan.FromSeconds(2), service.LoadInteractions(video).Single().Time);
    }
}
