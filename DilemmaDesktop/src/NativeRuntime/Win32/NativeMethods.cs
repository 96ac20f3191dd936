using System.Runtime.InteropServices;
using System.Text;
using DilemmaDesktop.Models;

namespace DilemmaDesktop.NativeRuntime.Win32;

/// <summary>
/// user32 and gdi32 calls for the window list and window capture. Off Windows the libraries are
/// missing and every call throws DllNotFoundException.
/// </summary>
internal static class NativeMethods
{
    public const uint PwClientOnly = 1;
    public const uint PwRenderFullContent = 2;

    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// A negative height asks GetDIBits for top-down rows, the order a Mat keeps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll")]
    public static extern bool GetClientRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("user32.dll")]
    public static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);
    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")]
    public static extern int GetDIBits(nint hdc, nint bitmap, uint start, uint lines, nint bits, ref BitmapInfoHeader info, uint usage);

    /// <summary>
    /// Visible top-level windows that have a title, in z-order; empty where user32 is missing.
    /// </summary>
    public static List<RemoteWindow> VisibleWindows()
    {
        var windows = new List<RemoteWindow>();
        try
        {
            EnumWindows((hwnd, _) =>
            {
                var length = IsWindowVisible(hwnd) ? GetWindowTextLength(hwnd) : 0;
                if (length > 0)
                {
                    var text = new StringBuilder(length + 1);
                    GetWindowText(hwnd, text, text.Capacity);
                    if (!string.IsNullOrWhiteSpace(text.ToString()))
                        windows.Add(new RemoteWindow(hwnd, text.ToString()));
                }
                return true;
            }, 0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return windows;
    }
}
