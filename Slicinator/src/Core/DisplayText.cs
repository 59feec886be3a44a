using System.Globalization;
using ScreenRecording.Metadata;
using Slicinator.Models;

namespace Slicinator.Core;

/// <summary>
/// The texts the window shows for times, sizes and steps, kept apart from it so they read the same
/// everywhere and can be tested.
/// </summary>
public static class DisplayText
{
    private const int NoteWordsShown = 6;

    /// <summary>
    /// "0:42", or "1:02:05" past an hour.
    /// </summary>
    public static string Clock(TimeSpan time)
    {
        return time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// "0:12.3": minutes, seconds and tenths, for positions on the timeline.
    /// </summary>
    public static string ClockTenths(TimeSpan time)
    {
        var tenths = (long)Math.Floor(Math.Max(0, time.TotalSeconds) * 10);
        return string.Create(CultureInfo.InvariantCulture, $"{tenths / 600}:{tenths / 10 % 60:00}.{tenths % 10}");
    }

    public static string Size(int width, int height)
    {
        return $"{width} × {height}";
    }

    /// <summary>
    /// "1920 × 1080 · 0:42 · 12.3 MB".
    /// </summary>
    public static string FileDetails(int width, int height, TimeSpan duration, long bytes)
    {
        var megabytes = bytes / (1024.0 * 1024.0);
        return string.Create(CultureInfo.InvariantCulture, $"{Size(width, height)} · {Clock(duration)} · {megabytes:0.0} MB");
    }

    /// <summary>
    /// "1 step" or "3 steps": the noun takes an s unless the count is one.
    /// </summary>
    public static string Count(int count, string noun)
    {
        return $"{count} {noun}{(count == 1 ? string.Empty : "s")}";
    }

    /// <summary>
    /// "2 · 0:02.0 – 0:05.5 · Left click · Open the File menu…": the step's number and span, the
    /// first recorded interaction inside it, and the start of its slide note.
    /// </summary>
    public static string StepLabel(
        int index,
        VideoSegment step,
        IReadOnlyList<RecordedInteraction> interactions,
        IReadOnlyList<ScreenRecordingSlideNote> notes)
    {
        var parts = new List<string> { (index + 1).ToString(CultureInfo.InvariantCulture), $"{ClockTenths(step.Start)} – {ClockTenths(step.End)}" };
        var interaction = interactions.FirstOrDefault(candidate => candidate.Time >= step.Start && candidate.Time < step.End);
        if (!string.IsNullOrWhiteSpace(interaction?.Kind))
        {
            parts.Add(interaction.Kind);
        }

        var note = notes.FirstOrDefault(candidate => candidate.SlideNumber == index + 1)?.NotesText;
        if (!string.IsNullOrWhiteSpace(note))
        {
            var words = note.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            parts.Add(string.Join(' ', words.Take(NoteWordsShown)) + (words.Length > NoteWordsShown ? "…" : string.Empty));
        }

        return string.Join(" · ", parts);
    }
}
