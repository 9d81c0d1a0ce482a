// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// UDP over a real IPv4 socket: Bind (port 0 = any free port), broadcast, a destination for
// PutPacket, and the sender of the last packet taken. Datagrams waiting in the socket are
// read when the game asks for the packet count, so nothing runs in the background.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Godot;

public partial class PacketPeerUdp : PacketPeer
{
    private Socket? _socket;
    private bool _broadcast;
    private IPEndPoint? _dest;
    private IPEndPoint? _lastFrom;
    private readonly Queue<(byte[] Data, IPEndPoint From)> _received = new();
    private readonly byte[] _buffer = new byte[65536];

    public PacketPeerUdp() { }

    public Error Bind(int port, string bindAddress = "*", int recvBufSize = 65536)
    {
        if (_socket != null) return Error.AlreadyInUse;
        IPAddress address = IPAddress.Any;
        if (bindAddress != "*" && !IPAddress.TryParse(bindAddress, out address!)) return Error.InvalidParameter;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.ReceiveBufferSize = recvBufSize;
            socket.EnableBroadcast = _broadcast;
            socket.Bind(new IPEndPoint(address, port));
        }
        catch (SocketException)
        {
            socket.Dispose();
            return Error.Unavailable;
        }
        _socket = socket;
        return Error.Ok;
    }

    public void Close()
    {
        _socket?.Dispose();
        _socket = null;
        _received.Clear();
    }

    public void SetBroadcastEnabled(bool enabled)
    {
        _broadcast = enabled;
        if (_socket != null) _socket.EnableBroadcast = enabled;
    }

    public Error SetDestAddress(string host, int port)
    {
        var ip = Resolve(host);
        if (ip == null) return Error.CantResolve;
        _dest = new IPEndPoint(ip, port);
        return Error.Ok;
    }

    public string GetPacketIP() => _lastFrom?.Address.ToString() ?? "";

    public int GetPacketPort() => _lastFrom?.Port ?? 0;

    internal override int AvailablePackets()
    {
        if (_socket == null) return _received.Count;
        try
        {
            while (_socket.Available > 0)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = _socket.ReceiveFrom(_buffer, ref from);
                _received.Enqueue((_buffer.AsSpan(0, n).ToArray(), (IPEndPoint)from));
            }
        }
        catch (SocketException)
        {
        }
        return _received.Count;
    }

    internal override byte[]? NextPacket()
    {
        if (_received.Count == 0 && AvailablePackets() == 0) return null;
        var (data, from) = _received.Dequeue();
        _lastFrom = from;
        return data;
    }

    internal override Error SendPacket(byte[] buffer)
    {
        if (_dest == null) return Error.Unconfigured;
        if (_socket == null)
        {
            var err = Bind(0);
            if (err != Error.Ok) return err;
        }
        try
        {
            _socket!.SendTo(buffer, _dest);
            return Error.Ok;
        }
        catch (SocketException)
        {
            return Error.Failed;
        }
    }

    // An IPv4 address for a literal or a host name; null when it does not resolve.
    internal static IPAddress? Resolve(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;
        if (IPAddress.TryParse(host, out var ip)) return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        try
        {
            foreach (var a in Dns.GetHostAddresses(host))
                if (a.AddressFamily == AddressFamily.InterNetwork) return a;
        }
        catch (SocketException)
        {
        }
        catch (ArgumentException)
        {
        }
        return null;
    }
}
