// Stand-in for the ViGEmBus virtual controller (the driver and its client library cannot be had
// here): keeps the last state the runtime sent instead of feeding a virtual pad.
namespace DilemmaDesktop.NativeRuntime.Controller;

public sealed class VirtualControllerOutput : IControllerOutput
{
    public string Name => "Virtual Controller (stand-in)";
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
