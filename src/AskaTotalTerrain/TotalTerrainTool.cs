namespace AskaTotalTerrain;

/// <summary>
/// Total Terrain's BepInEx component, alongside <see cref="Plugin"/>. It resets the mod's per-world
/// state on Awake and ticks its settings, overlays, record store and capture every frame.
/// </summary>
public class TotalTerrainTool : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates injected components through this pointer constructor.
    /// </summary>
    public TotalTerrainTool(System.IntPtr pointer) : base(pointer) { }

    private void Awake()
    {
        EntryClone.ResetForWorld();
        PlacementOverlay.ResetForWorld();
        LevelOverlay.ResetForWorld();
        PlacementMarkers.ResetForWorld();
        LevelPlacement.ResetForWorld();
        StripCapture.ResetForWorld();
        HoedStrokes.ResetForWorld();
        LevelStrokes.ResetForWorld();
        StripRecordStore.ResetForWorld();
    }

    private void Update()
    {
        // The settings tick first, so the overlays ticked after them read the values stepped this
        // frame.
        StripSettings.Tick();
        PlacementOverlay.Tick();
        LevelSettings.Tick();
        LevelOverlay.Tick();
        AskaShared.Game.PlacementReadout.Tick();
        StripRecordStore.Tick();
        StripCapture.Tick();
    }
}
