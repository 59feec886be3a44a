namespace ScreenRecording.Metadata;

/// <summary>
/// The speaker notes of one slide. RawTranscript keeps the text the notes were made from.
/// </summary>
public sealed record ScreenRecordingSlideNote
{
    public int SlideNumber { get; init; }
    public long StartMs { get; init; }
    public long EndMs { get; init; }
    public string NotesText { get; init; } = string.Empty;
    public string RawTranscript { get; init; } = string.Empty;
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public bool UsedTranscriptFallback { get; init; }
}
