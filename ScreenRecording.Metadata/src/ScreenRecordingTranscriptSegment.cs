namespace ScreenRecording.Metadata;

/// <summary>
/// The narration transcribed for one slide, with the time span of the step it was cut from.
/// </summary>
public sealed record ScreenRecordingTranscriptSegment
{
    public int SlideNumber { get; init; }
    public long StartMs { get; init; }
    public long EndMs { get; init; }
    public string Text { get; init; } = string.Empty;
    public string? Provider { get; init; }
    public string? Model { get; init; }
}
