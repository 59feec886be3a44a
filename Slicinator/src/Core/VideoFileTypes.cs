using System.IO;

namespace Slicinator.Core;

/// <summary>
/// The video files that Import takes, by the dialog or by a drop.
/// </summary>
public static class VideoFileTypes
{
    public static readonly string[] Extensions = { ".mp4", ".mov", ".mkv", ".avi", ".wmv", ".webm" };

    public static string DialogFilter => "Video files|" + string.Join(';', Extensions.Select(extension => "*" + extension));

    /// <summary>
    /// A drop is taken only when it is exactly one file of a known video type.
    /// </summary>
    public static string? GetSingleVideo(IReadOnlyList<string>? paths)
    {
        return paths is { Count: 1 } && Extensions.Contains(Path.GetExtension(paths[0]), StringComparer.OrdinalIgnoreCase)
            ? paths[0]
            : null;
    }
}
