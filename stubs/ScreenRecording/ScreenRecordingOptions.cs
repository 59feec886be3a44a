// Stand-in for the screen-recording library that the app names in `using ScreenRecording;`: that
// library is not part of this source, so this folder replaces the members the app calls.
namespace ScreenRecording;

/// <summary>
/// How a recording captures the cursor, click feedback and the microphone.
/// </summary>
public sealed record ScreenRecordingOptions(
    bool CaptureCursor,
    CursorCaptureSize CursorSize,
    bool ShowClickFlash,
    bool RecordMicrophoneAudio,
    int MicrophoneDeviceNumber);
