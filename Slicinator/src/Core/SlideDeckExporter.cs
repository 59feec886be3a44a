using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using ScreenRecording.Metadata;
using Slicinator.Models;
using Slicinator.Services;

namespace Slicinator.Core;

/// <summary>
/// Writes the steps as a slide deck: one clip a step and an index.html that needs no other file,
/// so the folder can be opened or shared as it is.
/// </summary>
public sealed class SlideDeckExporter
{
    public async Task<string> ExportAsync(
        string videoPath,
        IReadOnlyList<VideoSegment> steps,
        IReadOnlyList<ScreenRecordingSlideNote> notes,
        RecordingPreferences preferences,
        string outputDirectory,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(outputDirectory);
        // Clips of an earlier export, possibly with more steps or the other format, would
        // otherwise stay beside the new ones.
        foreach (var oldClip in Directory.EnumerateFiles(outputDirectory, "slide-*.*"))
        {
            File.Delete(oldClip);
        }

        var extension = preferences.ExportMediaFormat == ExportMediaFormat.Mp4 ? "mp4" : "gif";
        var clipNames = new List<string>(steps.Count);
        for (var index = 0; index < steps.Count; index++)
        {
            var clipName = $"slide-{index + 1:00}.{extension}";
            await VideoTools.ExportClipAsync(
                videoPath,
                steps[index].Start,
                steps[index].End,
                preferences.ExportMediaFormat,
                Path.Combine(outputDirectory, clipName),
                cancellationToken).ConfigureAwait(false);
            clipNames.Add(clipName);
            progress?.Report(index + 1);
        }

        var indexPath = Path.Combine(outputDirectory, "index.html");
        await File.WriteAllTextAsync(
            indexPath,
            BuildHtml(Path.GetFileNameWithoutExtension(videoPath), steps, notes, preferences, clipNames),
            cancellationToken).ConfigureAwait(false);
        return indexPath;
    }

    private static string BuildHtml(
        string title,
        IReadOnlyList<VideoSegment> steps,
        IReadOnlyList<ScreenRecordingSlideNote> notes,
        RecordingPreferences preferences,
        IReadOnlyList<string> clipNames)
    {
        var (background, foreground) = GetThemeColors(preferences);
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n<title>")
            .Append(WebUtility.HtmlEncode(title))
            .Append("</title>\n<style>\n")
            .Append("body{margin:0;height:100vh;display:flex;flex-direction:column;font-family:'Segoe UI',sans-serif;")
            .Append("background:").Append(background).Append(";color:").Append(foreground).Append("}\n")
            .Append(".slide{display:none;flex:1;flex-direction:column;align-items:center;justify-content:center;padding:24px;box-sizing:border-box}\n")
            .Append(".slide.active{display:flex}\n")
            .Append(".slide img,.slide video{max-width:92vw;max-height:72vh;box-shadow:0 4px 24px rgba(0,0,0,.35)}\n")
            .Append(".note{margin-top:16px;max-width:80ch;font-size:1.2em;line-height:1.4;text-align:center}\n")
            .Append(".done{margin-top:8px;color:#22C55E;font-weight:600;visibility:hidden}\n")
            .Append(".done.shown{visibility:visible}\n")
            .Append("footer{padding:8px;text-align:center;opacity:.7}\n")
            .Append("</style>\n</head>\n<body>\n");

        for (var index = 0; index < clipNames.Count; index++)
        {
            var slideNumber = index + 1;
            var clip = WebUtility.HtmlEncode(clipNames[index]);
            var durationMs = (long)Math.Round((steps[index].End - steps[index].Start).TotalMilliseconds);
            var note = notes.FirstOrDefault(candidate => candidate.SlideNumber == slideNumber)?.NotesText ?? string.Empty;
            html.Append("<section class=\"slide\" data-duration=\"").Append(durationMs.ToString(CultureInfo.InvariantCulture)).Append("\">\n");
            html.Append(preferences.ExportMediaFormat == ExportMediaFormat.Mp4
                ? $"<video src=\"{clip}\" controls muted playsinline preload=\"auto\"></video>\n"
                : $"<img src=\"{clip}\" alt=\"Slide {slideNumber}\">\n");
            if (preferences.ShowDoneIndicator)
            {
                html.Append("<div class=\"done\">&#10003; Done</div>\n");
            }

            html.Append("<p class=\"note\">").Append(WebUtility.HtmlEncode(note)).Append("</p>\n</section>\n");
        }

        html.Append("<footer id=\"counter\"></footer>\n<script>\n")
            .Append("const autoplay = ").Append(preferences.AutoplayOnSlideEnter ? "true" : "false").Append(";\n")
            .Append(Script)
            .Append("</script>\n</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>
    /// Shows one slide at a time. On entering a slide its clip restarts when autoplay is on, and
    /// the done mark appears when the clip has played through: an MP4 says so itself, a GIF is
    /// timed by its step's length.
    /// </summary>
    private const string Script = """
        const slides = Array.from(document.querySelectorAll('.slide'));
        let current = 0;
        let doneTimer = 0;
        function show(index) {
          if (index < 0 || index >= slides.length) return;
          slides.forEach((slide, i) => {
            slide.classList.toggle('active', i === index);
            const video = slide.querySelector('video');
            if (video && i !== index) video.pause();
          });
          current = index;
          document.getElementById('counter').textContent = (index + 1) + ' / ' + slides.length;
          const slide = slides[index];
          const done = slide.querySelector('.done');
          if (done) done.classList.remove('shown');
          clearTimeout(doneTimer);
          const video = slide.querySelector('video');
          const image = slide.querySelector('img');
          if (video) {
            video.onended = () => { if (done) done.classList.add('shown'); };
            if (autoplay) { video.currentTime = 0; video.play(); }
          } else if (image) {
            if (autoplay) image.src = image.src.split('?')[0] + '?t=' + Date.now();
            if (done) doneTimer = setTimeout(() => done.classList.add('shown'), Number(slide.dataset.duration));
          }
        }
        document.addEventListener('keydown', event => {
          if (['ArrowRight', 'ArrowDown', 'PageDown', ' '].includes(event.key)) { show(current + 1); event.preventDefault(); }
          else if (['ArrowLeft', 'ArrowUp', 'PageUp'].includes(event.key)) { show(current - 1); event.preventDefault(); }
          else if (event.key === 'Home') show(0);
          else if (event.key === 'End') show(slides.length - 1);
        });
        document.addEventListener('click', event => {
          if (event.target.closest('video')) return;
          show(event.clientX < window.innerWidth / 3 ? current - 1 : current + 1);
        });
        show(0);

        """;

    /// <summary>
    /// Text on a custom background is white or near-black, whichever reads better on it.
    /// </summary>
    public static (string Background, string Foreground) GetThemeColors(RecordingPreferences preferences)
    {
        switch (preferences.ExportTheme)
        {
            case ExportSlideTheme.Dark:
                return ("#0E141D", "#F8FAFC");
            case ExportSlideTheme.Light:
                return ("#F3F6FA", "#111827");
            default:
                var background = NormalizeColor(preferences.CustomBackgroundColor);
                var red = Convert.ToInt32(background.Substring(1, 2), 16);
                var green = Convert.ToInt32(background.Substring(3, 2), 16);
                var blue = Convert.ToInt32(background.Substring(5, 2), 16);
                var luminance = (0.299 * red) + (0.587 * green) + (0.114 * blue);
                return (background, luminance > 150 ? "#111827" : "#FFFFFF");
        }
    }

    private static string NormalizeColor(string? color)
    {
        var value = (color ?? string.Empty).Trim();
        return value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit)
            ? value.ToUpperInvariant()
            : RecordingPreferences.DefaultCustomBackgroundColor;
    }
}
