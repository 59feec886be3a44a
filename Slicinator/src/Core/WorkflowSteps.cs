namespace Slicinator.Core;

/// <summary>
/// Which steps the user can open: Record always, Analyze once a recording is open, Edit and Export
/// once it has steps.
/// </summary>
public static class WorkflowSteps
{
    public static StepState GetState(WorkflowStep step, WorkflowStep current, bool hasRecording, bool hasSteps)
    {
        if (step == current)
        {
            return StepState.Active;
        }

        var available = step switch
        {
            WorkflowStep.Record => true,
            WorkflowStep.Analyze => hasRecording,
            _ => hasRecording && hasSteps
        };
        if (!available)
        {
            return StepState.Disabled;
        }

        return step < current ? StepState.Complete : StepState.Available;
    }
}
