using AskaShared.Game;
using AskaTotalTerrain.Core;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.Network;
using UnityEngine;

namespace AskaTotalTerrain;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    public const string PluginGuid = "ixretro.totalterrain";
    public const string PluginName = "Total Terrain";
    public const string PluginVersion = "1.0.0";

    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<bool> ConfigEnabled = null!;
    internal static ConfigEntry<float> ConfigHeightLimit = null!;

#if TOTALTERRAIN_ENABLE_DEBUG_LOGGING
    internal static readonly bool DebugLogging = true;
#else
    internal static readonly bool DebugLogging = false;
#endif

    public override void Load()
    {
        Log = base.Log;
        ModStrings.Init(Log, "[TotalTerrain][strings]");

        ConfigEnabled = Config.Bind("TotalTerrain", "Enabled", true,
            "Master on/off switch for this tool.");
        ConfigHeightLimit = Config.Bind("TotalTerrain", "HeightLimit", LevelLimits.DefaultHeightLimit,
            new ConfigDescription(
                "How far in metres the mouse wheel can raise or lower a Rectangle or Oval from the ground " +
                "where you click first.",
                new AcceptableValueRange<float>(LevelLimits.MinHeightLimit, LevelLimits.MaxHeightLimit)));

        if (ConfigEnabled.Value)
        {
            var harmony = new Harmony(PluginGuid);
            EntryClone.Patch(harmony, LevelEntry.Rectangle, LevelEntry.Oval, StripEntry.Slope.Entry, StripEntry.Ramp.Entry);
            PlacementReadout.Patch(harmony, Log, "TotalTerrain");
            PlacementMarkers.Patch(harmony);
            IntermediatePoints.Patch(harmony);
            StripCapture.Patch(harmony);
            HoedStrokes.Patch(harmony);
            LevelPlacement.Patch(harmony);
            LevelStrokes.Patch(harmony);

            // The tool component is a managed type, so it is registered with Il2Cpp before the
            // local player is given it.
            ClassInjector.RegisterTypeInIl2Cpp<TotalTerrainTool>();
            LocalPlayerTool.Register(Log, "TotalTerrain_Tool", Vector3.zero, typeof(TotalTerrainTool));
        }

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }
}
