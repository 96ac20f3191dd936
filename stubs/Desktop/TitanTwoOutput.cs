// Stand-in for the Titan Two device (a USB adapter between the pad and the console): keeps the
// last state the runtime sent, for the output protocol chosen in the Titan settings.
namespace DilemmaDesktop.NativeRuntime.Controller;

public sealed class TitanTwoOutput : IControllerOutput
{
    public TitanTwoOutput(string protocol) => Protocol = string.IsNullOrWhiteSpace(protocol) ? "auto" : protocol.Trim().ToLowerInvariant();

    public string Protocol { get; }
    public string Name => $"Titan Two ({Protocol}, stand-in)";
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
