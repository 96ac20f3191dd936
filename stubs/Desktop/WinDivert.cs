// Stand-in for the WinDivert packet driver (WinDivert.dll and its kernel driver, Windows only):
// opening checks the arguments as the driver does, but no packets are ever diverted here, so
// Receive waits out its timeout and returns nothing and the syncer sees no game traffic.
using System.Threading;

namespace DilemmaDesktop.NativeRuntime.Syncer;

internal sealed class WinDivertHandle : IDisposable
{
    private readonly ManualResetEventSlim _closed = new(false);

    private WinDivertHandle(string filter, WinDivertLayer layer, WinDivertFlags flags)
    {
        Filter = filter;
        Layer = layer;
        Flags = flags;
    }

    public string Filter { get; }
    public WinDivertLayer Layer { get; }
    public WinDivertFlags Flags { get; }

    public static WinDivertHandle Open(string filter, WinDivertLayer layer, short priority, WinDivertFlags flags)
    {
        if (string.IsNullOrWhiteSpace(filter))
            throw new ArgumentException("A packet filter is required.", nameof(filter));
        if (priority is < -30000 or > 30000)
            throw new ArgumentOutOfRangeException(nameof(priority));
        return new WinDivertHandle(filter, layer, flags);
    }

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
