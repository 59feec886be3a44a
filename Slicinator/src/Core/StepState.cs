namespace Slicinator.Core;

/// <summary>
/// How a step shows in the step bar; each state has its own Step{State}… theme brushes.
/// </summary>
public enum StepState
{
    Active,
    Complete,
    Available,
    Disabled
}
