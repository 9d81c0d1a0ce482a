// The engine's part here (no Godot 4 engine on this machine): creates the scene tree on the
// engine stand-in, adds Main as the current scene, hands the command line on as Godot would
// (every argument to OS.GetCmdlineArgs, those after "--" or "++" also to OS.GetCmdlineUserArgs)
// and runs frames (EngineLoop.Run) until the game calls Quit(code), then exits with that code.
using System;
using System.Linq;
using Godot;
using QubeQraft.Core;

int split = Array.FindIndex(args, a => a is "--" or "++");
string[] userArgs = split < 0 ? Array.Empty<string>() : args[(split + 1)..];
string[] engineArgs = split < 0 ? args : args[..split].Concat(userArgs).ToArray();

var tree = EngineLoop.Start(engineArgs, userArgs);
var main = new Main { Name = "Main" };
tree.Root.AddChild(main);
tree.CurrentScene = main;
return EngineLoop.Run(tree);
