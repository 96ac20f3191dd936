/*
 * Named, disposable sink that sends controller states or resets them to neutral.
 */
using System;
namespace DilemmaDesktop.NativeRuntime.Controller;
public interface IControllerOutput : IDisposable
{
 string Name{get;}
 void Send(in ControllerState state);
 void Neutralize();
}
