using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Godot;
using QubeQraft.Core;
using Xunit;

// The game keeps its session in static classes, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QubeQraft.Tests;

/// <summary>Starts the game on the engine stand-in as host/Program.cs does, in this process.</summary>
public static class GameHost
{
    public static readonly string Root = Path.GetDirectoryName(Path.GetDirectoryName(SourcePath()))!;

    private static string SourcePath([CallerFilePath] string path = "") => path;

    /// <summary>A fresh, empty user:// folder; res:// is the project folder.</summary>
    public static string FreshUserDir()
    {
        EngineLoop.ProjectRoot = Root;
        string dir = Path.Combine(Path.GetTempPath(), "qq-tests", Guid.NewGuid().ToString("N"));
        EngineLoop.UserDir = dir;
        // A new session starts from the game's own defaults.
        typeof(GameConfig).TypeInitializer!.Invoke(null, null);
        return dir;
    }

    /// <summary>Loads data/ into the registries, as Main does at start.</summary>
    public static void LoadContent()
    {
        if (string.IsNullOrEmpty(EngineLoop.UserDir) || !EngineLoop.UserDir.Contains("qq-tests")) FreshUserDir();
        Data.JsonContentLoader.LoadAll();
    }

    /// <summary>A new scene tree with Main as the current scene, given the host's arguments.</summary>
    public static SceneTree Start(params string[] args)
    {
        FreshUserDir();
        int split = Array.FindIndex(args, a => a is "--" or "++");
        var tree = EngineLoop.Start(split < 0 ? args : args[..split].Concat(args[(split + 1)..]).ToArray(), split < 0 ? Array.Empty<string>() : args[(split + 1)..]);
        var main = new Main { Name = "Main" };
        tree.Root.AddChild(main);
        tree.CurrentScene = main;
        return tree;
    }

    /// <summary>Runs frames until done() or the game quits; false when maxFrames ran out first.</summary>
    public static bool RunUntil(SceneTree tree, Func<bool> done, int maxFrames = 1200)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (done()) return true;
            if (!EngineLoop.Iteration(tree, 1.0 / 60.0)) return done();
        }
        return done();
    }

    /// <summary>Runs action with the game's printed output captured.</summary>
    public static string Capture(Action action)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { action(); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }

    /// <summary>A free game port (TCP and UDP) with the discovery port above it free too.</summary>
    public static int FreePort()
    {
        while (true)
        {
            var tcp = new TcpListener(IPAddress.Any, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            try
            {
                // The server also holds the UDP game port and discovery one above it.
                using var game = new UdpClient(port);
                using var discovery = new UdpClient(port + 1);
                return port;
            }
            catch (SocketException) { }
        }
    }
}
