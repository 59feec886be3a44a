namespace Slicinator.Core;

/// <summary>
/// The four steps of the step bar, in the order the user goes through them.
/// </summary>
public enum WorkflowStep
{
    Record,
    Analyze,
    Edit,
    Export
}
