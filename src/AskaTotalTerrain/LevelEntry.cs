/*
 * Clones the stock Level Field template into separate Rectangle and Oval entries, and maps each
 * spawned Level grid to a per-cell classification of an Oval. Each EntryClone's factory calls
 * Instantiate, which stores the cast stock template as Source and the copy in that shape's
 * property, so CopyTileLimit can only run once both clones exist. LevelOvalCells keeps a static
 * map from grid instance id to its classified cells, filled by Register or lazily by TryResolve,
 * and emptied by ResetForWorld. A grid's entry then drives clearing, hiding and painting the cells
 * outside the rim, and the rim cells' heights.
 */
using System;
using System.Reflection;
using AskaTotalTerrain.Core;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.TerrainTools;
using SandSailorStudio.Inventory;
using SSSGame;
using UnityEngine;

namespace AskaTotalTerrain;

internal static class LevelEntry // the Rectangle and Oval Levels, cloned from the stock Level field
{
    internal const string SourceAssetName = "Item_Structures_TerrainLevelField";
    private const string BuilderBuddyGuid = "Brinelix.BrinelixMods.TerrainBuddy";
    /// <summary>
    /// The stock field's id, which IsOrReloaded also accepts as a Level.
    /// </summary>
    private const int SourceTemplateId = EarthworkItems.LevelFieldId;

    // Each shape keeps its own clone.
    internal static DynamicDimensionTemplate Source { get; private set; }
    /// <summary>
    /// Both clone properties stay null until their EntryClone factory has run Instantiate.
    /// </summary>
    internal static DynamicDimensionTemplate RectangleClone { get; private set; }
    internal static DynamicDimensionTemplate OvalClone { get; private set; }

    /// <summary>
    /// Only the Oval names an icon file here; the Rectangle passes null in that slot.
    /// </summary>
    internal static readonly EntryClone Rectangle = new EntryClone(
        SourceAssetName, SourceTemplateId, "TotalTerrain_Rectangle",
        EarthworkItems.IdOf(EarthworkKind.Level, LevelShapeKind.Rectangle),
        "entry.rectangle.name", "entry.rectangle.description",
        null, "RectanglePreview.png", source => Instantiate(source, LevelShapeKind.Rectangle));
    internal static readonly EntryClone Oval = new EntryClone(
        SourceAssetName, SourceTemplateId, "TotalTerrain_Oval",
        EarthworkItems.IdOf(EarthworkKind.Level, LevelShapeKind.Oval),
        "entry.oval.name", "entry.oval.description", "OvalIcon.png", "OvalPreview.png",
        source => Instantiate(source, LevelShapeKind.Oval));

    internal static bool Is(StructureTemplate template) => ShapeOf(template) != null;

    /// <summary>
    /// Rectangle is checked first; any template that is neither clone gives null.
    /// </summary>
    internal static LevelShapeKind? ShapeOf(StructureTemplate template)
    {
        if (Rectangle.Is(template)) { return LevelShapeKind.Rectangle; }
        return Oval.Is(template) ? LevelShapeKind.Oval : null;
    }

    /// <summary>
    /// True for either clone and also for any template carrying the stock field's id.
    /// </summary>
    internal static bool IsOrReloaded(StructureTemplate template) =>
        Is(template) || template.id == SourceTemplateId;

    // Both clones share one tile limit.
    internal static void CopyTileLimit()
    {
        // Both properties are written directly, so both clones must already be instantiated or
        // this line throws.
        int tileLimit = LevelLimits.TileLimit(VanillaTileLimit());
        RectangleClone.maxNumberOfTiles = tileLimit;
        OvalClone.maxNumberOfTiles = tileLimit;
    }

    private static int VanillaTileLimit()
    {
        // Builder Buddy's own cell limit wins while it is enabled.
        if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(BuilderBuddyGuid, out PluginInfo buddy) || buddy.Instance == null)
        {
            // With Builder Buddy absent or its plugin instance null, the stock template's own
            // limit is used.
            return Source.maxNumberOfTiles;
        }

        Type buddyType = buddy.Instance.GetType();
        // Both fields are read by name as static fields, since GetValue is called with a null
        // target.
        FieldInfo enabled = AccessTools.Field(buddyType, "Enabled");
        FieldInfo maxCells = AccessTools.Field(buddyType, "TerrainMaxCells");
        if (enabled == null || maxCells == null)
        {
            Plugin.Log.LogWarning($"[TotalTerrain][level] {BuilderBuddyGuid} has no terrain cell limit to read, so a Level keeps the vanilla limit");
            return Source.maxNumberOfTiles;
        }

        // The casts expect a bool and an int; with the switch off, the stock limit is used again.
        return (bool)enabled.GetValue(null) ? (int)maxCells.GetValue(null) : Source.maxNumberOfTiles;
    }

    private static NodeTemplate Instantiate(ItemInfo source, LevelShapeKind shape)
    {
        // Source is replaced on every call, so each clone reassigns the same stock template; a
        // failed cast throws before anything is cloned.
        Source = source.TryCast<DynamicDimensionTemplate>() ?? throw new InvalidOperationException($"{SourceAssetName} is not a dynamic dimension template.");
        DynamicDimensionTemplate clone = UnityEngine.Object.Instantiate(Source);
        if (shape == LevelShapeKind.Oval) { OvalClone = clone; } else { RectangleClone = clone; }
        return clone;
    }
}

// The spawned grid records, by identity, which cells the declared rim leaves outside the building for the game to hide.
internal sealed class LevelOvalCells
{
    // Cleared with each world, so no grid id outlives its world.
    internal static void ResetForWorld() => ByGrid.Clear();

    internal EarthworkPlan Plan { get; }
    internal bool Hidden { get; private set; }

    /// <summary>
    /// One role per grid cell, indexed like grid.grid.
    /// </summary>
    private readonly LevelCellRole[] _roles;
    private readonly int[] _outside;
    /// <summary>
    /// Filled only for Rim cells; every other cell's entry stays null.
    /// </summary>
    private readonly GroundPoint[][] _judgedNodes;

    private LevelOvalCells(EarthworkPlan plan, LevelCellRole[] roles, int[] outside, GroundPoint[][] judgedNodes)
    {
        Plan = plan;
        _roles = roles;
        _outside = outside;
        _judgedNodes = judgedNodes;
    }

    internal static LevelOvalCells Register(TerraformingGrid grid, OvalShape oval, float blend)
    {
        // Unlike TryResolve, a mismatch between the grid's cell count and the Oval's size is an
        // error here.
        if (!TryBuild(grid, oval, blend, out LevelOvalCells cells))
        {
            int count = grid.grid == null ? 0 : grid.grid.Length;
            throw new InvalidOperationException($"the field holds {count} cells, not those of a {oval.SizeX} m by {oval.SizeZ} m Oval");
        }

        // Replaces any earlier entry for the same grid id, including a cached miss.
        ByGrid[grid.GetInstanceID()] = cells;
        return cells;
    }

    // No template walk: the answer is pinned by the object's identity.
    internal static bool TryKnown(TerraformingGrid grid, out LevelOvalCells cells)
    {
        cells = null;
        // A cached miss is stored as null and reads here as unknown.
        return grid != null && ByGrid.TryGetValue(grid.GetInstanceID(), out cells) && cells != null;
    }

    // Resolves a grid from its structure's record, remembering a miss once the answer is final.
    internal static bool TryResolve(TerraformingGrid grid, out LevelOvalCells cells)
    {
        cells = null;
        if (grid == null) { return false; }
        // A cached null returns false at once without walking the structure again.
        if (ByGrid.TryGetValue(grid.GetInstanceID(), out cells)) { return cells != null; }

        Structure structure = grid.OwnerStructure;
        StructureTemplate template = structure != null ? structure.Template : null;
        // No template yet is not cached, so a later call can still resolve this grid.
        if (template == null) { return false; }
        if (!LevelEntry.IsOrReloaded(template))
        {
            // A template that is no Level is a final answer, cached as a null miss.
            ByGrid[grid.GetInstanceID()] = null;
            return false;
        }

        // A missing key is not cached, so the lookup is retried on a later call.
        if (!StripRecordStore.TryLevelKeyOf(structure, out StripKey key)) { return false; }
        if (!StripRecordStore.TryFind(key, out StripRecord record) || record.Kind != EarthworkKind.Level || record.Shape != LevelShapeKind.Oval)
        {
            // A record that is not an Oval Level is final, so the miss is cached.
            ByGrid[grid.GetInstanceID()] = null;
            return false;
        }

        OvalShape oval = (OvalShape)LevelStrokes.ShapeOf(grid, structure, LevelShapeKind.Oval);
        // A failed build is not cached and is retried on a later call.
        if (!TryBuild(grid, oval, record.SideBlend, out cells)) { return false; }
        ByGrid[grid.GetInstanceID()] = cells;
        return true;
    }

    // The bit is cleared back to closed, or toggling the switch off leaves the cell half built.
    internal void ClearOutsideBits(TerraformingGrid grid)
    {
        Il2CppStructArray<bool> bits = grid.grid;
        for (int i = 0; i < _outside.Length; i++)
        {
            bits[_outside[i]] = false;
        }
    }

    internal void HideOutsideCells(TerraformingGrid grid)
    {
        for (int i = 0; i < _outside.Length; i++)
        {
            grid.SetGridRenderer(_outside[i], false, true);
        }

        Hidden = true;

        FarmCropGridRenderer renderer = grid.cropGridRenderer;
        if (renderer == null) { return; }

        // Invalid cells are switched off and hidden before the outside cells are painted with the
        // border colour.
        renderer.SetInvalidCells(false);
        renderer.HideInvalidCells(true);
        PaintOutsideCells(renderer);
    }

    internal void PaintOutsideCells(FarmCropGridRenderer renderer)
    {
        Color32 border = renderer.BorderColor;
        for (int i = 0; i < _outside.Length; i++)
        {
            renderer.SetTile(_outside[i], border);
        }
    }

    // True for a rim cell the grid lets the tool work; the height is the mean ground under its judged nodes, or the reference level when it has none.
    internal bool TryRimHeight(TerraformingGrid grid, int cell, out float height)
    {
        height = 0f;
        // A cell that is not Rim, or whose interact map entry is zero, gives false with a height
        // of 0.
        if (_roles[cell] != LevelCellRole.Rim || grid.gridInteractMap[cell] == 0) { return false; }

        GroundPoint[] nodes = _judgedNodes[cell];
        if (nodes.Length == 0)
        {
            // A rim cell with no judged nodes falls back to the grid's reference level.
            height = grid.ReferenceLevel;
            return true;
        }

        float sum = 0f;
        for (int i = 0; i < nodes.Length; i++)
        {
            // Each node is sampled at its ground position; nodes at heights 2 and 4 give a mean
            // height of 3.
            sum += TerrainSampler.SampleHeight(new Vector3(nodes[i].X, 0f, nodes[i].Z));
        }

        height = sum / nodes.Length;
        return true;
    }

    private static readonly System.Collections.Generic.Dictionary<int, LevelOvalCells> ByGrid =
        new System.Collections.Generic.Dictionary<int, LevelOvalCells>();

    private static bool TryBuild(TerraformingGrid grid, OvalShape oval, float blend, out LevelOvalCells cells)
    {
        cells = null;
        // The grid must hold exactly across times rows cells, so an Oval of 4 by 3 cells needs 12
        // bits, or the build fails.
        int across = LevelLimits.CellsAlong(oval.SizeX);
        int rows = LevelLimits.CellsAlong(oval.SizeZ);
        Il2CppStructArray<bool> bits = grid.grid;
        if (across == 0 || rows == 0 || bits == null || bits.Length != across * rows) { return false; }

        // Planned with zero width against NoGround, so the roles depend only on the Oval and the
        // blend, not on the terrain.
        EarthworkPlan plan = EarthworkPlanner.Plan(EarthworkKind.Level, oval,
            LevelLimits.Settings(0f, blend, oval.Centre), LevelStrokes.NoGround.Instance);
        LevelCellRole[] roles = new LevelCellRole[bits.Length];
        System.Collections.Generic.List<int> outside = new System.Collections.Generic.List<int>();
        GroundPoint[][] judgedNodes = new GroundPoint[bits.Length][];
        for (int cell = 0; cell < bits.Length; cell++)
        {
            // Each cell is classified by the position of its centre on the plan's Oval.
            Vector3 centre = grid.GetCellPosition(cell);
            GroundPoint point = new GroundPoint(centre.x, centre.z);
            roles[cell] = plan.OvalCellRole(point);
            if (roles[cell] == LevelCellRole.Outside)
            {
                outside.Add(cell);
            }
            else if (roles[cell] == LevelCellRole.Rim)
            {
                judgedNodes[cell] = plan.OvalCellJudgedNodes(point).ToArray();
            }
        }

        cells = new LevelOvalCells(plan, roles, outside.ToArray(), judgedNodes);
        return true;
    }
}
