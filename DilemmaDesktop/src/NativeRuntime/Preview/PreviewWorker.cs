/*
 * Hands frames from a producer to one background thread, which draws the detection overlay and
 * publishes the result through a PreviewPublisher. When raw clips are enabled, it first publishes
 * the untouched frame through a second map. Only one frame can be pending or in progress; while
 * either holds, new submissions are refused, so frames are dropped rather than queued. _gate
 * guards _pending, _busy and _stopping, and _wake wakes the thread after each submission and on
 * Dispose.
 */
using System.Threading;
using DilemmaDesktop.NativeRuntime.Detection;
using OpenCvSharp;

namespace DilemmaDesktop.NativeRuntime.Preview;

public sealed class PreviewWorker : IDisposable
{
    private readonly PreviewPublisher _publisher = new();
    private readonly PreviewPublisher _rawPublisher = new("DilemmaClipRawV1");
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _thread;
    private readonly object _gate = new();
    private int _maxFps = 60;
    private volatile bool _rawClipEnabled = false;

    public void SetRawClipEnabled(bool enabled) => _rawClipEnabled = enabled;
    private Pending? _pending;
    private bool _busy;
    private bool _stopping;

    public PreviewWorker()
    {
        _thread = new Thread(Run) { Name = "Dilemma Preview", IsBackground = true, Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    /// <summary>
    /// Caps the rate at 60, below the 240 that PreviewPublisher.Configure itself allows.
    /// </summary>
    public void SetMaxFps(int fps) => Volatile.Write(ref _maxFps, Math.Clamp(fps, 1, 60));

    /// <summary>
    /// On true the worker owns the frame and disposes it after processing; on false the caller
    /// still owns it.
    /// </summary>
    public bool TrySubmitOwned(Mat frame, DetectionBox box, string meter, string meterPosition, double scriptFps, int maxWidth)
    {
        if (frame.Empty())
            return false;
        lock (_gate)
        {
            if (_stopping || _busy || _pending != null)
                return false;
            _pending = new Pending(frame, box, meter, meterPosition, scriptFps, Math.Max(320, maxWidth));
        }
        _wake.Set();
        return true;
    }

    private void Run()
    {
        while (true)
        {
            _wake.WaitOne();
            Pending? pending;
            lock (_gate)
            {
                // Dispose clears _pending before signalling, so the wake it sends ends the loop
                // here.
                if (_stopping && _pending == null)
                    return;
                pending = _pending;
                _pending = null;
                if (pending != null)
                    _busy = true;
            }
            if (pending == null) continue;
            using (pending.Frame)
            {
                // Any exception is swallowed and _busy is cleared in finally, so the thread keeps
                // running and accepts the next submission.
                try
                {
                    // The raw frame is published before the overlay is drawn onto the same Mat.
                    if (_rawClipEnabled)
                    {
                        _rawPublisher.Configure(Volatile.Read(ref _maxFps), pending.MaxWidth);
                        _rawPublisher.Publish(pending.Frame, pending.ScriptFps);
                    }
                    if (pending.Box.Found)
                    {
                        var barRenderOffset = pending.MeterPosition.Equals("head", StringComparison.OrdinalIgnoreCase) ? 160 : 240;
                        var shiftedBarBox = pending.Box with { Y = pending.Box.Y + barRenderOffset };
                        MeterDetector.DrawDetection(pending.Frame, shiftedBarBox, pending.Meter, pending.MeterPosition);
                    }
                    _publisher.Configure(Volatile.Read(ref _maxFps), pending.MaxWidth);
                    _publisher.Publish(pending.Frame, pending.ScriptFps);
                }
                catch { }
                finally
                {
                    lock (_gate)
                        _busy = false;
                }
            }
        }
    }

    public void Dispose()
    {
        Pending? pending;
        lock (_gate)
        {
            if (_stopping) return;
            _stopping = true;
            pending = _pending;
            _pending = null;
        }
        // The worker thread never takes this frame, so it is disposed here.
        pending?.Frame.Dispose();
        _wake.Set();
        // Waits at most one second for the thread to exit.
        try { if (_thread.IsAlive) _thread.Join(1000); } catch { }
        _wake.Dispose();
        _publisher.Dispose();
        _rawPublisher.Dispose();
    }

    private sealed record Pending(Mat Frame, DetectionBox Box, string Meter, string MeterPosition, double ScriptFps, int MaxWidth);
}
