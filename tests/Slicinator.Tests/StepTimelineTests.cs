using ScreenRecording.Metadata;
using Slicinator.Core;
using Slicinator.Models;

namespace Slicinator.Tests;

public sealed class StepTimelineTests
{
    /// <summary>
    /// Three steps meet at 2 s and 5 s and cover 0 to 8 s.
    /// </summary>
    private static readonly IReadOnlyList<VideoSegment> Steps = new[] { Step(0, 2), Step(2, 5), Step(5, 8) };

    [Fact]
    public void SplitInsideAStepMakesTwoThatMeetButNotNearItsEnds()
    {
        // 3 s lies inside the 2 to 5 s step and at least the margin from both of its ends, so the
        // step splits into two that meet at 3 s.
        Assert.Equal(new[] { Step(0, 2), Step(2, 3), Step(3, 5), Step(5, 8) }, StepTimeline.Split(Steps, Seconds(3)));
        // 4.7 s is only 0.3 s before that step's end, so nothing changes and the same list
        // instance comes back.
        Assert.Same(Steps, StepTimeline.Split(Steps, Seconds(4.7)));
        Assert.Same(Steps, StepTimeline.Split(Steps, Seconds(9)));
    }

    [Fact]
    public void MergeJoinAndDeleteGiveTheExpectedSteps()
    {
        // Merge takes both indexes inclusive, so 0 to 2 joins all three steps into 0 to 8 s.
        Assert.Equal(new[] { Step(0, 8) }, StepTimeline.Merge(Steps, 0, 2));
        Assert.Equal(new[] { Step(0, 5), Step(5, 8) }, StepTimeline.JoinWithPrevious(Steps, 1));
        // The first step has no previous step, so the list is returned unchanged.
        Assert.Same(Steps, StepTimeline.JoinWithPrevious(Steps, 0));
        Assert.Same(Steps, StepTimeline.Merge(Steps, 1, 1));
        // Deleting keeps the times of the steps left, so 2 to 5 s does not shift to zero; an index
        // out of range changes nothing.
        Assert.Equal(new[] { Step(2, 5) }, StepTimeline.Delete(Steps, new[] { 0, 2 }));
        Assert.Same(Steps, StepTimeline.Delete(Steps, new[] { 7 }));
    }

    [Fact]
    public void MovedBoundaryStaysInsideItsNeighbours()
    {
        Assert.Equal(new[] { Step(0, 3), Step(3, 5), Step(5, 8) }, StepTimeline.MoveBoundary(Steps, 1, Seconds(3)));
        // A target of -4 s is clamped so the first step keeps BoundaryMargin, and the two steps
        // still meet.
        var early = StepTimeline.MoveBoundary(Steps, 1, Seconds(-4));
        Assert.Equal(StepTimeline.BoundaryMargin, early[1].Start);
        Assert.Equal(early[1].Start, early[0].End);
        // A target of 20 s is clamped to BoundaryMargin before the 5 s end of step 1.
        Assert.Equal(Seconds(5) - StepTimeline.BoundaryMargin, StepTimeline.MoveBoundary(Steps, 1, Seconds(20))[1].Start);
    }

    [Fact]
    public void NotesFollowTheStepThatHoldsTheirMiddle()
    {
        // The note middles are 1.55 s, 4.65 s and 7.6 s.
        IReadOnlyList<VideoSegment> steps = new[] { Step(0, 3.1), Step(3.1, 6.2), Step(6.2, 9) };
        var notes = new[] { "A", "B", "C" }
            .Select((text, index) => new ScreenRecordingSlideNote { SlideNumber = index + 1, StartMs = (long)steps[index].Start.TotalMilliseconds, EndMs = (long)steps[index].End.TotalMilliseconds, NotesText = text })
            .ToArray();

        string[] Slides(IReadOnlyList<VideoSegment> edited) =>
            StepTimeline.MatchNotes(edited, notes).Select(note => $"{note.SlideNumber} {note.NotesText}").ToArray();

        // A's middle lies in no remaining step, so A is dropped and the slides are renumbered from
        // 1.
        Assert.Equal(new[] { "1 B", "2 C" }, Slides(StepTimeline.Delete(steps, new[] { 0 })));
        // The merged step, 0 to 6.2 s, holds the middles of A and B, whose texts are joined with a
        // space.
        Assert.Equal(new[] { "1 A B", "2 C" }, Slides(StepTimeline.Merge(steps, 0, 1)));
        // With the boundary at 3.5 s, A's middle stays in 0 to 3.5 s and B's in 3.5 to 6.2 s.
        Assert.Equal(new[] { "1 A", "2 B", "3 C" }, Slides(StepTimeline.MoveBoundary(steps, 1, Seconds(3.5))));
    }

    private static VideoSegment Step(double start, double end) => new(Seconds(start), Seconds(end));

    private static TimeSpan Seconds(double seconds) => TimeSpan.FromSeconds(seconds);
}
