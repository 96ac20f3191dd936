namespace DilemmaDesktop.Models;

public sealed record RemoteWindow(long Hwnd, string Title)
{
    public override string ToString() => Title;
}
