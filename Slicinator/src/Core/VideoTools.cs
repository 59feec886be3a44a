using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Slicinator.Models;

namespace Slicinator.Core;

/// <summary>
/// Runs the ffmpeg and ffprobe programs found on PATH. Arguments go through ArgumentList, so
/// paths with spaces or quotes need no escaping; a failed run throws InvalidOperationException
/// with the program's last error line.
/// </summary>
public static class VideoTools
{
    public static async Task<VideoInfo> ProbeAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        var output = await RunAsync("ffprobe", new[]
        {
            "-v", "error", "-select_streams", "v:0",
            "-show_entries", "stream=width,height,avg_frame_rate,r_frame_rate:format=duration",
            "-of", "json", videoPath
        }, cancellationToken).ConfigureAwait(false);

        using var document = JsonDocument.Parse(output);
        var root = document.RootElement;
        if (!root.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0)
        {
            throw new InvalidOperationException($"'{Path.GetFileName(videoPath)}' has no video stream.");
        }

        var stream = streams[0];
        var frameRate = ParseRate(GetString(stream, "avg_frame_rate"));
        if (frameRate <= 0)
        {
            frameRate = ParseRate(GetString(stream, "r_frame_rate"));
        }

        double.TryParse(
            root.TryGetProperty("format", out var format) ? GetString(format, "duration") : null,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var seconds);
        return new VideoInfo(
            TimeSpan.FromSeconds(seconds),
            stream.GetProperty("width").GetInt32(),
            stream.GetProperty("height").GetInt32(),
            frameRate);
    }

    /// <summary>
    /// Frames scaled to the given width (height kept in proportion) as 8-bit grey pixels, one array
    /// a frame, so motion can be measured without decoding full-size colour frames.
    /// </summary>
    public static async Task<IReadOnlyList<byte[]>> ReadGrayFramesAsync(
        string videoPath,
        double framesPerSecond,
        int width,
        CancellationToken cancellationToken = default)
    {
        var info = await ProbeAsync(videoPath, cancellationToken).ConfigureAwait(false);
        var height = Math.Max(1, (int)Math.Round((double)width * info.Height / Math.Max(1, info.Width)));
        using var output = new MemoryStream();
        await RunAsync("ffmpeg", new[]
        {
            "-v", "error", "-i", videoPath,
            "-vf", FormattableString.Invariant($"fps={framesPerSecond},scale={width}:{height}"),
            "-f", "rawvideo", "-pix_fmt", "gray", "-"
        }, output, cancellationToken).ConfigureAwait(false);

        var bytes = output.ToArray();
        var frameSize = width * height;
        var frames = new List<byte[]>(bytes.Length / frameSize);
        for (var offset = 0; offset + frameSize <= bytes.Length; offset += frameSize)
        {
            frames.Add(bytes.AsSpan(offset, frameSize).ToArray());
        }

        return frames;
    }

    public static Task SaveFrameAsync(string videoPath, TimeSpan position, string pngPath, CancellationToken cancellationToken = default)
    {
        // -ss before -i seeks on key frames first, which keeps posters of long videos quick.
        return RunAsync("ffmpeg", new[]
        {
            "-v", "error", "-y", "-ss", Seconds(position), "-i", videoPath, "-frames:v", "1", pngPath
        }, Stream.Null, cancellationToken);
    }

    /// <summary>
    /// A GIF gets a palette made from its own frames and loops forever; an MP4 is H.264 in
    /// yuv420p, which every browser plays, without sound.
    /// </summary>
    public static Task ExportClipAsync(
        string videoPath,
        TimeSpan start,
        TimeSpan end,
        ExportMediaFormat format,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        var arguments = new List<string>
        {
            "-v", "error", "-y", "-ss", Seconds(start), "-t", Seconds(end - start), "-i", videoPath, "-an"
        };
        arguments.AddRange(format == ExportMediaFormat.AnimatedGif
            ? new[]
            {
                "-vf", "fps=10,scale='min(1280,iw)':-1:flags=lanczos,split[a][b];[a]palettegen[p];[b][p]paletteuse",
                "-loop", "0", "-f", "gif", outputPath
            }
            : new[]
            {
                "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2", "-c:v", "libx264", "-pix_fmt", "yuv420p",
                "-movflags", "+faststart", "-f", "mp4", outputPath
            });
        return RunAsync("ffmpeg", arguments, Stream.Null, cancellationToken);
    }

    private static string Seconds(TimeSpan time)
    {
        return Math.Max(0, time.TotalSeconds).ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static string? GetString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) ? value.GetString() : null;
    }

    /// <summary>
    /// ffprobe writes rates as fractions such as "30000/1001"; "0/0" means unknown and gives 0.
    /// </summary>
    private static double ParseRate(string? rate)
    {
        var parts = (rate ?? string.Empty).Split('/');
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator))
        {
            return 0;
        }

        if (parts.Length < 2)
        {
            return numerator;
        }

        return double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) && denominator > 0
            ? numerator / denominator
            : 0;
    }

    /// <summary>
    /// Returns standard output as text. Both streams are read while the program runs, so a full
    /// pipe cannot stall it.
    /// </summary>
    private static async Task<string> RunAsync(string program, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        using var output = new MemoryStream();
        await RunAsync(program, arguments, output, cancellationToken).ConfigureAwait(false);
        return System.Text.Encoding.UTF8.GetString(output.ToArray());
    }

    private static async Task RunAsync(string program, IEnumerable<string> arguments, Stream output, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(program)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException($"{program} could not be started. Install ffmpeg and add it to PATH.", exception);
        }

        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // The program has already ended.
            }
        });
        var errorTask = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await process.StandardOutput.BaseStream.CopyToAsync(output, CancellationToken.None).ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            var lastLine = error.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
            throw new InvalidOperationException($"{program} failed: {lastLine ?? "exit code " + process.ExitCode}");
        }
    }
}
