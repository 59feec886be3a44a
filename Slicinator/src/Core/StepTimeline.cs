using ScreenRecording.Metadata;
using Slicinator.Models;

namespace Slicinator.Core;

/// <summary>
/// The Edit step's rules for changing the list of steps, kept apart from the window so they can be
/// tested. Each edit returns a new list; one that cannot apply returns the list unchanged.
/// </summary>
public static class StepTimeline
{
    /// <summary>
    /// A split closer than this to either end of a step would leave a step too short to watch.
    /// </summary>
    public static readonly TimeSpan MinimumSplitDistance = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// A moved boundary stays this far inside its neighbours, so no step shrinks to nothing.
    /// </summary>
    public static readonly TimeSpan BoundaryMargin = TimeSpan.FromSeconds(0.1);

    public static IReadOnlyList<VideoSegment> Split(IReadOnlyList<VideoSegment> steps, TimeSpan at)
    {
        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            if (at - step.Start >= MinimumSplitDistance && step.End - at >= MinimumSplitDistance)
            {
                return Replace(steps, index, index, new VideoSegment(step.Start, at), new VideoSegment(at, step.End));
            }
        }

        return steps;
    }

    public static IReadOnlyList<VideoSegment> JoinWithPrevious(IReadOnlyList<VideoSegment> steps, int index)
    {
        return index >= 1 && index < steps.Count ? Merge(steps, index - 1, index) : steps;
    }

    /// <summary>
    /// One step from the first's start to the last's end, in place of first to last.
    /// </summary>
    public static IReadOnlyList<VideoSegment> Merge(IReadOnlyList<VideoSegment> steps, int first, int last)
    {
        if (first < 0 || last >= steps.Count || first >= last)
        {
            return steps;
        }

        return Replace(steps, first, last, new VideoSegment(steps[first].Start, steps[last].End));
    }

    public static IReadOnlyList<VideoSegment> Delete(IReadOnlyList<VideoSegment> steps, IEnumerable<int> indexes)
    {
        var removed = indexes.Where(index => index >= 0 && index < steps.Count).ToHashSet();
        return removed.Count == 0 ? steps : steps.Where((_, index) => !removed.Contains(index)).ToArray();
    }

    /// <summary>
    /// Moves the start of step index, and the end of the step before when the two meet, keeping
    /// it a margin inside both.
    /// </summary>
    public static IReadOnlyList<VideoSegment> MoveBoundary(IReadOnlyList<VideoSegment> steps, int index, TimeSpan to)
    {
        if (index < 0 || index >= steps.Count)
        {
            return steps;
        }

        var step = steps[index];
        var previous = index > 0 ? steps[index - 1] : null;
        var joined = previous is not null && previous.End == step.Start;
        var lower = previous is null ? TimeSpan.Zero : joined ? previous.Start + BoundaryMargin : previous.End;
        var upper = step.End - BoundaryMargin;
        if (lower > upper)
        {
            return steps;
        }

        var start = to < lower ? lower : to > upper ? upper : to;
        var moved = new VideoSegment(start, step.End);
        return joined
            ? Replace(steps, index - 1, index, previous! with { End = start }, moved)
            : Replace(steps, index, index, moved);
    }

    /// <summary>
    /// Notes are matched to slides by number, so after the steps change each note moves to the
    /// step that holds the middle of its own span and takes that step's number and times. Notes
    /// that land on one step are joined in order; a note whose middle is in no step is dropped.
    /// </summary>
    public static IReadOnlyList<ScreenRecordingSlideNote> MatchNotes(IReadOnlyList<VideoSegment> steps, IReadOnlyList<ScreenRecordingSlideNote> notes)
    {
        return notes
            .GroupBy(note => HoldingStep(steps, TimeSpan.FromMilliseconds((note.StartMs + note.EndMs) / 2.0)))
            .Where(group => group.Key >= 0)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var held = group.OrderBy(note => note.StartMs).ToArray();
                return held[0] with
                {
                    SlideNumber = group.Key + 1,
                    StartMs = (long)steps[group.Key].Start.TotalMilliseconds,
                    EndMs = (long)steps[group.Key].End.TotalMilliseconds,
                    NotesText = string.Join(" ", held.Select(note => note.NotesText)),
                    RawTranscript = string.Join(" ", held.Select(note => note.RawTranscript)),
                    UsedTranscriptFallback = held.Any(note => note.UsedTranscriptFallback)
                };
            })
            .ToArray();
    }

    private static int HoldingStep(IReadOnlyList<VideoSegment> steps, TimeSpan time)
    {
        for (var index = 0; index < steps.Count; index++)
        {
            if (time >= steps[index].Start && time <= steps[index].End)
            {
                return index;
            }
        }

        return -1;
    }

    private static IReadOnlyList<VideoSegment> Replace(IReadOnlyList<VideoSegment> steps, int first, int last, params VideoSegment[] replacement)
    {
        return steps.Take(first).Concat(replacement).Concat(steps.Skip(last + 1)).ToArray();
    }
}
