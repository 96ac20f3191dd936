// Stand-in for the MAKCU board's output link (the USB correction port towards the console): keeps
// the last state the runtime sent, for the PS5 or Xbox firmware mode.
using DilemmaDesktop.NativeRuntime.Controller;

namespace DilemmaDesktop.NativeRuntime.Pointer;

public sealed class MakcuOutput : IControllerOutput
{
    public MakcuOutput(bool xbox) => Xbox = xbox;

    public bool Xbox { get; }
    public string Name => Xbox ? "MAKCU (Xbox, stand-in)" : "MAKCU (PS5, stand-in)";
    public ControllerState LastState { get; private set; }
    public long Sent { get; private set; }

    public void Send(in ControllerState state)
    {
        LastState = state.Clamp();
        Sent++;
    }

    public void Neutralize() => Send(ControllerState.Neutral);
    public void Dispose() => Neutralize();
}
