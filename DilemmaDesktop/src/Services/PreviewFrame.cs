using System;
using System.Buffers;
using System.Threading;

namespace DilemmaDesktop.Services;

/// <summary>
/// One frame read from the preview map: packed 3-byte BGR rows of Stride bytes in the first
/// PayloadLength bytes of a buffer rented from ArrayPool, and the script FPS the publisher wrote
/// beside it. Dispose returns the buffer; the frame must not be used after that.
/// </summary>
public sealed class PreviewFrame : IDisposable
{
    private int _disposed;

    public PreviewFrame(byte[] buffer, int payloadLength, double scriptFps, long sequence, int width, int height, int stride)
    {
        Buffer = buffer;
        PayloadLength = payloadLength;
        ScriptFps = scriptFps;
        Sequence = sequence;
        Width = width;
        Height = height;
        Stride = stride;
    }

    public byte[] Buffer { get; }
    public int PayloadLength { get; }
    public double ScriptFps { get; }
    public long Sequence { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }

    /// <summary>
    /// Returns the buffer once, however often it is called.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            ArrayPool<byte>.Shared.Return(Buffer);
        }
    }
}
