// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// The peer a MultiplayerApi runs on. The transport lives in ENetMultiplayerPeer; MultiplayerApi
// takes the peer's events (connections, packets) on the main thread during a frame.
using System;

namespace Godot;

public partial class MultiplayerPeer : PacketPeer
{
    public enum ConnectionStatus : long
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
    }

    internal MultiplayerPeer() { }

    public void DisconnectPeer(int peer, bool force = false) => DisconnectPeerCore(peer, force);

    public void Close() => CloseCore();

    public int GetUniqueId() => UniqueIdCore();

    public ConnectionStatus GetConnectionStatus() => StatusCore();

    internal virtual void DisconnectPeerCore(int peer, bool force) { }
    internal virtual void CloseCore() { }
    internal virtual int UniqueIdCore() => 0;
    internal virtual ConnectionStatus StatusCore() => ConnectionStatus.Disconnected;

    // ---- what MultiplayerApi uses (main thread) ----

    // Takes the next event received since the last frame; false when none is waiting.
    internal virtual bool TakeEvent(out PeerEvent e)
    {
        e = default;
        return false;
    }

    // Queues a packet for a connected peer (in order, reliably); false for an unknown peer.
    internal virtual bool SendTo(int peer, byte[] packet) => false;

    internal virtual int[] ConnectedPeers() => Array.Empty<int>();
}

internal enum PeerEventKind
{
    PeerConnected,
    PeerDisconnected,
    Packet,
    ConnectionSucceeded,
    ConnectionFailed,
    ServerDisconnected,
}

internal readonly record struct PeerEvent(PeerEventKind Kind, int Peer, byte[]? Data);
