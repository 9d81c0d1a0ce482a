using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Godot;
using QubeQraft.Claims;
using QubeQraft.Core;
using QubeQraft.Net;
using QubeQraft.Persistence;
using QubeQraft.UI;
using Xunit;

namespace QubeQraft.Tests;

/// <summary>
/// A server (dedicated, or a listen host) and a client as two scene trees in this process, over
/// loopback. They share the game's static state and user:// folder, which a pair of processes would
/// not; what a server keeps there (world name, port, ban list, admin password) does not disturb the
/// client. One exception: SimPause is set from the client's open screens and would freeze the
/// server's mobs too, so the client starts without the first-run tutorial.
/// </summary>
public class NetTests : IDisposable
{
    // The session settings are static: what these runs set is put back after each test.
    private readonly (System.Reflection.FieldInfo Field, object? Value)[] _config =
        typeof(GameConfig).GetFields().Select(f => (f, f.GetValue(null))).ToArray();

    public void Dispose()
    {
        foreach (var (field, value) in _config) field.SetValue(null, value);
    }

    // Lines typed on the server's console (it reads Console.In on its own thread).
    private sealed class ConsoleInput : TextReader
    {
        public readonly BlockingCollection<string> Lines = new();
        public override string? ReadLine() => Lines.Take();
    }


    // The server tree (fresh user:// folder, settings that keep the client's frames short and free
    // of the first-run tutorial) and the client tree at its main menu.
    private static (SceneTree Server, SceneTree Client) Start(int port, Action? beforeServer = null, bool host = false)
    {
        GameHost.FreshUserDir();
        Settings.Load();
        Settings.TutorialDone = true;
        Settings.ViewDistance = 2;
        Settings.Save();
        GameConfig.CharacterName = "hero";
        beforeServer?.Invoke();
        if (host)
        {
            // As the menu's "Hostuj w sieci" leaves it for the reloaded scene.
            GameConfig.Kind = SessionKind.Host;
            GameConfig.AutoStart = true;
            GameConfig.Port = port;
            GameConfig.WorldName = "w1";
        }
        var server = host ? StartTree() : StartTree("--server", "--port", port.ToString(), "--world", "w1", "--seed", "4242");
        return (server, StartTree());
    }

    // As GameHost.Start, on the same user:// folder.
    private static SceneTree StartTree(params string[] args)
    {
        var tree = EngineLoop.Start(args, Array.Empty<string>());
        var main = new Main { Name = "Main" };
        tree.Root.AddChild(main);
        tree.CurrentScene = main;
        return tree;
    }

    private static bool Run(SceneTree server, SceneTree client, Func<bool> done, int maxFrames = 600)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (done()) return true;
            EngineLoop.SetCurrent(server);
            EngineLoop.Iteration(server, 1.0 / 60.0);
            EngineLoop.SetCurrent(client);
            EngineLoop.Iteration(client, 1.0 / 60.0);
        }
        return done();
    }

    private static T? Find<T>(Node n) where T : class =>
        n as T ?? n.GetChildren().Select(Find<T>).FirstOrDefault(f => f != null);

    // The menu's "Dołącz przez adres" field, as a player types host:port and presses Enter.
    private static void JoinFromMenu(SceneTree client, int port)
    {
        var menu = Find<MainMenu>(client.Root)!;
        menu.DevOpenSection("multiplayer");
        var addr = Find<LineEdit>(menu)!;
        addr.EmitSignal(LineEdit.SignalName.TextSubmitted, $"127.0.0.1:{port}");
    }

    private static World.World? WorldOf(SceneTree tree) => tree.Root.GetNodeOrNull<World.World>("Main/World");
    private static NetSync NetOf(SceneTree tree) => tree.Root.GetNode<NetSync>("Main/Net");

    private static bool Joined(SceneTree client) => WorldOf(client) is { Active: true };

    // Back at the menu with the message the menu shows after a failed join.
    private static string? MenuError(SceneTree client) =>
        Find<MainMenu>(client.Root) != null ? Find<AcceptDialog>(client.Root)?.DialogText : null;

    [Fact]
    public void ClientJoinsFromMenuGetsWorldEditsAndMobsThenLosesServer()
    {
        int port = GameHost.FreePort();
        var (server, client) = Start(port, () =>
        {
            // A rejoining character, and a plot of the host's, both saved with world w1.
            PlayerStateSave.Save("w1", GameConfig.CharacterName, new Vector3(40.5f, 30f, 40.5f), 0);
            var claims = new ClaimManager();
            claims.AddOrTogglePost(1, 0, 60, 30, 60, out _);
            claims.AddOrTogglePost(1, 0, 70, 30, 70, out _);
            claims.Save("w1");
        });
        var sWorld = WorldOf(server)!;
        var sNet = NetOf(server);
        sNet.ForceEditInDim(0, 300, 50, 300, 1);

        JoinFromMenu(client, port);
        Assert.True(Run(server, client, () => Joined(client), 900));
        var cWorld = WorldOf(client)!;
        var cNet = NetOf(client);
        var player = client.Root.GetNode<Player.Player>("Main/Player");
        Assert.True(Run(server, client, () => Math.Abs(player.GlobalPosition.X - 40.5f) < 0.01f
            && Math.Abs(player.GlobalPosition.Z - 40.5f) < 0.01f
            && cWorld.EditAtInDim(0, 300, 50, 300) == 1 && !cNet.CanLocalPlayerEdit(65, 30, 65), 120));
        Assert.Equal(4242, cWorld.Seed);
        Assert.Equal(sWorld.Theme, cWorld.Theme);
        Assert.Equal(1, cWorld.EditAtInDim(0, 300, 50, 300));
        Assert.False(cNet.CanLocalPlayerEdit(65, 30, 65));
        Assert.True(cNet.CanLocalPlayerEdit(80, 30, 80));
        Assert.Equal(40.5f, player.GlobalPosition.X, 0.01f);
        Assert.Equal(40.5f, player.GlobalPosition.Z, 0.01f);
        Assert.Contains("hero", sNet.RunAdminCommand(1, "list"));

        // A block each way, and a mob the server spawns near the player.
        sNet.ForceEditInDim(0, 301, 50, 300, 2);
        Assert.True(Run(server, client, () => cWorld.EditAtInDim(0, 301, 50, 300) == 2, 120));
        var at = player.GlobalPosition;
        int bx = Mathf.FloorToInt(at.X) + 2, by = Mathf.FloorToInt(at.Y) + 1, bz = Mathf.FloorToInt(at.Z);
        // The client's edit, until the server has the player's rejoin position to check its reach.
        Assert.True(Run(server, client, () => { cNet.SubmitEdit(bx, by, bz, 1); return sWorld.EditAtInDim(0, bx, by, bz) == 1; }, 120));
        server.Root.GetNode<Mobs.MobManager>("Main/Mobs").SpawnForDungeon("zombie", at + new Vector3(3, 0, 0), 1f, -1);
        Assert.True(Run(server, client, () => cNet.MobAvatars.Any(a => a.GlobalPosition.DistanceTo(at) < 6f), 120));

        // The server stops: the client is back at the menu with the join error.
        sNet.RunAdminCommand(1, "stop");
        Assert.True(Run(server, client, () => MenuError(client) != null, 300));
        Assert.Contains("Nie udało się połączyć", MenuError(client));
        Assert.Null(client.GetMultiplayer().MultiplayerPeer);
        // Nobody listens any more: the next join fails back to the menu the same way.
        Assert.Contains("Nie udało się połączyć", JoinRefused(server, client, port));
    }

    // Joins from the menu and waits until the client is back at the menu with a message.
    private static string? JoinRefused(SceneTree server, SceneTree client, int port)
    {
        JoinFromMenu(client, port);
        Run(server, client, () => false, 2);
        Run(server, client, () => MenuError(client) != null, 600);
        return MenuError(client);
    }

    [Fact]
    public void BannedPlayerIsRefusedByAddressAndByIdentity()
    {
        int port = GameHost.FreePort();
        var console = new ConsoleInput();
        var stdin = Console.In;
        Console.SetIn(console);
        try
        {
            var (server, client) = Start(port);
            JoinFromMenu(client, port);
            Assert.True(Run(server, client, () => Joined(client), 900));

            // Banned from the server's console by name: the client is dropped with the reason.
            console.Lines.Add("/ban hero oszustwo");
            Assert.True(Run(server, client, () => MenuError(client) != null, 300));
            Assert.Equal("Masz bana na tym serwerze.\nPowód: oszustwo", MenuError(client));
            Assert.Equal(2, BanList.Entries.Count);

            // Refused by address, then, with the address unbanned, by identity; then let in.
            Assert.Equal("Masz bana na tym serwerze.\nPowód: oszustwo", JoinRefused(server, client, port));
            console.Lines.Add("/unban 127.0.0.1");
            Run(server, client, () => BanList.Entries.Count == 1, 60);
            Assert.Equal("Masz bana na tym serwerze.\nPowód: oszustwo", JoinRefused(server, client, port));
            console.Lines.Add("/unban " + ClientIdentity.Get());
            Run(server, client, () => BanList.Entries.Count == 0, 60);
            JoinFromMenu(client, port);
            Assert.True(Run(server, client, () => Joined(client), 900));
        }
        finally
        {
            Console.SetIn(stdin);
        }
    }

    [Fact]
    public void ClientAdminConsoleRunsCommandsAfterServerAuth()
    {
        int port = GameHost.FreePort();
        var (server, client) = Start(port, () =>
        {
            var cfg = new ConfigFile();
            cfg.SetValue("admin", "password", "tajne");
            cfg.Save("user://server_admin.cfg");
        });
        JoinFromMenu(client, port);
        Assert.True(Run(server, client, () => Joined(client), 900));
        var player = client.Root.GetNode<Player.Player>("Main/Player");
        var net = NetOf(client);
        string replies = "";
        net.AdminReplyReceived += r => replies += r + "\n";

        // Before auth the server refuses commands.
        net.SendAdminCommand("list");
        Assert.True(Run(server, client, () => replies.Contains("Brak uprawnień"), 120));

        // The admin panel as the game opens it (Main's "admincon" screen): password first.
        var console = new AdminConsole { Name = "AdminConsole" };
        client.Root.GetNode("Main").AddChild(console);
        console.Setup(player);
        console.Open();
        var fields = console.FindChildren("*", "LineEdit", true, false).Cast<LineEdit>().ToList();
        var pass = fields.First(f => f.Secret);
        var cmd = fields.First(f => f.PlaceholderText.StartsWith("komenda"));
        var status = console.FindChildren("*", "Label", true, false).Cast<Label>();
        pass.Text = "zle";
        pass.EmitSignal(LineEdit.SignalName.TextSubmitted, pass.Text);
        Assert.True(Run(server, client, () => status.Any(l => l.Text == "Złe hasło."), 120));
        Assert.False(cmd.IsVisibleInTree());
        pass.Text = "tajne";
        pass.EmitSignal(LineEdit.SignalName.TextSubmitted, pass.Text);
        Assert.True(Run(server, client, () => cmd.IsVisibleInTree(), 120));

        int dirt = player.Inventory.CountItem((int)Items.ItemId.Dirt);
        cmd.Text = "give me Dirt 5";
        cmd.EmitSignal(LineEdit.SignalName.TextSubmitted, cmd.Text);
        Assert.True(Run(server, client, () => player.Inventory.CountItem((int)Items.ItemId.Dirt) == dirt + 5
            && replies.Contains("Dano 5× Dirt → hero"), 120));
        Assert.Contains("Dano 5× Dirt → hero", replies);
    }

    // The menu's "Sprawdź" on a saved server: a direct query to the discovery port.
    private static ServerProbe.ServerInfo Probe(SceneTree server, SceneTree client, int port)
    {
        var found = new System.Collections.Generic.List<ServerProbe.ServerInfo>();
        var probe = new ServerProbe { Result = found.Add };
        client.Root.AddChild(probe);
        probe.Begin();
        probe.Ping("127.0.0.1", port);
        Assert.True(Run(server, client, () => found.Count > 0, 120));
        return found[0];
    }

    [Fact]
    public void ClientGetsTheServersSafeZoneAndFallsInItUnhurt()
    {
        int port = GameHost.FreePort();
        var (server, client) = Start(port, () => WorldMetaStore.Save("w1", new WorldMeta
        {
            Zones = new() { new World.SafeZone { Name = "strefa", MinX = -500, MaxX = 500, MinY = -10, MaxY = 200, MinZ = -500, MaxZ = 500, Exact = true } },
        }));
        JoinFromMenu(client, port);
        // The client's session start emptied the meta both trees share, and the join sends that
        // meta; once it has arrived, the meta the server's own process keeps is put back and the
        // client asks for the world once more.
        var emptied = WorldMetaStore.Current;
        Assert.True(Run(server, client, () => Joined(client) && WorldMetaStore.Current != emptied, 900));
        WorldMetaStore.Current = WorldMetaStore.Load("w1");
        NetOf(client).RpcId(1, "RequestWorld");
        Assert.True(Run(server, client, () => World.SafeZoneDb.WorldZones.Count > 0, 120));
        Assert.Equal("strefa", Assert.Single(World.SafeZoneDb.WorldZones).Name);

        // Twelve blocks above a stone block inside the zone: a fall that hurts outside it.
        NetOf(server).ForceEditInDim(0, 8, 60, 8, 1);
        var player = client.Root.GetNode<Player.Player>("Main/Player");
        var c = player.Character;
        Assert.True(Run(server, client, () => WorldOf(client)!.EditAtInDim(0, 8, 60, 8) == 1, 120));
        player.AdminTeleport(8.5f, 73f, 8.5f);
        Run(server, client, () => false, 20);
        Assert.True(Run(server, client, () => player.IsOnFloor(), 300));
        Assert.Equal(61f, player.GlobalPosition.Y, 0.1f);
        Assert.Equal(c.MaxHealth, c.Health);
    }

    [Fact]
    public void ProbeFindsServerWithNameAndPlayerCount()
    {
        int port = GameHost.FreePort();
        var (server, client) = Start(port);
        JoinFromMenu(client, port);
        Assert.True(Run(server, client, () => Joined(client), 900));
        var found = Probe(server, client, port);
        Assert.Equal("w1", found.Name);
        Assert.Equal(1, found.Players);
        Assert.Equal(GameConfig.MaxPlayers, found.Max);
        Assert.Equal(port, found.GamePort);
        Assert.Equal("127.0.0.1", found.Ip);
    }

    [Fact]
    public void ListenHostAndClientSeeEachOther()
    {
        int port = GameHost.FreePort();
        var (host, client) = Start(port, host: true);
        JoinFromMenu(client, port);
        Assert.True(Run(host, client, () => Joined(client), 900));
        var hostPlayer = host.Root.GetNode<Player.Player>("Main/Player");
        var clientPlayer = client.Root.GetNode<Player.Player>("Main/Player");
        bool Sees(SceneTree tree, int peer, Player.Player other) =>
            NetOf(tree).GetNodeOrNull<RemoteAvatar>("RemotePlayer_" + peer) is { } a
            && a.GlobalPosition.DistanceTo(other.GlobalPosition) < 0.1f;
        Assert.True(Run(host, client, () => Sees(client, 1, hostPlayer) && Sees(host, NetOf(client).LocalId, clientPlayer), 300));

        // The host's own player counts in the discovery reply.
        Assert.Equal(2, Probe(host, client, port).Players);
    }

    [Fact]
    public void PlayerWhoQuitsLeavesTheParty()
    {
        int port = GameHost.FreePort();
        var (host, client) = Start(port, host: true);
        JoinFromMenu(client, port);
        Assert.True(Run(host, client, () => Joined(client), 900));
        var label = host.Root.GetNode<Player.Player>("Main/Player").PartyLabel;
        // The host's invite key, until the client's position has arrived.
        Assert.True(Run(host, client, () => { NetOf(host).RequestPartyInvite(); return label.Text == "Party: 2"; }, 300));
        client.Quit();
        EngineLoop.Iteration(client, 1.0 / 60.0);
        EngineLoop.SetCurrent(host);
        Assert.True(GameHost.RunUntil(host, () => label.Text == "Party: 1", 300));
    }
}
