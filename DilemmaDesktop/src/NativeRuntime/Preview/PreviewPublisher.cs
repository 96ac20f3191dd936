/*
 * Publishes video frames into a named shared-memory map for another process to read, laid out as a
 * 64-byte header followed by packed 8-bit BGR pixels. Publish first paces calls to the configured
 * frame rate. It then converts the frame to three channels, scales it down to the width limit and
 * makes it contiguous before copying. The sequence field at offset 8 is odd while a frame is being
 * written and even once it is complete.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using DilemmaDesktop.NativeRuntime.Detection;
using OpenCvSharp;

namespace DilemmaDesktop.NativeRuntime.Preview;

public sealed class PreviewPublisher : IDisposable
{
    public const string MapName = "DilemmaPreviewV1";
    private const int Magic = 0x31565044;
    private const int HeaderSize = 64;
    /// <summary>
    /// Upper bound for header plus pixels; a 1920x1080 BGR frame needs 6,220,800 bytes and fits.
    /// </summary>
    private const int MapSize = 8 * 1024 * 1024;
    private readonly MemoryMappedFile _map;
    private readonly string _mapName;
    private readonly MemoryMappedViewAccessor _view;
    private long _sequence;
    private long _nextPublish;
    private volatile int _maxFps = 60;
    private volatile int _maxWidth = 1920;

    public PreviewPublisher(string mapName = MapName)
    {
        _mapName = mapName;
        _map = MemoryMappedFile.CreateOrOpen(_mapName, MapSize, MemoryMappedFileAccess.ReadWrite);
        _view = _map.CreateViewAccessor(0, MapSize, MemoryMappedFileAccess.ReadWrite);
        // Header starts as magic at 0, the value 1 at 4 and sequence 0 at 8; Publish fills offsets
        // 8 to 56 for each frame.
        _view.Write(0, Magic);
        _view.Write(4, 1);
        _view.Write(8, 0L);
    }

    public void Configure(int maxFps, int maxWidth = 1920)
    {
        var clamped = Math.Clamp(maxFps, 1, 240);
        if (_maxFps != clamped)
        {
            _maxFps = clamped;
            // A zero deadline makes the next Publish call go through and start pacing afresh at
            // the new rate.
            _nextPublish = 0;
        }
        _maxWidth = Math.Max(320, maxWidth);
    }

    public unsafe bool Publish(Mat source, double scriptFps)
    {
        if (source.Empty())
            return false;
        var now = Stopwatch.GetTimestamp();
        var interval = Math.Max(1, (long)Math.Round(Stopwatch.Frequency / (double)_maxFps));
        if (_nextPublish == 0)
            _nextPublish = now + interval;
        else
        {
            if (now < _nextPublish)
                return false;
            // Skips whole missed slots so a late call does not trigger a burst; with interval 100,
            // deadline 1000 and now 1250, three slots pass and the next deadline is 1300.
            var slotsToAdvance = Math.Max(1, (now - _nextPublish) / interval + 1);
            _nextPublish += slotsToAdvance * interval;
        }

        using var bgr = ConvertBgrIfNeeded(source);
        Mat? resized = null;
        var input = bgr ?? source;
        if (input.Cols > _maxWidth)
        {
            // Keeps the aspect ratio, so 3840x2160 with a 1920 limit becomes 1920x1080.
            var height = Math.Max(1, (int)Math.Round(input.Rows * (_maxWidth / (double)input.Cols)));
            resized = new Mat();
            Cv2.Resize(input, resized, new Size(_maxWidth, height), 0, 0, InterpolationFlags.Area);
            input = resized;
        }
        // The single block copy below needs rows with no padding between them, so a non-continuous
        // Mat is cloned first.
        using var contiguous = input.IsContinuous() ? null : input.Clone();
        var prepared = contiguous ?? input;
        var stride = prepared.Cols * 3;
        var byteCount = stride * prepared.Rows;
        if (byteCount + HeaderSize > MapSize)
        {
            resized?.Dispose();
            return false;
        }

        // From a start of 0, the first frame writes 1 then 2, and the second writes 3 then 4.
        var sequence = Interlocked.Read(ref _sequence) + 2;
        _view.Write(8, sequence - 1);
        _view.Write(16, prepared.Cols);
        _view.Write(20, prepared.Rows);
        _view.Write(24, stride);
        _view.Write(28, byteCount);
        _view.Write(32, scriptFps);
        _view.Write(40, (double)_maxFps);
        _view.Write(48, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        _view.Write(56, 0);

        byte* pointer = null;
        try
        {
            _view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            Buffer.MemoryCopy(prepared.DataPointer, (void*)((IntPtr)pointer + (nint)_view.PointerOffset + HeaderSize), byteCount, byteCount);
        }
        finally
        {
            if (pointer != null)
                _view.SafeMemoryMappedViewHandle.ReleasePointer();
        }
        _view.Write(8, sequence);
        Interlocked.Exchange(ref _sequence, sequence);
        resized?.Dispose();
        return true;
    }

    private static Mat? ConvertBgrIfNeeded(Mat source)
    {
        if (source.Type() == MatType.CV_8UC3)
            return null;
        var converted = new Mat();
        if (source.Channels() == 4)
            Cv2.CvtColor(source, converted, ColorConversionCodes.BGRA2BGR);
        else if (source.Channels() == 1)
            Cv2.CvtColor(source, converted, ColorConversionCodes.GRAY2BGR);
        else
            source.ConvertTo(converted, MatType.CV_8UC3);
        return converted;
    }

    public void Dispose()
    {
        _view.Dispose();
        _map.Dispose();
    }
}
