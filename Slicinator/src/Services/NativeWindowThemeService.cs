using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Slicinator.Services;

/// <summary>
/// Matches the system-drawn title bar to the app theme through DWM's immersive dark-mode
/// attribute.
/// </summary>
internal static class NativeWindowThemeService
{
    private const int DwmUseImmersiveDarkMode = 20;

    public static void ApplyTitleBar(Window window, bool useLightTheme)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
        {
            SetDarkMode(handle, !useLightTheme);
            return;
        }

        // The handle exists only once the window is being shown, so the attribute waits for it.
        window.SourceInitialized += (_, _) => SetDarkMode(new WindowInteropHelper(window).Handle, !useLightTheme);
    }

    private static void SetDarkMode(IntPtr handle, bool dark)
    {
        var value = dark ? 1 : 0;
        // Older Windows builds lack the attribute; the call then fails and the default bar stays.
        _ = DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}
