using AskaTotalTerrain;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AskaTotalTerrain.Tests;

/// <summary>The host's part for the tests: the plug-in loaded once, as BepInEx loads it, into a config folder of
/// the run's own; then a world per test.</summary>
internal static class Host
{
    internal static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "TotalTerrainTests-" + Environment.ProcessId);

    private static bool _loaded;

    /// <summary>Sloping ground: 10 m at x = 0, rising 0.1 m a metre along x.</summary>
    internal static float Slope(float x, float z) => 10f + 0.1f * x;

    internal static GameWorld World(string session = "test-session", Func<float, float, float> height = null,
        IReadOnlyList<SavedStructure> save = null)
    {
        if (!_loaded)
        {
            Directory.CreateDirectory(ConfigPath);
            Paths.ConfigPath = ConfigPath;
            IL2CPPChainloader.Instance.LoadPlugin(typeof(Plugin));
            _loaded = true;
        }
        return GameWorld.Load(session, height ?? Slope, save);
    }

    /// <summary>Lines logged from here on.</summary>
    internal static Func<string[]> Watch()
    {
        int from = ManualLogSource.Lines.Count;
        return () => ManualLogSource.Lines.Skip(from).ToArray();
    }
}
