namespace Slicinator.Models;

/// <summary>
/// The narration WAV written beside a recording.
/// </summary>
public sealed record RecordingAudioResult(
    string AudioPath,
    int SampleRate,
    int Channels,
    long DurationMs,
    DateTimeOffset? RecordingStartedUtc);
