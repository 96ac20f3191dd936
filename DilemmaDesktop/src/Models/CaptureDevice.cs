namespace DilemmaDesktop.Models;

public sealed record CaptureDevice(int Index, string Name)
{
    public override string ToString() => Name;
}
