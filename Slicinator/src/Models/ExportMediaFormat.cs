namespace Slicinator.Models;

/// <summary>
/// The kind of clip each exported slide plays.
/// </summary>
public enum ExportMediaFormat
{
    AnimatedGif,
    Mp4
}
