using System.Runtime.InteropServices;

namespace DilemmaDesktop.Platform;

/// <summary>
/// user32's system-wide hotkeys. The modifier flags (Alt 1, Control 2, Shift 4, Win 8) have the
/// values of WPF's ModifierKeys.
/// </summary>
internal static class HotkeyNativeMethods
{
    internal const int WmHotkey = 0x0312;
    internal const uint ModNoRepeat = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
