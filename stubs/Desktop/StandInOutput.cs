// Stand-in for the output devices that cannot be had here: the ViGEmBus virtual controller (driver
// and client library), the Titan Two adapter and the MAKCU board's output link. It keeps the last
// state the runtime sent instead of feeding a device.
namespace DilemmaDesktop.NativeRuntime.Controller;

public sealed class StandInOutput : IControllerOutput
{
    public StandInOutput(string name) => Name = name + " (stand-in)";

    public string Name { get; }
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
