using System;
namespace DilemmaDesktop.NativeRuntime.Controller;
/// <summary>
/// One bit per button, so any set of buttons can be pressed at once.
/// </summary>
[Flags] public enum PadButton:uint
{
 None=0,Cross=1,Circle=2,Square=4,Triangle=8,DpadLeft=16,DpadRight=32,DpadUp=64,DpadDown=128,L1=256,R1=512,L3=1024,R3=2048,Options=4096,Share=8192,Touchpad=16384,Guide=32768
}
public enum StickAxis{X,Y}
public enum StickSide{Left,Right}
public enum TriggerSide{Left,Right}
