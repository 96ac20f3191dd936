/*
 * Named, disposable pad reader reporting connection state, Xbox layout and current reading.
 */
using System;
namespace DilemmaDesktop.NativeRuntime.Controller;
public interface IPhysicalController : IDisposable
{
 string Name{get;}
 bool IsXbox{get;}
 bool IsConnected{get;}
 ControllerState Read();
}
