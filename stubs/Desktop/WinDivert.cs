// Stand-in for the WinDivert packet driver (WinDivert.dll and its kernel driver, Windows only).
// Its wire is a queue in this process: Receive takes the packets that a caller in the same process
// put there with WinDivertWire.Put, and Send puts a packet back on the wire by recording it with
// the time it was sent. Nothing in the program puts packets there, so the syncer sees no game.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace DilemmaDesktop.NativeRuntime.Syncer;

/// <summary>
/// What the driver tells of a packet besides its bytes: its direction.
/// </summary>
internal readonly record struct WinDivertAddress(bool Outbound);

/// <summary>
/// A packet that Send put back on the wire, with its Stopwatch timestamp.
/// </summary>
internal sealed record WinDivertSentPacket(byte[] Packet, WinDivertAddress Address, long Timestamp);

internal static class WinDivertWire
{
    internal static readonly BlockingCollection<(byte[] Packet, WinDivertAddress Address)> Arriving = new();
    private static readonly ConcurrentQueue<WinDivertSentPacket> SentPackets = new();

    public static void Put(byte[] packet, bool outbound) => Arriving.Add((packet, new WinDivertAddress(outbound)));

    public static IReadOnlyList<WinDivertSentPacket> Sent => SentPackets.ToArray();

    internal static void Record(byte[] packet, WinDivertAddress address) => SentPackets.Enqueue(new WinDivertSentPacket(packet, address, Stopwatch.GetTimestamp()));
}

internal sealed class WinDivertHandle : IDisposable
{
    private readonly CancellationTokenSource _closed = new();

    public static WinDivertHandle Open(string filter, WinDivertLayer layer, short priority, WinDivertFlags flags) => new();

    /// <summary>
    /// The length of the packet copied into buffer, or 0 when none came within the timeout or the
    /// handle was closed.
    /// </summary>
    public int Receive(byte[] buffer, out WinDivertAddress address, TimeSpan timeout)
    {
        address = default;
        try
        {
            if (!WinDivertWire.Arriving.TryTake(out var item, (int)timeout.TotalMilliseconds, _closed.Token))
                return 0;
            item.Packet.CopyTo(buffer, 0);
            address = item.Address;
            return item.Packet.Length;
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
    }

    public void Send(byte[] packet, int length, in WinDivertAddress address) => WinDivertWire.Record(packet.AsSpan(0, length).ToArray(), address);

    public void Dispose() => _closed.Cancel();
}
