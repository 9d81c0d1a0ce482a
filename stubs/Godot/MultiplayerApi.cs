// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Without a peer the game is its own server: unique id 1, IsServer() true, no remote sender.
// Partial: the networking part of the stand-in adds peers and transport in its own file, sets
// UniqueId/RemoteSenderId, and takes RPCs through OnRpc (unhandled RPCs reach nobody but, when
// the method says CallLocal, the local node).
using System.Reflection;

namespace Godot;

public partial class MultiplayerApi : RefCounted
{
    public enum RpcMode : long
    {
        Disabled = 0,
        AnyPeer = 1,
        Authority = 2,
    }

    public MultiplayerApi() { }

    internal int UniqueId { get; set; } = 1;
    internal int RemoteSenderId { get; set; }

    public int GetUniqueId() => UniqueId;

    public bool IsServer() => UniqueId == 1;

    public int GetRemoteSenderId() => RemoteSenderId;

    partial void OnRpc(Node node, long peerId, StringName method, Variant[] args, ref Error result, ref bool handled);

    // peerId 0 = every peer.
    internal Error SendRpc(Node node, long peerId, StringName method, Variant[] args)
    {
        var result = Error.Ok;
        bool handled = false;
        OnRpc(node, peerId, method, args, ref result, ref handled);
        if (handled) return result;
        var m = node.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var rpc = m?.GetCustomAttribute<RpcAttribute>();
        if (rpc == null)
        {
            GD.PushError($"RPC '{method}' is not allowed on node {node.GetPath()} from: {UniqueId}. Mode is 0, authority is 1.");
            return Error.InvalidParameter;
        }
        if (rpc.CallLocal && (peerId == 0 || peerId == UniqueId))
        {
            int previous = RemoteSenderId;
            RemoteSenderId = UniqueId;
            try
            {
                node.Call(method, args);
            }
            finally
            {
                RemoteSenderId = previous;
            }
        }
        return Error.Ok;
    }
}

public partial class MultiplayerPeer
{
    public enum TransferModeEnum : long
    {
        Unreliable = 0,
        UnreliableOrdered = 1,
        Reliable = 2,
    }
}
