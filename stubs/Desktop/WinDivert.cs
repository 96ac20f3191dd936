// Stand-in for the WinDivert packet driver (WinDivert.dll and its kernel driver, Windows only):
// opening always succeeds, but no packets are ever diverted here, so Receive waits out its timeout
// and returns nothing and the syncer sees no game traffic.
using System.Threading;

namespace DilemmaDesktop.NativeRuntime.Syncer;

internal sealed class WinDivertHandle : IDisposable
{
    private readonly ManualResetEventSlim _closed = new(false);

    public static WinDivertHandle Open(string filter, WinDivertLayer layer, short priority, WinDivertFlags flags) => new();

    /// <summary>
    /// The length of the packet copied into buffer, or 0 when none came within the timeout or the
    /// handle was closed.
    /// </summary>
    public int Receive(byte[] buffer, TimeSpan timeout)
    {
        _closed.Wait(timeout);
        return 0;
    }

    public void Dispose() => _closed.Set();
}
