// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A peer that sends and receives whole packets; the concrete peers (PacketPeerUdp, the
// multiplayer peers) supply the transport.
namespace Godot;

public partial class PacketPeer : RefCounted
{
    internal PacketPeer() { }

    public int GetAvailablePacketCount() => AvailablePackets();

    public byte[] GetPacket() => NextPacket() ?? System.Array.Empty<byte>();

    public Error PutPacket(byte[] buffer) => SendPacket(buffer ?? System.Array.Empty<byte>());

    internal virtual int AvailablePackets() => 0;
    internal virtual byte[]? NextPacket() => null;
    internal virtual Error SendPacket(byte[] buffer) => Error.Unavailable;
}
