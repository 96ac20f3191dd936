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
/// <summary>
/// One pad reading: sticks run -1..1 with Y positive-up, triggers 0..1.
/// </summary>
public readonly record struct ControllerState(PadButton Buttons,float LX,float LY,float RX,float RY,float L2,float R2)
{
 public static ControllerState Neutral=>default;
 /// <summary>
 /// True only when every bit of a non-empty button set is down, so None is never pressed.
 /// </summary>
 public bool IsPressed(PadButton button)=>button!=PadButton.None&&(Buttons&button)==button;
 public ControllerState Clamp()=>new(Buttons,Math.Clamp(LX,-1f,1f),Math.Clamp(LY,-1f,1f),Math.Clamp(RX,-1f,1f),Math.Clamp(RY,-1f,1f),Math.Clamp(L2,0f,1f),Math.Clamp(R2,0f,1f));
}
