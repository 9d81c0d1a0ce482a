// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// The networking part of MultiplayerApi. With a MultiplayerPeer set, Rpc/RpcId encode the call
// (node path, method name, arguments in the stand-in's own binary format) and hand it to the
// peer; the other side runs the [Rpc] method of the same name on the node at the same path,
// after checking its mode (Authority: only from the server, id 1; AnyPeer: from anyone), with
// GetRemoteSenderId() giving the sender while it runs. A client reaches only the server.
// Each frame of the tree (EngineLoop hooks the tree's process step) takes the peer's queued
// events on the main thread: connections, disconnections, and the calls in arrival order.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Godot;

public partial class MultiplayerApi
{
    public delegate void PeerConnectedEventHandler(long id);
    public delegate void PeerDisconnectedEventHandler(long id);

    public event PeerConnectedEventHandler? PeerConnected;
    public event PeerDisconnectedEventHandler? PeerDisconnected;
    public event Action? ConnectedToServer;
    public event Action? ConnectionFailed;
    public event Action? ServerDisconnected;

    private MultiplayerPeer? _peer;
    private SceneTree? _tree;

    // A peer the game replaces (or sets to null) is closed, so its port is free again.
    public MultiplayerPeer MultiplayerPeer
    {
        // With no peer set this gives null, while Godot's multiplayer starts out with an
        // OfflineMultiplayerPeer.
        get => _peer!;
        set
        {
            if (ReferenceEquals(_peer, value)) return;
            var old = _peer;
            _peer = value;
            UniqueId = value?.GetUniqueId() ?? 1;
            old?.Close();
        }
    }

    public int[] GetPeers() => _peer?.ConnectedPeers() ?? System.Array.Empty<int>();

    public Error Poll()
    {
        var peer = _peer;
        while (peer != null && ReferenceEquals(_peer, peer) && peer.TakeEvent(out var e))
        {
            long id = e.Peer;
            switch (e.Kind)
            {
                case PeerEventKind.PeerConnected:
                    Emit(PeerConnected, h => h(id));
                    break;
                case PeerEventKind.PeerDisconnected:
                    Emit(PeerDisconnected, h => h(id));
                    break;
                case PeerEventKind.ConnectionSucceeded:
                    Emit(PeerConnected, h => h(1));
                    Emit(ConnectedToServer, h => h());
                    break;
                case PeerEventKind.ConnectionFailed:
                    Emit(ConnectionFailed, h => h());
                    break;
                case PeerEventKind.ServerDisconnected:
                    Emit(PeerDisconnected, h => h(1));
                    Emit(ServerDisconnected, h => h());
                    break;
                case PeerEventKind.Packet:
                    ReceiveRpc(e.Peer, e.Data!);
                    break;
            }
        }
        return Error.Ok;
    }

    // Every handler runs, even when one before it throws (reported like the engine does). As a
    // signal connection ends with its object, a method of a freed object is not called (the
    // game subscribes again after a scene reload and never unsubscribes).
    private static void Emit<T>(T? handlers, Action<T> call) where T : Delegate
    {
        if (handlers == null) return;
        foreach (var h in handlers.GetInvocationList())
        {
            if (h.Target is GodotObject target && !GodotObject.IsInstanceValid(target)) continue;
            Node.Guard(() => call((T)h));
        }
    }

    // ---- frames (stand-in only) ----

    private static readonly ConditionalWeakTable<SceneTree, object> Hooked = new();

    // Called by EngineLoop before a tree's frame: from then on the tree's multiplayer takes its
    // peer's events at the start of every process step, before the nodes' _Process.
    internal static void HookFrames(SceneTree tree)
    {
        lock (Hooked)
        {
            if (Hooked.TryGetValue(tree, out _)) return;
            Hooked.Add(tree, new object());
        }
        tree.ProcessFrame += () =>
        {
            var mp = tree.GetMultiplayer();
            mp._tree = tree;
            mp.Poll();
        };
    }

    // ---- sending ----

    partial void OnRpc(Node node, long peerId, StringName method, Variant[] args, ref Error result, ref bool handled)
    {
        var peer = _peer;
        if (peer == null) return;
        handled = true;
        var m = FindRpc(node.GetType(), method, out var config);
        if (m == null || config == null)
        {
            GD.PushError($"Unable to get the RPC configuration for the function \"{method}\" at path: \"{node.GetPath()}\". This happens when the method is missing or not marked for RPCs in the local script.");
            result = Error.InvalidParameter;
            return;
        }
        if (!node.IsInsideTree())
        {
            GD.PushError("Trying to call an RPC on a node which is not inside SceneTree.");
            result = Error.Unconfigured;
            return;
        }
        int self = UniqueId;
        if (peerId == self)
        {
            if (!config.CallLocal)
            {
                GD.PushError($"RPC '{method}' on yourself is not allowed by selected mode.");
                result = Error.InvalidParameter;
                return;
            }
            RunRpc(node, m, args, self);
            result = Error.Ok;
            return;
        }
        if (peer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Connected)
        {
            GD.PushError("Trying to call an RPC via a multiplayer peer which is not connected.");
            result = Error.ConnectionError;
            return;
        }
        byte[] packet;
        try
        {
            packet = EncodeRpc(node.GetPath(), method, args);
        }
        catch (NotSupportedException e)
        {
            GD.PushError(e.Message);
            result = Error.InvalidParameter;
            return;
        }
        // The transfer mode and channel named by the Rpc attribute are not read. Every call goes
        // out the same way through SendTo, while Godot sends each call with the mode and channel
        // its attribute names.
        if (peerId > 0)
        {
            if (!peer.SendTo((int)peerId, packet))
            {
                GD.PushError($"Attempt to call RPC '{method}' with unknown peer ID: {peerId}.");
                result = Error.InvalidParameter;
                return;
            }
        }
        else
        {
            // 0 = every peer, -id = every peer but id.
            foreach (var id in peer.ConnectedPeers())
                if (id != -peerId) peer.SendTo(id, packet);
        }
        if (config.CallLocal && peerId <= 0 && -peerId != self) RunRpc(node, m, args, self);
        result = Error.Ok;
    }

    // ---- receiving ----

    private void ReceiveRpc(int from, byte[] packet)
    {
        string path, method;
        Variant[] args;
        try
        {
            DecodeRpc(packet, out path, out method, out args);
        }
        catch (Exception e) when (e is IOException or NotSupportedException or ArgumentException)
        {
            GD.PushError($"Invalid packet received from peer {from}: {e.Message}");
            return;
        }
        var tree = _tree ?? SceneTree.Current;
        var node = tree?.Root.GetNodeOrNull(path);
        if (node == null)
        {
            GD.PushError($"Invalid packet received. Unable to find requested node: \"{path}\".");
            return;
        }
        var m = FindRpc(node.GetType(), method, out var config);
        if (m == null || config == null)
        {
            GD.PushError($"Invalid packet received. Requested method \"{method}\" was not found or is not an RPC on node \"{path}\".");
            return;
        }
        // Authority is always taken to be peer 1 here. Godot compares the sender with the node's
        // multiplayer authority, which is 1 by default and can be changed with
        // SetMultiplayerAuthority.
        bool allowed = config.Mode switch
        {
            RpcMode.AnyPeer => true,
            RpcMode.Authority => from == 1,
            _ => false,
        };
        if (!allowed)
        {
            GD.PushError($"RPC '{method}' is not allowed on node {path} from: {from}. Mode is {(long)config.Mode}, authority is 1.");
            return;
        }
        RunRpc(node, m, args, from);
    }

    private void RunRpc(Node node, MethodInfo m, Variant[] args, int sender)
    {
        var ps = m.GetParameters();
        int required = 0;
        foreach (var p in ps)
            if (!p.IsOptional) required++;
        if (args.Length < required || args.Length > ps.Length)
        {
            GD.PushError($"Invalid call for function {m.Name}. Expected {ps.Length} arguments, got {args.Length}.");
            return;
        }
        int previous = RemoteSenderId;
        RemoteSenderId = sender;
        try
        {
            GodotObject.Invoke(m, node, GodotObject.ConvertArguments(ps, args));
        }
        catch (Exception e)
        {
            EngineLoop.ReportException(e);
        }
        finally
        {
            RemoteSenderId = previous;
        }
    }

    private static readonly ConcurrentDictionary<(Type, string), (MethodInfo?, RpcAttribute?)> RpcMethods = new();

    private static MethodInfo? FindRpc(Type type, string name, out RpcAttribute? config)
    {
        var found = RpcMethods.GetOrAdd((type, name), static key =>
        {
            for (var t = key.Item1; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == key.Item2 && m.GetCustomAttribute<RpcAttribute>() is { } a)
                        return (m, a);
            return (null, null);
        });
        config = found.Item2;
        return found.Item1;
    }

    // ---- wire format: path, method, argument count, then each Variant as type + value ----

    private static byte[] EncodeRpc(string path, string method, Variant[] args)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(path);
            w.Write(method);
            w.Write(args.Length);
            foreach (var a in args) WriteVariant(w, a);
        }
        return ms.ToArray();
    }

    private static void DecodeRpc(byte[] packet, out string path, out string method, out Variant[] args)
    {
        using var r = new BinaryReader(new MemoryStream(packet), Encoding.UTF8);
        path = r.ReadString();
        method = r.ReadString();
        int count = r.ReadInt32();
        if (count < 0 || count > packet.Length) throw new IOException("bad argument count");
        args = new Variant[count];
        for (int i = 0; i < count; i++) args[i] = ReadVariant(r);
    }

    private static void WriteVariant(BinaryWriter w, Variant v)
    {
        var type = v.VariantType;
        w.Write((byte)type);
        switch (type)
        {
            case Variant.Type.Nil:
                break;
            case Variant.Type.Bool:
                w.Write(v.AsBool());
                break;
            case Variant.Type.Int:
                w.Write(v.AsInt64());
                break;
            case Variant.Type.Float:
                w.Write(v.AsDouble());
                break;
            case Variant.Type.String:
            case Variant.Type.StringName:
                w.Write(v.AsString());
                break;
            case Variant.Type.Vector2:
                var v2 = v.AsVector2();
                w.Write(v2.X); w.Write(v2.Y);
                break;
            case Variant.Type.Vector2I:
                var v2i = v.AsVector2I();
                w.Write(v2i.X); w.Write(v2i.Y);
                break;
            case Variant.Type.Vector3:
                var v3 = v.AsVector3();
                w.Write(v3.X); w.Write(v3.Y); w.Write(v3.Z);
                break;
            case Variant.Type.Vector3I:
                var v3i = v.AsVector3I();
                w.Write(v3i.X); w.Write(v3i.Y); w.Write(v3i.Z);
                break;
            case Variant.Type.Color:
                var c = v.AsColor();
                w.Write(c.R); w.Write(c.G); w.Write(c.B); w.Write(c.A);
                break;
            case Variant.Type.PackedByteArray:
                var bytes = v.AsByteArray();
                w.Write(bytes.Length);
                w.Write(bytes);
                break;
            case Variant.Type.PackedInt32Array:
                var ints = v.AsInt32Array();
                w.Write(ints.Length);
                foreach (var x in ints) w.Write(x);
                break;
            case Variant.Type.PackedInt64Array:
                var longs = v.AsInt64Array();
                w.Write(longs.Length);
                foreach (var x in longs) w.Write(x);
                break;
            case Variant.Type.PackedFloat32Array:
                var floats = v.AsFloat32Array();
                w.Write(floats.Length);
                foreach (var x in floats) w.Write(x);
                break;
            case Variant.Type.PackedStringArray:
                var strings = v.AsStringArray();
                w.Write(strings.Length);
                foreach (var x in strings) w.Write(x ?? "");
                break;
            case Variant.Type.PackedVector3Array:
                var vectors = v.AsVector3Array();
                w.Write(vectors.Length);
                foreach (var x in vectors) { w.Write(x.X); w.Write(x.Y); w.Write(x.Z); }
                break;
            // Arrays, dictionaries, transforms, quaternions and any other type not listed above
            // are refused here, while Godot's encoder can send them as RPC arguments.
            default:
                throw new NotSupportedException($"The stand-in cannot send a {type} as an RPC argument.");
        }
    }

    private static Variant ReadVariant(BinaryReader r)
    {
        var type = (Variant.Type)r.ReadByte();
        switch (type)
        {
            case Variant.Type.Nil: return default;
            case Variant.Type.Bool: return r.ReadBoolean();
            case Variant.Type.Int: return r.ReadInt64();
            case Variant.Type.Float: return r.ReadDouble();
            case Variant.Type.String: return r.ReadString();
            case Variant.Type.StringName: return new StringName(r.ReadString());
            case Variant.Type.Vector2: return new Vector2(r.ReadSingle(), r.ReadSingle());
            case Variant.Type.Vector2I: return new Vector2I(r.ReadInt32(), r.ReadInt32());
            case Variant.Type.Vector3: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            case Variant.Type.Vector3I: return new Vector3I(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            case Variant.Type.Color: return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            case Variant.Type.PackedByteArray: return r.ReadBytes(Length(r, 1));
            case Variant.Type.PackedInt32Array:
            {
                var a = new int[Length(r, 4)];
                for (int i = 0; i < a.Length; i++) a[i] = r.ReadInt32();
                return a;
            }
            case Variant.Type.PackedInt64Array:
            {
                var a = new long[Length(r, 8)];
                for (int i = 0; i < a.Length; i++) a[i] = r.ReadInt64();
                return a;
            }
            case Variant.Type.PackedFloat32Array:
            {
                var a = new float[Length(r, 4)];
                for (int i = 0; i < a.Length; i++) a[i] = r.ReadSingle();
                return a;
            }
            case Variant.Type.PackedStringArray:
            {
                var a = new string[Length(r, 1)];
                for (int i = 0; i < a.Length; i++) a[i] = r.ReadString();
                return a;
            }
            case Variant.Type.PackedVector3Array:
            {
                var a = new Vector3[Length(r, 12)];
                for (int i = 0; i < a.Length; i++) a[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                return a;
            }
            default:
                throw new NotSupportedException($"unknown argument type {type}");
        }
    }

    private static int Length(BinaryReader r, int elementSize)
    {
        int n = r.ReadInt32();
        if (n < 0 || (long)n * elementSize > r.BaseStream.Length - r.BaseStream.Position)
            throw new IOException("bad array length");
        return n;
    }
}
