// Stand-in for the screen-recording library that the app names in `using ScreenRecording;`.
namespace ScreenRecording;

/// <summary>
/// A finished recording. AudioPath is null, and the audio figures zero, when no microphone was
/// recorded.
/// </summary>
public sealed record ScreenRecorderResult(
    string VideoPath,
    int Width,
    int Height,
    double FrameRate,
    DateTimeOffset StartedUtc,
    string? AudioPath,
    int SampleRate,
    int Channels,
    long AudioDurationMs);
