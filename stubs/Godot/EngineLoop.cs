// Stand-in only (not part of the Godot API): the driver the host and the tests use in place of
// the engine's main loop. Start creates a scene tree and hands it the command line; Run is the
// host's loop in real time; Iteration runs one frame (physics process, process, timers, tweens,
// deferred calls, redraws, queued frees) and returns false once the game called SceneTree.Quit;
// that last frame also shuts the tree down (every node gets _ExitTree and is freed), as the
// engine does when it quits.
// As in the engine, an exception thrown by a game callback is printed and the frame goes on
// (tests can count or rethrow them). Several trees may run in one process (client and server
// in a test): each keeps its own command line, and static calls go to the current tree.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Godot;

public static class EngineLoop
{
    private static SceneTree? _tree;
    private static int _exceptionCount;

    public static SceneTree Start(string[] cmdlineArgs, string[] userArgs)
    {
        Input.ResetState();
        Time.GetTicksMsec();
        _tree = new SceneTree
        {
            CmdlineArgs = cmdlineArgs?.ToArray() ?? System.Array.Empty<string>(),
            CmdlineUserArgs = userArgs?.ToArray() ?? System.Array.Empty<string>(),
        };
        return _tree;
    }

    // With several trees in one process: the tree that static calls outside a frame refer to
    // (Input.ParseInputEvent, Callable.CallDeferred from other threads, DisplayServer...) and
    // that Iteration(delta)/ExitCode use. Start makes the new tree current.
    public static void SetCurrent(SceneTree tree)
    {
        _tree = tree;
        SceneTree.SetDefault(tree);
    }

    public static bool Iteration(SceneTree tree, double delta)
    {
        MultiplayerApi.HookFrames(tree);
        return tree.Iterate(delta);
    }

    // The engine's main loop, for the host: runs frames until the game quits and returns its exit
    // code. _Process gets the real time since the previous frame; physics keeps a fixed 1/60 s step
    // (several in a long frame, at most 8); frames are paced to at most 60 per second.
    public static int Run(SceneTree tree)
    {
        const double Step = 1.0 / 60.0;
        const int MaxPhysicsSteps = 8;
        var clock = Stopwatch.StartNew();
        double last = 0, physicsTime = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds, delta = now - last;
            last = now;
            physicsTime += delta;
            int steps = Math.Min((int)(physicsTime / Step), MaxPhysicsSteps);
            // Time beyond the last step allowed is dropped, so a stall doesn't catch up later.
            physicsTime = steps == MaxPhysicsSteps ? 0 : physicsTime - steps * Step;
            MultiplayerApi.HookFrames(tree);
            if (!tree.Iterate(delta, Step, steps)) return tree.ExitCode;
            double ahead = last + Step - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep((int)Math.Ceiling(ahead * 1000));
        }
    }

    public static int GetExitCode(SceneTree tree) => tree.ExitCode;

    public static bool IsQuitRequested(SceneTree tree) => tree.QuitRequested;

    // Runs the pending deferred calls and frees without advancing time.
    public static void Flush(SceneTree tree) => tree.Flush();

    // res:// and user:// folders (default: see ProjectSettings).
    public static string ProjectRoot
    {
        get => ProjectSettings.ResRoot;
        set => ProjectSettings.ResRoot = value;
    }

    public static string UserDir
    {
        get => ProjectSettings.UserDir;
        set
        {
            System.IO.Directory.CreateDirectory(value);
            ProjectSettings.UserDir = value;
        }
    }

    // ---- exceptions from game callbacks ----

    public static event Action<Exception>? CallbackException;

    public static int CallbackExceptionCount => _exceptionCount;

    public static bool RethrowCallbackExceptions { get; set; }

    internal static void ReportException(Exception e)
    {
        System.Threading.Interlocked.Increment(ref _exceptionCount);
        Console.Error.WriteLine("ERROR: " + e);
        CallbackException?.Invoke(e);
        if (RethrowCallbackExceptions) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
    }
}
