// Stand-in for the screen-recording library that the app names in `using ScreenRecording;`.
namespace ScreenRecording;

/// <summary>
/// One captured frame as 32-bit BGRA pixels, top row first, for a live preview.
/// </summary>
public sealed record ScreenRecorderFrame(byte[] Bgra, int Width, int Height);
