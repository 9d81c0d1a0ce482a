// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// The "ENet" peer runs over TCP: one connection per client, messages framed as
// [u32 length][u8 kind][payload], written by one sender per connection (so delivery is ordered
// and reliable for every transfer mode, and messages of several MB go through), read by one
// receiver per connection that queues them for the main thread. The server listens on the TCP
// port and also holds the UDP port that ENet would use, so CreateServer fails with CantCreate
// when either is taken. A client picks its own random id and sends it in its hello; the server
// answers with a welcome, or closes the connection when it is full. DisconnectPeer and Close
// send what is queued before the connection closes.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Godot;

public partial class ENetMultiplayerPeer : MultiplayerPeer
{
    private const byte KindHello = 1;
    private const byte KindWelcome = 2;
    private const byte KindData = 3;

    private sealed class Session
    {
        public volatile bool Closed;
        public bool IsServer;
        public int MaxClients;
        public Socket? Listener;
        public Socket? UdpPort;
        public readonly ConcurrentQueue<(PeerEvent Event, NetConnection? Conn)> Events = new();
        public readonly ConcurrentDictionary<NetConnection, int> Connections = new();
        public readonly ConcurrentDictionary<int, NetConnection> Accepted = new();
    }

    private Session? _session;
    private int _uniqueId;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private readonly Dictionary<int, NetConnection> _peers = new();

    public ENetMultiplayerPeer() { }

    /// <summary>
    /// The maxChannels, inBandwidth and outBandwidth arguments are ignored here, where Godot passes
    /// them to the ENet host it creates. maxClients is not range-checked, unlike Godot, which
    /// rejects values outside 1 to 4095. Here it only limits the count of accepted hellos, so a
    /// value of 0 or less refuses every client.
    /// </summary>
    public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
    {
        if (_session != null) return Error.AlreadyInUse;
        var listener = Listen(port);
        if (listener == null) return Error.CantCreate;
        var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            udp.Bind(new IPEndPoint(IPAddress.Any, ((IPEndPoint)listener.LocalEndPoint!).Port));
        }
        catch (SocketException)
        {
            udp.Dispose();
            listener.Dispose();
            return Error.CantCreate;
        }
        var s = new Session { IsServer = true, MaxClients = maxClients, Listener = listener, UdpPort = udp };
        _session = s;
        _uniqueId = 1;
        _status = ConnectionStatus.Connected;
        _ = AcceptLoop(s);
        return Error.Ok;
    }

    /// <summary>
    /// The channelCount, inBandwidth, outBandwidth and localPort arguments are ignored, so the
    /// socket takes whatever local port the system gives it. Godot uses them to set up its ENet
    /// host and to bind the client's port.
    /// </summary>
    public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0)
    {
        if (_session != null) return Error.AlreadyInUse;
        var addresses = ResolveAll(address);
        if (addresses.Length == 0) return Error.CantCreate;
        var s = new Session();
        _session = s;
        _uniqueId = Random.Shared.Next(2, int.MaxValue);
        _status = ConnectionStatus.Connecting;
        _ = ConnectLoop(s, addresses, port, _uniqueId);
        return Error.Ok;
    }

    /// <summary>
    /// A new ENetPacketPeer that holds only the remote address and port is built on each call,
    /// where Godot hands back the packet peer object it keeps for that id.
    /// </summary>
    public ENetPacketPeer GetPeer(int id) =>
        _peers.TryGetValue(id, out var c) ? new ENetPacketPeer(c.RemoteAddress, c.RemotePort) : null!;

    // ---- MultiplayerPeer ----

    internal override int UniqueIdCore() => _uniqueId;

    internal override ConnectionStatus StatusCore() => _status;

    internal override void DisconnectPeerCore(int peer, bool force)
    {
        if (!_peers.TryGetValue(peer, out var c)) return;
        c.Closing = true;
        if (force)
        {
            c.Silent = true;
            _peers.Remove(peer);
            c.Abort();
            if (_session is { IsServer: false }) CloseCore();
            return;
        }
        c.Disconnect();
    }

    internal override void CloseCore()
    {
        var s = _session;
        _session = null;
        _peers.Clear();
        _status = ConnectionStatus.Disconnected;
        if (s == null) return;
        s.Closed = true;
        s.Listener?.Dispose();
        s.UdpPort?.Dispose();
        foreach (var c in s.Connections.Keys) c.Disconnect();
    }

    internal override bool TakeEvent(out PeerEvent e)
    {
        e = default;
        var s = _session;
        (PeerEvent Event, NetConnection? Conn) item;
        do
        {
            if (s == null || !s.Events.TryDequeue(out item)) return false;
        }
        // Packets still queued from a peer that is being disconnected are dropped.
        while (item.Event.Kind == PeerEventKind.Packet && (item.Conn!.Closing || !_peers.ContainsKey(item.Event.Peer)));
        e = item.Event;
        switch (e.Kind)
        {
            case PeerEventKind.PeerConnected:
                _peers[e.Peer] = item.Conn!;
                break;
            case PeerEventKind.PeerDisconnected:
                _peers.Remove(e.Peer);
                break;
            case PeerEventKind.ConnectionSucceeded:
                _peers[1] = item.Conn!;
                _status = ConnectionStatus.Connected;
                break;
            case PeerEventKind.ConnectionFailed:
                _status = ConnectionStatus.Disconnected;
                break;
            case PeerEventKind.ServerDisconnected:
                _peers.Remove(1);
                _status = ConnectionStatus.Disconnected;
                break;
        }
        return true;
    }

    internal override bool SendTo(int peer, byte[] packet)
    {
        if (!_peers.TryGetValue(peer, out var c) || c.Closing) return false;
        c.Send(KindData, packet);
        return true;
    }

    internal override int[] ConnectedPeers() => _peers.Keys.ToArray();

    // ---- server side ----

    private static Socket? Listen(int port)
    {
        foreach (bool dual in new[] { true, false })
        {
            if (dual && !Socket.OSSupportsIPv6) continue;
            Socket? socket = null;
            try
            {
                socket = dual
                    ? new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp) { DualMode = true }
                    : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Lets a server come back on its port at once (old connections in TIME_WAIT);
                // a second listener on the same port is still refused.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(dual ? IPAddress.IPv6Any : IPAddress.Any, port));
                socket.Listen(64);
                return socket;
            }
            catch (SocketException e)
            {
                socket?.Dispose();
                if (e.SocketErrorCode == SocketError.AddressAlreadyInUse || e.SocketErrorCode == SocketError.AccessDenied)
                    return null;
            }
        }
        return null;
    }

    private static async Task AcceptLoop(Session s)
    {
        while (!s.Closed)
        {
            Socket socket;
            try
            {
                socket = await s.Listener!.AcceptAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }
            if (s.Closed)
            {
                socket.Dispose();
                return;
            }
            var c = new NetConnection(socket);
            s.Connections[c] = 0;
            c.Start((conn, kind, data) => ServerReceived(s, conn, kind, data), conn => ServerClosed(s, conn));
        }
    }

    private static void ServerReceived(Session s, NetConnection c, byte kind, byte[] data)
    {
        if (s.Closed) return;
        if (c.Id == 0)
        {
            if (kind != KindHello || data.Length != 4) { c.Abort(); return; }
            int id = BinaryPrimitives.ReadInt32LittleEndian(data);
            lock (s.Accepted)
            {
                if (id < 2 || s.Accepted.Count >= s.MaxClients || !s.Accepted.TryAdd(id, c))
                {
                    c.Silent = true;
                    c.Abort();
                    return;
                }
                c.Id = id;
            }
            c.Send(KindWelcome, Array.Empty<byte>());
            s.Events.Enqueue((new PeerEvent(PeerEventKind.PeerConnected, id, null), c));
            return;
        }
        if (kind == KindData && !c.Closing)
            s.Events.Enqueue((new PeerEvent(PeerEventKind.Packet, c.Id, data), c));
    }

    private static void ServerClosed(Session s, NetConnection c)
    {
        s.Connections.TryRemove(c, out _);
        if (c.Id == 0) return;
        s.Accepted.TryRemove(c.Id, out _);
        if (!s.Closed && !c.Silent)
            s.Events.Enqueue((new PeerEvent(PeerEventKind.PeerDisconnected, c.Id, null), c));
    }

    // ---- client side ----

    private static IPAddress[] ResolveAll(string address)
    {
        if (string.IsNullOrWhiteSpace(address)) return Array.Empty<IPAddress>();
        if (IPAddress.TryParse(address, out var ip)) return new[] { ip };
        try
        {
            return Dns.GetHostAddresses(address);
        }
        catch (Exception e) when (e is SocketException or ArgumentException)
        {
            return Array.Empty<IPAddress>();
        }
    }

    private static async Task ConnectLoop(Session s, IPAddress[] addresses, int port, int id)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(addresses, port).ConfigureAwait(false);
        }
        catch (Exception)
        {
            socket.Dispose();
            if (!s.Closed) s.Events.Enqueue((new PeerEvent(PeerEventKind.ConnectionFailed, 1, null), null));
            return;
        }
        if (s.Closed)
        {
            socket.Dispose();
            return;
        }
        var c = new NetConnection(socket);
        s.Connections[c] = 0;
        var hello = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(hello, id);
        c.Send(KindHello, hello);
        c.Start((conn, kind, data) =>
        {
            if (s.Closed) return;
            if (kind == KindWelcome && conn.Id == 0)
            {
                conn.Id = 1;
                s.Events.Enqueue((new PeerEvent(PeerEventKind.ConnectionSucceeded, 1, null), conn));
            }
            else if (kind == KindData && conn.Id == 1 && !conn.Closing)
                s.Events.Enqueue((new PeerEvent(PeerEventKind.Packet, 1, data), conn));
        }, conn =>
        {
            s.Connections.TryRemove(conn, out _);
            if (s.Closed || conn.Silent) return;
            var kind = conn.Id == 1 ? PeerEventKind.ServerDisconnected : PeerEventKind.ConnectionFailed;
            s.Events.Enqueue((new PeerEvent(kind, 1, null), conn));
        });
    }
}

public partial class ENetPacketPeer : PacketPeer
{
    /// <summary>
    /// Only the remote address is kept and exposed. Godot's ENetPacketPeer also offers the remote
    /// port, statistics, and per-peer timeout and send controls, none of which exist in this stub.
    /// </summary>
    private readonly string _address;
    private readonly int _port;

    internal ENetPacketPeer(string address, int port)
    {
        _address = address;
        _port = port;
    }

    public string GetRemoteAddress() => _address;
}

// One TCP connection: a sender task draining an ordered queue, a receiver task handing each
// message to the owner. Disconnect closes after the queue is sent; Abort closes at once.
internal sealed class NetConnection
{
    private readonly Socket _socket;
    private readonly NetworkStream _stream;
    private readonly Channel<(byte Kind, byte[] Data)> _out =
        Channel.CreateUnbounded<(byte, byte[])>(new UnboundedChannelOptions { SingleReader = true });
    private int _aborted;

    public volatile int Id;
    // DisconnectPeer was called: nothing more is sent or taken from this peer.
    public volatile bool Closing;
    // Closed without a disconnect event (refused, or forced).
    public volatile bool Silent;
    public readonly string RemoteAddress;
    public readonly int RemotePort;

    public NetConnection(Socket socket)
    {
        _socket = socket;
        _socket.NoDelay = true;
        _stream = new NetworkStream(socket, ownsSocket: false);
        var ep = (IPEndPoint)socket.RemoteEndPoint!;
        var address = ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address;
        RemoteAddress = address.ToString();
        RemotePort = ep.Port;
    }

    public void Start(Action<NetConnection, byte, byte[]> received, Action<NetConnection> closed)
    {
        _ = WriteLoop();
        _ = ReadLoop(received, closed);
    }

    public void Send(byte kind, byte[] data) => _out.Writer.TryWrite((kind, data));

    public void Disconnect() => _out.Writer.TryComplete();

    public void Abort()
    {
        if (System.Threading.Interlocked.Exchange(ref _aborted, 1) != 0) return;
        _out.Writer.TryComplete();
        _socket.Dispose();
    }

    private async Task WriteLoop()
    {
        var header = new byte[5];
        try
        {
            await foreach (var (kind, data) in _out.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
                header[4] = kind;
                await _stream.WriteAsync(header).ConfigureAwait(false);
                if (data.Length > 0) await _stream.WriteAsync(data).ConfigureAwait(false);
            }
            _socket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
            Abort();
        }
    }

    private async Task ReadLoop(Action<NetConnection, byte, byte[]> received, Action<NetConnection> closed)
    {
        var header = new byte[5];
        try
        {
            while (true)
            {
                await _stream.ReadExactlyAsync(header).ConfigureAwait(false);
                int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                if (length < 0) break;
                var data = length == 0 ? Array.Empty<byte>() : new byte[length];
                if (length > 0) await _stream.ReadExactlyAsync(data).ConfigureAwait(false);
                received(this, header[4], data);
            }
        }
        catch (Exception)
        {
        }
        Abort();
        closed(this);
    }
}
