/*
 * Reads preview frames from a named shared-memory region opened read-only, laid out as a 64-byte
 * header followed by pixel bytes. TryRead opens the region through EnsureOpen, checks the magic
 * value and a new, even sequence number, copies the payload into a pooled array, then rereads the
 * sequence to reject frames rewritten mid-copy. Any exception tears the mapping down through
 * Reset, so a later call reopens it.
 */
using System;
using System.Buffers;
using System.IO.MemoryMappedFiles;

namespace DilemmaDesktop.Services;

public sealed class PreviewSharedMemoryReader : IDisposable
{
    public const string MapName = "DilemmaPreviewV1";

    private readonly string _mapName;
    private const int HeaderSize = 64;
    private const int Magic = 0x31565044; // DPV1
    private MemoryMappedFile? _map;
    private MemoryMappedViewAccessor? _view;
    /// <summary>
    /// Sequence of the last frame returned; a header still carrying it yields null, so one frame is
    /// not delivered twice.
    /// </summary>
    private long _lastSequence;
    private DateTime _nextOpenAttemptUtc = DateTime.MinValue;

    public PreviewSharedMemoryReader(string mapName = MapName)
    {
        _mapName = mapName;
    }

    public PreviewFrame? TryRead()
    {
        if (!EnsureOpen())
        {
            return null;
        }

        byte[]? rented = null;
        try
        {
            if (_view!.ReadInt32(0) != Magic)
            {
                return null;
            }

            long seq1 = _view.ReadInt64(8);
            // An odd sequence means the writer is mid-update; zero or below means nothing has been
            // published yet.
            if (seq1 <= 0 || (seq1 & 1) != 0 || seq1 == _lastSequence)
            {
                return null;
            }

            int width = _view.ReadInt32(16);
            int height = _view.ReadInt32(20);
            int stride = _view.ReadInt32(24);
            int length = _view.ReadInt32(28);
            double scriptFps = _view.ReadDouble(32);
            // Requires at least three bytes per pixel per row and caps the payload at 8 MiB;
            // 1920x1080x3 = 6,220,800 bytes passes.
            if (width <= 0 || height <= 0 || stride < width * 3 || length <= 0 || length > 8 * 1024 * 1024)
            {
                return null;
            }

            rented = ArrayPool<byte>.Shared.Rent(length);
            _view.ReadArray(HeaderSize, rented, 0, length);

            // A changed sequence means the writer touched the buffer during the copy, so the bytes
            // may be torn.
            long seq2 = _view.ReadInt64(8);
            if (seq1 != seq2 || (seq2 & 1) != 0)
            {
                ArrayPool<byte>.Shared.Return(rented);
                rented = null;
                return null;
            }

            _lastSequence = seq2;
            var frame = new PreviewFrame(rented, length, scriptFps, seq2, width, height, stride);
            // The frame now owns the rented array; clearing the local keeps the catch block from
            // returning it to the pool.
            rented = null;
            return frame;
        }
        catch
        {
            if (rented != null)
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
            Reset();
            return null;
        }
    }

    private bool EnsureOpen()
    {
        if (_view != null)
        {
            return true;
        }
        if (DateTime.UtcNow < _nextOpenAttemptUtc)
        {
            return false;
        }
        // Set before trying, so a failed open waits 400 ms before the next attempt.
        _nextOpenAttemptUtc = DateTime.UtcNow.AddMilliseconds(400);
        try
        {
            _map = MemoryMappedFile.OpenExisting(_mapName, MemoryMappedFileRights.Read);
            _view = _map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _nextOpenAttemptUtc = DateTime.MinValue;
            return true;
        }
        catch
        {
            Reset();
            return false;
        }
    }

    private void Reset()
    {
        try { _view?.Dispose(); } catch { }
        try { _map?.Dispose(); } catch { }
        _view = null;
        _map = null;
        _lastSequence = 0;
    }

    public void Dispose()
    {
        Reset();
    }
}
