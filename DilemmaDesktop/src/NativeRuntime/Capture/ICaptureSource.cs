/*
 * Named, disposable frame source whose Read returns an OpenCV Mat or null.
 */
using System; using System.Threading; using OpenCvSharp;
namespace DilemmaDesktop.NativeRuntime.Capture;
public interface ICaptureSource:IDisposable
{
 string Name{get;}
 bool IsOpen{get;}
 Mat? Read(CancellationToken cancellationToken);
}
