// Stand-in for the screen-recording library that the app names in `using ScreenRecording;`.
using System.Runtime.InteropServices;

namespace ScreenRecording;

/// <summary>
/// The Win32 calls that GDI capture needs for the cursor and the mouse buttons.
/// </summary>
internal static class NativeMethods
{
    public const int CursorShowing = 0x1;
    public const int DiNormal = 0x3;
    public const int VkLeftButton = 0x01;
    public const int VkRightButton = 0x02;
    public const int SmCxCursor = 13;

    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CursorInfo
    {
        public int Size;
        public int Flags;
        public IntPtr Cursor;
        public Point ScreenPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IconInfo
    {
        public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public IntPtr MaskBitmap;
        public IntPtr ColorBitmap;
    }

    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    public static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

    [DllImport("user32.dll")]
    public static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr handle);
}
