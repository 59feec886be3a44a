/*
 * Top-level container that bundles the recording, optional audio, events, transcript and slide
 * notes under a schema name and version.
 */
namespace ScreenRecording.Metadata;

public sealed record ScreenRecordingMetadataEnvelope
{
    public string Schema { get; init; } = "com.myapp.screenrecording.metadata";
    public int Version { get; init; } = 1;
    /// <summary>
    /// Takes the current UTC time at construction unless the initializer sets it.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public ScreenRecordingMetadata Recording { get; init; } = new();
    public ScreenRecordingAudioMetadata? Audio { get; init; }
    /// <summary>
    /// Empty array by default, so readers need no null check unless null is assigned.
    /// </summary>
    public IReadOnlyList<ScreenRecordingEvent> Events { get; init; } = Array.Empty<ScreenRecordingEvent>();
    public IReadOnlyList<ScreenRecordingTranscriptSegment> Transcript { get; init; } = Array.Empty<ScreenRecordingTranscriptSegment>();
    public IReadOnlyList<ScreenRecordingSlideNote> SlideNotes { get; init; } = Array.Empty<ScreenRecordingSlideNote>();
}
