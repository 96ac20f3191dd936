// Stand-in for the Remote Play host's controller input port: each state goes as one UDP datagram
// to the host program on this machine (127.0.0.1, port from remote_play_controller_port):
// int32 sequence, uint32 buttons, then LX, LY, RX, RY, L2, R2 as float32, little-endian.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DilemmaDesktop.NativeRuntime.Controller;

public sealed class RemotePlayControllerPort : IControllerOutput
{
    public const int PacketSize = 32;
    private readonly UdpClient _udp = new();
    private readonly IPEndPoint _host;
    private readonly byte[] _packet = new byte[PacketSize];
    private int _sequence;

    public RemotePlayControllerPort(int port)
    {
        _host = new IPEndPoint(IPAddress.Loopback, port);
    }

    public string Name => $"Remote Play (port {_host.Port})";

    public void Send(in ControllerState state)
    {
        var clamped = state.Clamp();
        BinaryPrimitives.WriteInt32LittleEndian(_packet, ++_sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(_packet.AsSpan(4), (uint)clamped.Buttons);
        var axes = new[] { clamped.LX, clamped.LY, clamped.RX, clamped.RY, clamped.L2, clamped.R2 };
        for (var i = 0; i < axes.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(_packet.AsSpan(8 + i * 4), axes[i]);
        try
        {
            _udp.Send(_packet, PacketSize, _host);
        }
        catch (SocketException)
        {
            // No host listening yet: the next state goes out anyway.
        }
    }

    public void Neutralize() => Send(ControllerState.Neutral);

    public void Dispose()
    {
        Neutralize();
        _udp.Dispose();
    }
}
