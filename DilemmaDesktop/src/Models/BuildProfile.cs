namespace DilemmaDesktop.Models;

public sealed record BuildProfile(int Number, string Name)
{
    public override string ToString() => Name;
}
