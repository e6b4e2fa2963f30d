/*
 * Tests plugin start-up: in the test host the plugin attaches its tool to the spawned player and
 * picks up the save's session on the first frames. With Enabled set to false in its config file, a
 * separate host process shows that nothing is patched and no tool is attached.
 */
using System.Diagnostics;
using UnityEngine;
using Xunit;

namespace AskaTotalTerrain.Tests;

public class StartTests
{
    [Fact]
    public void LoadedPluginAttachesTheToolToTheSpawnedPlayerAndTicksIt()
    {
        var log = Host.Watch();
        var world = Host.World();

        var tool = world.Player.GetComponentInChildren<TotalTerrainTool>();
        Assert.NotNull(tool);
        Assert.Equal("TotalTerrain_Tool", tool.gameObject.name);
        // The attach is logged with the player object's name.
        Assert.Contains(log(), line => line.Contains("TotalTerrain_Tool attached to local player 'Player'"));

        // A tick reads the save's session, so the record store is loaded on the first frames.
        Engine.Frames(2);
        Assert.Equal("test-session", StripRecordStore.SessionId);
    }

    [Fact]
    public void DisabledInItsConfigThePluginPatchesNothingAndAttachesNoTool()
    {
        string config = Path.Combine(Host.ConfigPath, "disabled");
        Directory.CreateDirectory(config);
        // A config file named after the plugin's GUID turns the plugin off.
        File.WriteAllText(Path.Combine(config, Plugin.PluginGuid + ".cfg"), "[TotalTerrain]\nEnabled = false\n");

        // A separate process loads the plugin from scratch with this config folder, and its
        // standard output is read to the end before the checks.
        var start = new ProcessStartInfo("dotnet", $"Host.dll \"{config}\"") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        using var host = Process.Start(start);
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        // The plugin still reports that it loaded, but no entry is injected and no tool is
        // attached.
        Assert.Contains("Total Terrain v1.0.0 loaded.", output);
        Assert.DoesNotContain("injected entry", output);
        Assert.DoesNotContain("attached to local player", output);
        Assert.Contains("No tool is attached.", output);
    }
}
