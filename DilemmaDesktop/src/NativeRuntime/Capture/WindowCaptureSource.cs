using System.Diagnostics;
using System.Threading;
using DilemmaDesktop.NativeRuntime.Win32;
using OpenCvSharp;

namespace DilemmaDesktop.NativeRuntime.Capture;

/// <summary>
/// Copies a window's client area (PrintWindow, so covered windows still render) into a BGR Mat, at
/// most 60 times a second.
/// </summary>
public sealed class WindowCaptureSource : ICaptureSource
{
    private static readonly long FrameTicks = Stopwatch.Frequency / 60;
    private readonly nint _hwnd;
    private long _next;

    public WindowCaptureSource(long hwnd, string title)
    {
        _hwnd = (nint)hwnd;
        if (!NativeMethods.IsWindow(_hwnd))
            throw new InvalidOperationException($"The capture window '{title}' is gone. Pick it again.");
        Name = title;
    }

    public string Name { get; }
    public bool IsOpen => NativeMethods.IsWindow(_hwnd);

    public Mat? Read(CancellationToken cancellationToken)
    {
        var wait = (_next - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
        if (wait > 0)
            cancellationToken.WaitHandle.WaitOne((int)wait);
        _next = Stopwatch.GetTimestamp() + FrameTicks;
        if (!NativeMethods.GetClientRect(_hwnd, out var rect) || rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            return null;
        int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
        var windowDc = NativeMethods.GetDC(_hwnd);
        var memoryDc = NativeMethods.CreateCompatibleDC(windowDc);
        var bitmap = NativeMethods.CreateCompatibleBitmap(windowDc, width, height);
        var previous = NativeMethods.SelectObject(memoryDc, bitmap);
        using var bgra = new Mat(height, width, MatType.CV_8UC4);
        try
        {
            NativeMethods.PrintWindow(_hwnd, memoryDc, NativeMethods.PwClientOnly | NativeMethods.PwRenderFullContent);
            NativeMethods.SelectObject(memoryDc, previous);
            var header = new NativeMethods.BitmapInfoHeader { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
            if (NativeMethods.GetDIBits(memoryDc, bitmap, 0, (uint)height, bgra.Data, ref header, 0) == 0)
                return null;
        }
        finally
        {
            NativeMethods.DeleteObject(bitmap);
            NativeMethods.DeleteDC(memoryDc);
            NativeMethods.ReleaseDC(_hwnd, windowDc);
        }
        var bgr = new Mat();
        Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);
        return bgr;
    }

    public void Dispose()
    {
    }
}
