using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DilemmaDesktop.Platform;

namespace DilemmaDesktop.Windowing;

/// <summary>
/// One system-wide hotkey on a window's handle: Windows posts WM_HOTKEY to the window's message
/// hook, so it fires while another program has the focus.
/// </summary>
internal sealed class GlobalHotkey : IDisposable
{
    private const int Id = 0x4C31;
    private readonly HwndSource _source;
    private readonly Action _pressed;
    private bool _registered;

    internal GlobalHotkey(Window window, Action pressed)
    {
        _source = HwndSource.FromHwnd(new WindowInteropHelper(window).EnsureHandle());
        _pressed = pressed;
        _source.AddHook(WndProc);
    }

    /// <summary>
    /// Replaces the registered key. False when Windows refuses it, e.g. another program holds it.
    /// </summary>
    internal bool Register(ModifierKeys modifiers, Key key)
    {
        Unregister();
        _registered = HotkeyNativeMethods.RegisterHotKey(_source.Handle, Id, (uint)modifiers | HotkeyNativeMethods.ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key));
        return _registered;
    }

    internal void Unregister()
    {
        if (_registered)
        {
            HotkeyNativeMethods.UnregisterHotKey(_source.Handle, Id);
            _registered = false;
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == HotkeyNativeMethods.WmHotkey && wParam.ToInt32() == Id)
        {
            handled = true;
            _pressed();
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        Unregister();
        _source.RemoveHook(WndProc);
    }
}
