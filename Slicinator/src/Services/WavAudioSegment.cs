namespace Slicinator.Services;

/// <summary>
/// One slide's part of the narration. SlideNumber is the 1-based index of the step it was cut
/// from.
/// </summary>
public sealed record WavAudioSegment(int SlideNumber, string AudioPath);
