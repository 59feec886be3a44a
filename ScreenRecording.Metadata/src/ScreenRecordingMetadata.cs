namespace ScreenRecording.Metadata;

public sealed record ScreenRecordingMetadata
{
    /// <summary>
    /// Width and Height stay zero unless set.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// A double, so non-integer frame rates can be stored.
    /// </summary>
    public double FrameRate { get; init; }

    /// <summary>
    /// Coordinates are expressed in the recorded video/frame pixel space.
    /// </summary>
    public string CoordinateSpace { get; init; } = "encoded-video-frame";

    public DateTimeOffset? RecordingStartedUtc { get; init; }
    public string? AppVersion { get; init; }
    public Dictionary<string, string>? Properties { get; init; }
}
