namespace Slicinator.Core;

/// <summary>
/// What ffprobe reports of a video's first video stream.
/// </summary>
public sealed record VideoInfo(TimeSpan Duration, int Width, int Height, double FrameRate);
