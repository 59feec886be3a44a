namespace Slicinator.Models;

/// <summary>
/// What a recording captures: a whole display, a drawn region or one application window.
/// </summary>
public enum RecordingInputMode
{
    Display,
    CustomRegion,
    AppWindow
}
