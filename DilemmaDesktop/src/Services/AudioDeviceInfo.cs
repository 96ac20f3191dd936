/*
 * Audio endpoint ID and display name; shown as the name alone.
 */
namespace DilemmaDesktop.Services;

public sealed record AudioDeviceInfo(string Id, string Name)
{
    public override string ToString() => Name;
}
