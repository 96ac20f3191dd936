using System.Threading;
using OpenCvSharp;

namespace DilemmaDesktop.NativeRuntime.Capture;

/// <summary>
/// A capture card through OpenCV's VideoCapture, opened by the index that DirectShowDeviceEnumerator
/// lists.
/// </summary>
public sealed class CardCaptureSource : ICaptureSource
{
    private readonly VideoCapture _capture;

    public CardCaptureSource(int index)
    {
        _capture = new VideoCapture(index, OperatingSystem.IsWindows() ? VideoCaptureAPIs.DSHOW : VideoCaptureAPIs.ANY);
        if (!_capture.IsOpened())
        {
            _capture.Dispose();
            throw new InvalidOperationException($"Capture card {index} could not be opened.");
        }
        _capture.Set(VideoCaptureProperties.FrameWidth, 1920);
        _capture.Set(VideoCaptureProperties.FrameHeight, 1080);
        _capture.Set(VideoCaptureProperties.Fps, 60);
        Name = $"Capture card {index}";
    }

    public string Name { get; }
    public bool IsOpen => _capture.IsOpened();

    public Mat? Read(CancellationToken cancellationToken)
    {
        var frame = new Mat();
        if (_capture.Read(frame) && !frame.Empty())
            return frame;
        frame.Dispose();
        return null;
    }

    public void Dispose() => _capture.Dispose();
}
