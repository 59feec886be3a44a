/*
 * Timestamped event record whose nullable members let each event carry only the data that applies
 * to it.
 */
namespace ScreenRecording.Metadata;

public sealed record ScreenRecordingEvent
{
    public string Type { get; init; } = string.Empty;
    public long TimeMs { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
    public string? Button { get; init; }
    public int? ClickCount { get; init; }
    /// <summary>
    /// Null means no key list was given.
    /// </summary>
    public IReadOnlyList<string>? Keys { get; init; }
    public Dictionary<string, string>? Properties { get; init; }
}
