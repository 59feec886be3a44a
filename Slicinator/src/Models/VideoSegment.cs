namespace Slicinator.Models;

/// <summary>
/// One step of a recording, which becomes one slide.
/// </summary>
public sealed record VideoSegment(TimeSpan Start, TimeSpan End);
