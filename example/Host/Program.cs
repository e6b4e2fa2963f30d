// The host's part, as BepInEx and the game play it: load the plug-in through the chainloader, load a save's
// world, let the local player spawn, run frames and print the log. Pass a folder to keep the plug-in's
// config in (its .cfg may set Enabled = false); by default the example uses a folder of its own.
using AskaTotalTerrain;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using StandIn;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "TotalTerrainHost", "config");
Directory.CreateDirectory(Paths.ConfigPath);
ManualLogSource.Logged += Console.WriteLine;

IL2CPPChainloader.Instance.LoadPlugin(typeof(Plugin));
GameWorld.Load("example-session", (x, z) => 10f + 0.05f * x);
var tool = GameObject.FindObjectOfType<TotalTerrainTool>();
Engine.Frames(3);
Console.WriteLine(tool != null ? $"{Time.frameCount} frames run; the tool's Update ran in each." : "No tool is attached.");
