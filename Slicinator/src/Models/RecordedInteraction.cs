namespace Slicinator.Models;

/// <summary>
/// One captured mouse or keyboard event. Time counts from the start of the recording; Kind is the
/// label shown to the user; ScreenX and ScreenY are screen pixels, while X and Y are the same point
/// in the video frame.
/// </summary>
public sealed record RecordedInteraction(TimeSpan Time, string Kind, int ScreenX, int ScreenY)
{
    public string Type { get; init; } = string.Empty;
    public double? X { get; init; }
    public double? Y { get; init; }
    public string? Button { get; init; }
    public int? ClickCount { get; init; }
    public IReadOnlyList<string>? Keys { get; init; }
    public Dictionary<string, string>? Properties { get; init; }
}
