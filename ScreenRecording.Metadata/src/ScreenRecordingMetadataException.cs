/*
 * Dedicated exception type offering the usual empty, message, and message-plus-inner-exception
 * constructors that forward to Exception.
 */
namespace ScreenRecording.Metadata;

public sealed class ScreenRecordingMetadataException : Exception
{
    public ScreenRecordingMetadataException()
    {
    }

    public ScreenRecordingMetadataException(string message)
        : base(message)
    {
    }

    public ScreenRecordingMetadataException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
