using System.IO;
using Slicinator.Models;

namespace Slicinator.Core;

/// <summary>
/// Splits a recording into steps: at each click or shortcut that was recorded, or, for a video
/// with no recorded interactions, where the picture changes after a still moment.
/// </summary>
public sealed class RecordingAnalyzer
{
    /// <summary>
    /// A few small frames a second are enough to see where the screen changes.
    /// </summary>
    public const double AnalysisFramesPerSecond = 4;
    public const int AnalysisFrameWidth = 64;

    /// <summary>
    /// Mean absolute grey difference between two frames, out of 255, above which the screen counts
    /// as changing.
    /// </summary>
    public const double MotionThreshold = 6;

    public static readonly TimeSpan StillnessBeforeChange = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MinimumStepLength = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The interaction types that begin a new step; moves, wheel turns and plain keys do not.
    /// </summary>
    private static readonly HashSet<string> StepStartTypes = new(StringComparer.Ordinal)
    {
        "mouse.click",
        "mouse.doubleClick",
        "keyboard.shortcut"
    };

    public async Task<IReadOnlyList<VideoSegment>> FindSegmentsAsync(
        string videoPath,
        IReadOnlyList<RecordedInteraction> interactions,
        IProgress<AnalysisStage>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(AnalysisStage.Extract);
        var info = await VideoTools.ProbeAsync(videoPath, cancellationToken).ConfigureAwait(false);
        var frames = await VideoTools.ReadGrayFramesAsync(videoPath, AnalysisFramesPerSecond, AnalysisFrameWidth, cancellationToken).ConfigureAwait(false);

        progress?.Report(AnalysisStage.Motion);
        var motion = MeasureMotion(frames);

        progress?.Report(AnalysisStage.Classify);
        var stepStarts = interactions
            .Where(interaction => StepStartTypes.Contains(interaction.Type))
            .Select(interaction => interaction.Time)
            .OrderBy(time => time)
            .ToList();

        progress?.Report(AnalysisStage.Timeline);
        var candidates = stepStarts.Count > 0 ? stepStarts : FindChanges(motion);
        return BuildSegments(candidates, info.Duration);
    }

    /// <summary>
    /// One PNG a step, taken from the step's middle, named step-01.png and on.
    /// </summary>
    public async Task<IReadOnlyList<string>> CreateThumbnailsAsync(
        string videoPath,
        IReadOnlyList<VideoSegment> segments,
        string directory,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        var paths = new List<string>(segments.Count);
        for (var index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            var path = Path.Combine(directory, $"step-{index + 1:00}.png");
            await VideoTools.SaveFrameAsync(videoPath, segment.Start + (segment.End - segment.Start) / 2, path, cancellationToken).ConfigureAwait(false);
            paths.Add(path);
        }

        return paths;
    }

    /// <summary>
    /// Entry i is frame i's mean absolute difference to frame i - 1; the first frame has none and
    /// gets 0.
    /// </summary>
    private static double[] MeasureMotion(IReadOnlyList<byte[]> frames)
    {
        var motion = new double[frames.Count];
        for (var index = 1; index < frames.Count; index++)
        {
            var previous = frames[index - 1];
            var current = frames[index];
            long total = 0;
            for (var pixel = 0; pixel < current.Length; pixel++)
            {
                total += Math.Abs(current[pixel] - previous[pixel]);
            }

            motion[index] = current.Length == 0 ? 0 : (double)total / current.Length;
        }

        return motion;
    }

    /// <summary>
    /// A change counts only after the screen was still for a while, so a scroll or an animation
    /// gives one step, not one per frame.
    /// </summary>
    private static List<TimeSpan> FindChanges(double[] motion)
    {
        var changes = new List<TimeSpan>();
        var stillFramesNeeded = (int)Math.Ceiling(StillnessBeforeChange.TotalSeconds * AnalysisFramesPerSecond);
        var stillFrames = 0;
        for (var index = 1; index < motion.Length; index++)
        {
            if (motion[index] <= MotionThreshold)
            {
                stillFrames++;
                continue;
            }

            if (stillFrames >= stillFramesNeeded)
            {
                changes.Add(TimeSpan.FromSeconds(index / AnalysisFramesPerSecond));
            }

            stillFrames = 0;
        }

        return changes;
    }

    private static IReadOnlyList<VideoSegment> BuildSegments(IReadOnlyList<TimeSpan> candidates, TimeSpan duration)
    {
        var boundaries = new List<TimeSpan> { TimeSpan.Zero };
        foreach (var candidate in candidates)
        {
            if (candidate - boundaries[^1] >= MinimumStepLength && duration - candidate >= MinimumStepLength)
            {
                boundaries.Add(candidate);
            }
        }

        boundaries.Add(duration);
        return boundaries.Zip(boundaries.Skip(1), (start, end) => new VideoSegment(start, end)).ToArray();
    }
}
