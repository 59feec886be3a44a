/*
 * Immutable record describing the audio track attached to a recording, filled through object
 * initializers.
 */
namespace ScreenRecording.Metadata;

public sealed record ScreenRecordingAudioMetadata
{
    public string FileName { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to wav when the initializer leaves it unset.
    /// </summary>
    public string Format { get; init; } = "wav";
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public long DurationMs { get; init; }
    public DateTimeOffset? RecordingStartedUtc { get; init; }
}
