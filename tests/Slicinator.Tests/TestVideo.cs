using System.Diagnostics;

namespace Slicinator.Tests;

/// <summary>
/// A six-second 96 × 64 video made with ffmpeg: black, then white at 2 s, then grey at 4 s.
/// </summary>
public sealed class TestVideo : IDisposable
{
    private readonly TempFolder _folder = new();

    public TestVideo()
    {
        Path = _folder.File("colours.mp4");
        // At 10 frames per second each two-second colour is 20 frames, so the concat yields 60
        // frames and six seconds.
        var startInfo = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var argument in new[]
                 {
                     "-v", "error", "-y",
                     "-f", "lavfi", "-i", "color=c=black:s=96x64:r=10:d=2",
                     "-f", "lavfi", "-i", "color=c=white:s=96x64:r=10:d=2",
                     "-f", "lavfi", "-i", "color=c=gray:s=96x64:r=10:d=2",
                     "-filter_complex", "[0][1][2]concat=n=3:v=1[v]", "-map", "[v]",
                     "-c:v", "libx264", "-pix_fmt", "yuv420p", Path
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        // Reading stderr to the end before waiting keeps a full pipe from stalling ffmpeg, and the
        // text becomes the failure message.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    public string Path { get; }

    public void Dispose() => _folder.Dispose();
}
