using System.Runtime.InteropServices;
using System.Text;

namespace Slicinator.Services;

/// <summary>
/// Lists the windows the App window mode can record and finds where one is on screen. Windows only.
/// </summary>
internal static class WindowTargetService
{
    private const int DwmExtendedFrameBounds = 9;

    /// <summary>
    /// Visible top-level windows that have a title, in Z order, without the excluded one.
    /// </summary>
    public static IReadOnlyList<WindowTarget> GetVisibleWindows(IntPtr excluded)
    {
        var targets = new List<WindowTarget>();
        EnumWindows((handle, _) =>
        {
            var length = GetWindowTextLength(handle);
            if (handle != excluded && IsWindowVisible(handle) && length > 0)
            {
                var title = new StringBuilder(length + 1);
                GetWindowText(handle, title, title.Capacity);
                targets.Add(new WindowTarget(handle, title.ToString()));
            }

            return true;
        }, IntPtr.Zero);
        return targets;
    }

    /// <summary>
    /// The window's visible frame in screen pixels, with an even size for the video encoder; null
    /// when the window is gone or minimised.
    /// </summary>
    public static System.Drawing.Rectangle? GetBounds(IntPtr handle)
    {
        if (!IsWindow(handle) || IsIconic(handle))
        {
            return null;
        }

        // The extended frame leaves out the invisible resize borders that GetWindowRect counts.
        if (DwmGetWindowAttribute(handle, DwmExtendedFrameBounds, out var rect, Marshal.SizeOf<Rect>()) != 0)
        {
            GetWindowRect(handle, out rect);
        }

        var width = (rect.Right - rect.Left) & ~1;
        var height = (rect.Bottom - rect.Top) & ~1;
        return width > 0 && height > 0 ? new System.Drawing.Rectangle(rect.Left, rect.Top, width, height) : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr handle, out Rect rect);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr handle, int attribute, out Rect value, int size);
}
