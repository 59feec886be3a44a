using ScreenRecording.Metadata;
using Slicinator.Core;
using Slicinator.Models;

namespace Slicinator.Tests;

/// <summary>
/// The rules behind the window's step bar, texts and import, which run without a window.
/// </summary>
public sealed class WindowRulesTests
{
    [Fact]
    public void StepsOpenOnlyOnceTheirInputExists()
    {
        // Analyze needs a recording and Export needs steps; steps before the current one are
        // Complete.
        Assert.Equal(StepState.Disabled, WorkflowSteps.GetState(WorkflowStep.Analyze, WorkflowStep.Record, hasRecording: false, hasSteps: false));
        Assert.Equal(StepState.Available, WorkflowSteps.GetState(WorkflowStep.Analyze, WorkflowStep.Record, hasRecording: true, hasSteps: false));
        Assert.Equal(StepState.Disabled, WorkflowSteps.GetState(WorkflowStep.Export, WorkflowStep.Record, hasRecording: true, hasSteps: false));
        Assert.Equal(StepState.Complete, WorkflowSteps.GetState(WorkflowStep.Record, WorkflowStep.Edit, hasRecording: true, hasSteps: true));
        Assert.Equal(StepState.Active, WorkflowSteps.GetState(WorkflowStep.Edit, WorkflowStep.Edit, hasRecording: true, hasSteps: true));
    }

    [Fact]
    public void StepLabelNamesItsFirstInteractionAndTheStartOfItsNote()
    {
        var step = new VideoSegment(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5.5));
        var interactions = new[]
        {
            new RecordedInteraction(TimeSpan.FromSeconds(1), "Right click", 0, 0),
            new RecordedInteraction(TimeSpan.FromSeconds(3), "Left click", 0, 0)
        };
        var notes = new[] { new ScreenRecordingSlideNote { SlideNumber = 2, NotesText = "Open the File menu and pick Save as" } };

        // Index 1 is shown as step 2 and picks up the note with SlideNumber 2. The click at 3 s is
        // the first inside 2–5.5 s, and the note is cut short with an ellipsis.
        Assert.Equal("2 · 0:02.0 – 0:05.5 · Left click · Open the File menu and pick…", DisplayText.StepLabel(1, step, interactions, notes));
        // 12,900,000 bytes / 1,048,576 ≈ 12.3 MB; 62 s shows as 1:02.
        Assert.Equal("1920 × 1080 · 1:02 · 12.3 MB", DisplayText.FileDetails(1920, 1080, TimeSpan.FromSeconds(62), 12_900_000));
        Assert.Equal("1 step", DisplayText.Count(1, "step"));
    }

    [Fact]
    public void ImportTakesExactlyOneVideoFile()
    {
        // The extension check ignores case, and more than one file gives null.
        Assert.Equal("a.MKV", VideoFileTypes.GetSingleVideo(new[] { "a.MKV" }));
        Assert.Null(VideoFileTypes.GetSingleVideo(new[] { "a.mp4", "b.mp4" }));
        Assert.Null(VideoFileTypes.GetSingleVideo(new[] { "notes.txt" }));
    }
}
