// Stand-in for the screen-recording library that the app names in `using ScreenRecording;`: it
// replaces that library's recorder with GDI capture piped to ffmpeg, and NAudio for the
// microphone. Windows only; ffmpeg must be on PATH.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace ScreenRecording;

/// <summary>
/// Records a screen rectangle into an H.264 MP4, drawing the cursor and click rings into the
/// frames, and optionally the microphone into a WAV beside it.
/// </summary>
public sealed class ScreenRecorder : IDisposable
{
    public const double FrameRate = 15;

    private static readonly TimeSpan ClickFlashLength = TimeSpan.FromMilliseconds(450);
    private static readonly TimeSpan FrameEventInterval = TimeSpan.FromMilliseconds(200);

    private readonly ScreenRecordingOptions _options;
    private readonly List<(Point Position, TimeSpan At)> _clickFlashes = new();
    private readonly Stopwatch _clock = new();
    private Rectangle _bounds;
    private string _videoPath = string.Empty;
    private string? _audioPath;
    private DateTimeOffset _startedUtc;
    private Process? _ffmpeg;
    private Task? _captureTask;
    private CancellationTokenSource? _stop;
    private WaveIn? _microphone;
    private WaveFileWriter? _audioWriter;
    private TaskCompletionSource? _audioStopped;
    private long _audioBytes;
    private bool _buttonWasDown;

    public ScreenRecorder(ScreenRecordingOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Raised on the capture thread a few times a second with the latest frame; handlers that touch
    /// a window must marshal to its dispatcher.
    /// </summary>
    public event EventHandler<ScreenRecorderFrame>? FrameCaptured;

    public void Start(Rectangle bounds, string videoPath, string? audioPath)
    {
        if (_captureTask is not null)
        {
            throw new InvalidOperationException("The recorder is already running.");
        }

        // H.264 in yuv420p needs an even width and height.
        _bounds = new Rectangle(bounds.X, bounds.Y, Math.Max(2, bounds.Width & ~1), Math.Max(2, bounds.Height & ~1));
        _videoPath = videoPath;
        _ffmpeg = StartEncoder(_bounds.Size, videoPath);
        _startedUtc = DateTimeOffset.UtcNow;
        if (_options.RecordMicrophoneAudio && audioPath is not null)
        {
            StartMicrophone(audioPath);
        }

        _stop = new CancellationTokenSource();
        _clock.Restart();
        var token = _stop.Token;
        _captureTask = Task.Factory.StartNew(() => CaptureLoop(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Completes once ffmpeg has written the whole file and the WAV is closed.
    /// </summary>
    public async Task<ScreenRecorderResult> StopAsync()
    {
        if (_captureTask is null || _ffmpeg is null)
        {
            throw new InvalidOperationException("The recorder is not running.");
        }

        _stop!.Cancel();
        await _captureTask.ConfigureAwait(false);
        _ffmpeg.StandardInput.Close();
        await _ffmpeg.WaitForExitAsync().ConfigureAwait(false);
        var exitCode = _ffmpeg.ExitCode;
        _ffmpeg.Dispose();
        _ffmpeg = null;
        _captureTask = null;
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"ffmpeg could not write the recording (exit code {exitCode}).");
        }

        var sampleRate = 0;
        var channels = 0;
        var audioDurationMs = 0L;
        if (_microphone is not null)
        {
            var format = _microphone.WaveFormat;
            _microphone.StopRecording();
            await _audioStopped!.Task.ConfigureAwait(false);
            _microphone.Dispose();
            _microphone = null;
            sampleRate = format.SampleRate;
            channels = format.Channels;
            audioDurationMs = _audioBytes * 1000 / format.AverageBytesPerSecond;
        }

        return new ScreenRecorderResult(
            _videoPath,
            _bounds.Width,
            _bounds.Height,
            FrameRate,
            _startedUtc,
            _audioPath,
            sampleRate,
            channels,
            audioDurationMs);
    }

    public void Dispose()
    {
        _stop?.Cancel();
        try
        {
            _captureTask?.Wait(TimeSpan.FromSeconds(2));
            _ffmpeg?.Kill();
        }
        catch (Exception)
        {
            // Disposing a recorder that failed must not throw again.
        }

        _ffmpeg?.Dispose();
        _microphone?.Dispose();
        _audioWriter?.Dispose();
        _stop?.Dispose();
    }

    private static Process StartEncoder(Size size, string videoPath)
    {
        var startInfo = new ProcessStartInfo("ffmpeg")
        {
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[]
                 {
                     "-v", "error", "-y", "-f", "rawvideo", "-pix_fmt", "bgra",
                     "-s", $"{size.Width}x{size.Height}", "-framerate", FrameRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
                     "-i", "-", "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", videoPath
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }

        return Process.Start(startInfo) ?? throw new InvalidOperationException("ffmpeg could not be started.");
    }

    private void StartMicrophone(string audioPath)
    {
        _audioPath = audioPath;
        _audioBytes = 0;
        _audioStopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _microphone = new WaveIn
        {
            DeviceNumber = _options.MicrophoneDeviceNumber,
            WaveFormat = new WaveFormat(44100, 16, 1)
        };
        _audioWriter = new WaveFileWriter(audioPath, _microphone.WaveFormat);
        _microphone.DataAvailable += (_, e) =>
        {
            _audioWriter?.Write(e.Buffer, 0, e.BytesRecorded);
            _audioBytes += e.BytesRecorded;
        };
        _microphone.RecordingStopped += (_, _) =>
        {
            _audioWriter?.Dispose();
            _audioWriter = null;
            _audioStopped.TrySetResult();
        };
        _microphone.StartRecording();
    }

    /// <summary>
    /// A frame that took too long is written again for each frame time it missed, so the video
    /// keeps wall-clock time and recorded interactions line up with it.
    /// </summary>
    private void CaptureLoop(CancellationToken token)
    {
        using var bitmap = new Bitmap(_bounds.Width, _bounds.Height, PixelFormat.Format32bppArgb);
        var frame = new byte[_bounds.Width * _bounds.Height * 4];
        var input = _ffmpeg!.StandardInput.BaseStream;
        long written = 0;
        TimeSpan? lastFrameEvent = null;
        while (!token.IsCancellationRequested)
        {
            CaptureFrame(bitmap, frame);
            var due = Math.Max(written + 1, (long)(_clock.Elapsed.TotalSeconds * FrameRate));
            for (; written < due; written++)
            {
                input.Write(frame);
            }

            // A preview needs only a few frames a second, and each copy is a full frame.
            if (lastFrameEvent is null || _clock.Elapsed - lastFrameEvent >= FrameEventInterval)
            {
                lastFrameEvent = _clock.Elapsed;
                FrameCaptured?.Invoke(this, new ScreenRecorderFrame((byte[])frame.Clone(), _bounds.Width, _bounds.Height));
            }
            var wait = TimeSpan.FromSeconds(written / FrameRate) - _clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                token.WaitHandle.WaitOne(wait);
            }
        }

        input.Flush();
    }

    private void CaptureFrame(Bitmap bitmap, byte[] frame)
    {
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(_bounds.Location, Point.Empty, _bounds.Size, CopyPixelOperation.SourceCopy);
            if (_options.CaptureCursor)
            {
                DrawCursor(graphics);
            }

            if (_options.ShowClickFlash)
            {
                DrawClickFlashes(graphics);
            }
        }

        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var row = 0; row < bitmap.Height; row++)
            {
                Marshal.Copy(data.Scan0 + (row * data.Stride), frame, row * bitmap.Width * 4, bitmap.Width * 4);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private void DrawCursor(Graphics graphics)
    {
        var info = new NativeMethods.CursorInfo { Size = Marshal.SizeOf<NativeMethods.CursorInfo>() };
        if (!NativeMethods.GetCursorInfo(ref info) || (info.Flags & NativeMethods.CursorShowing) == 0)
        {
            return;
        }

        var scale = _options.CursorSize == CursorCaptureSize.Large ? 2 : 1;
        var size = NativeMethods.GetSystemMetrics(NativeMethods.SmCxCursor) * scale;
        var hotspot = Point.Empty;
        if (NativeMethods.GetIconInfo(info.Cursor, out var iconInfo))
        {
            hotspot = new Point(iconInfo.HotspotX * scale, iconInfo.HotspotY * scale);
            NativeMethods.DeleteObject(iconInfo.MaskBitmap);
            NativeMethods.DeleteObject(iconInfo.ColorBitmap);
        }

        var hdc = graphics.GetHdc();
        try
        {
            NativeMethods.DrawIconEx(
                hdc,
                info.ScreenPosition.X - _bounds.X - hotspot.X,
                info.ScreenPosition.Y - _bounds.Y - hotspot.Y,
                info.Cursor,
                size,
                size,
                0,
                IntPtr.Zero,
                NativeMethods.DiNormal);
        }
        finally
        {
            graphics.ReleaseHdc(hdc);
        }
    }

    /// <summary>
    /// A press of the left or right button starts a ring that widens and fades out.
    /// </summary>
    private void DrawClickFlashes(Graphics graphics)
    {
        var buttonDown = (NativeMethods.GetAsyncKeyState(NativeMethods.VkLeftButton) & 0x8000) != 0
                         || (NativeMethods.GetAsyncKeyState(NativeMethods.VkRightButton) & 0x8000) != 0;
        if (buttonDown && !_buttonWasDown)
        {
            var info = new NativeMethods.CursorInfo { Size = Marshal.SizeOf<NativeMethods.CursorInfo>() };
            if (NativeMethods.GetCursorInfo(ref info))
            {
                _clickFlashes.Add((new Point(info.ScreenPosition.X - _bounds.X, info.ScreenPosition.Y - _bounds.Y), _clock.Elapsed));
            }
        }

        _buttonWasDown = buttonDown;
        var now = _clock.Elapsed;
        _clickFlashes.RemoveAll(flash => now - flash.At > ClickFlashLength);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        foreach (var (position, at) in _clickFlashes)
        {
            var progress = (now - at) / ClickFlashLength;
            var radius = 10 + (int)(20 * progress);
            using var pen = new Pen(Color.FromArgb((int)(220 * (1 - progress)), 255, 196, 0), 4);
            graphics.DrawEllipse(pen, position.X - radius, position.Y - radius, radius * 2, radius * 2);
        }
    }
}
