// Stand-in for the screen-recording library that the app names in `using ScreenRecording;`.
namespace ScreenRecording;

/// <summary>
/// Large draws the cursor at twice its size, so it stays visible in a scaled-down video.
/// </summary>
public enum CursorCaptureSize
{
    Normal,
    Large
}
