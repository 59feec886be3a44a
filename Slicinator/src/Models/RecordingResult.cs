namespace Slicinator.Models;

/// <summary>
/// A finished recording: the video, what was clicked and typed, and the narration when one was
/// recorded.
/// </summary>
public sealed record RecordingResult(
    string VideoPath,
    IReadOnlyList<RecordedInteraction> Interactions,
    int Width,
    int Height,
    double FrameRate,
    DateTimeOffset? RecordingStartedUtc,
    RecordingAudioResult? Audio);
