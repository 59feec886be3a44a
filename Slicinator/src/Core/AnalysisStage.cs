namespace Slicinator.Core;

/// <summary>
/// The parts of the analysis, in the order they run, so the window can show which one is busy.
/// </summary>
public enum AnalysisStage
{
    Extract,
    Motion,
    Classify,
    Timeline
}
