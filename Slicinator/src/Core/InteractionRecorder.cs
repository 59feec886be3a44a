using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using ScreenRecording.Metadata;
using Slicinator.Models;
using Slicinator.Services;

namespace Slicinator.Core;

/// <summary>
/// Logs clicks, wheel turns and key presses during a recording through low-level Windows hooks.
/// The hooks are called on the thread that installed them, whose WPF dispatcher pumps the
/// messages they need. Windows only.
/// </summary>
public sealed class InteractionRecorder
{
    private const int WhKeyboardLowLevel = 13;
    private const int WhMouseLowLevel = 14;
    private const int WmKeyDown = 0x0100;
    private const int WmSystemKeyDown = 0x0104;
    private const int WmLeftButtonDown = 0x0201;
    private const int WmRightButtonDown = 0x0204;
    private const int WmMiddleButtonDown = 0x0207;
    private const int WmMouseWheel = 0x020A;
    private const int SmCxDoubleClick = 36;
    private const int SmCyDoubleClick = 37;

    private readonly List<RecordedInteraction> _interactions = new();
    private readonly Stopwatch _clock = new();
    // Kept in fields so the garbage collector cannot free the callbacks while Windows holds them.
    private readonly HookProc _mouseProc;
    private readonly HookProc _keyboardProc;
    private System.Drawing.Rectangle _bounds;
    private IntPtr _mouseHook;
    private IntPtr _keyboardHook;
    private (string Button, int X, int Y, TimeSpan At)? _lastClick;

    public InteractionRecorder()
    {
        _mouseProc = OnMouse;
        _keyboardProc = OnKeyboard;
    }

    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    public void Start(System.Drawing.Rectangle bounds)
    {
        _bounds = bounds;
        _interactions.Clear();
        _lastClick = null;
        var module = GetModuleHandle(null);
        _mouseHook = SetWindowsHookEx(WhMouseLowLevel, _mouseProc, module, 0);
        _keyboardHook = SetWindowsHookEx(WhKeyboardLowLevel, _keyboardProc, module, 0);
        _clock.Restart();
    }

    public IReadOnlyList<RecordedInteraction> Stop()
    {
        if (_mouseHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_mouseHook);
        }

        if (_keyboardHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_keyboardHook);
        }

        _mouseHook = IntPtr.Zero;
        _keyboardHook = IntPtr.Zero;
        _clock.Stop();
        return _interactions.ToArray();
    }

    private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            var info = Marshal.PtrToStructure<MouseHookInfo>(data);
            var kind = (int)message;
            var button = kind switch
            {
                WmLeftButtonDown => "left",
                WmRightButtonDown => "right",
                WmMiddleButtonDown => "middle",
                _ => null
            };
            if (button is not null)
            {
                AddClick(button, info.X, info.Y);
            }
            else if (kind == WmMouseWheel)
            {
                Add(new ScreenRecordingEvent { Type = "mouse.wheel" }, info.X, info.Y);
            }
        }

        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    /// <summary>
    /// A second press of the same button inside the system's double-click time and rectangle is
    /// logged as a double-click.
    /// </summary>
    private void AddClick(string button, int x, int y)
    {
        var now = _clock.Elapsed;
        var isDouble = _lastClick is { } last
                       && last.Button == button
                       && now - last.At <= TimeSpan.FromMilliseconds(GetDoubleClickTime())
                       && Math.Abs(x - last.X) <= GetSystemMetrics(SmCxDoubleClick) / 2
                       && Math.Abs(y - last.Y) <= GetSystemMetrics(SmCyDoubleClick) / 2;
        Add(new ScreenRecordingEvent
        {
            Type = isDouble ? "mouse.doubleClick" : "mouse.click",
            Button = button,
            ClickCount = isDouble ? 2 : 1
        }, x, y);
        // After a double-click the next press starts a new pair.
        _lastClick = isDouble ? null : (button, x, y, now);
    }

    private IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0 && ((int)message == WmKeyDown || (int)message == WmSystemKeyDown))
        {
            var key = KeyInterop.KeyFromVirtualKey(Marshal.PtrToStructure<KeyboardHookInfo>(data).VirtualKey);
            if (!IsModifier(key))
            {
                var keys = new List<string>();
                AddIfDown(keys, "Ctrl", Key.LeftCtrl, Key.RightCtrl);
                AddIfDown(keys, "Alt", Key.LeftAlt, Key.RightAlt);
                AddIfDown(keys, "Win", Key.LWin, Key.RWin);
                var isShortcut = keys.Count > 0;
                AddIfDown(keys, "Shift", Key.LeftShift, Key.RightShift);
                keys.Add(KeyName(key));
                var position = System.Windows.Forms.Cursor.Position;
                Add(new ScreenRecordingEvent
                {
                    Type = isShortcut ? "keyboard.shortcut" : "keyboard.keyDown",
                    Keys = isShortcut ? keys : new[] { keys[^1] }
                }, position.X, position.Y);
            }
        }

        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    /// <summary>
    /// The label comes from RecordingMetadataService, the same code that labels events read back
    /// from a metadata file.
    /// </summary>
    private void Add(ScreenRecordingEvent metadataEvent, int screenX, int screenY)
    {
        var interaction = RecordingMetadataService.FromMetadataEvent(metadataEvent with
        {
            TimeMs = (long)Math.Round(_clock.Elapsed.TotalMilliseconds),
            X = screenX - _bounds.X,
            Y = screenY - _bounds.Y
        });
        _interactions.Add(interaction with { ScreenX = screenX, ScreenY = screenY });
    }

    private static bool IsModifier(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin
            or Key.LeftShift or Key.RightShift or Key.System;
    }

    private static void AddIfDown(List<string> keys, string name, Key left, Key right)
    {
        if ((GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(left)) & 0x8000) != 0
            || (GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(right)) & 0x8000) != 0)
        {
            keys.Add(name);
        }
    }

    /// <summary>
    /// Digit keys read "1" rather than "D1".
    /// </summary>
    private static string KeyName(Key key)
    {
        return key is >= Key.D0 and <= Key.D9 ? ((int)(key - Key.D0)).ToString() : key.ToString();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookInfo
    {
        public int X;
        public int Y;
        public int MouseData;
        public int Flags;
        public int Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookInfo
    {
        public int VirtualKey;
        public int ScanCode;
        public int Flags;
        public int Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hookId, HookProc callback, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
