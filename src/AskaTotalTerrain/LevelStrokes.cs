using System;
using System.Collections.Generic;
using AskaTotalTerrain.Core;
using AskaShared;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using SSSGame;
using UnityEngine;

namespace AskaTotalTerrain
{
    /// <summary>
    /// The stroke's own blend, which lets a Level meet the surrounding ground gradually instead of through the game's hard-edged ring. The square and
    /// the oval are shapes planned by Core; an oval also hides and repaints the cells outside its own perimeter and reports a rim height for them.
    /// Each stroke carries its own blend, so Levels beside each other keep their own. Any stroke that cannot be read hoes as it did and is logged.
    /// </summary>
    internal static class LevelStrokes
    {
        private const string Tag = "[TotalTerrain][level]";

        private static Placed? _creating;
        private static bool _landedWhileCreating;
        private static GroundPoint _strokeAt;

        private static readonly Dictionary<int, Placed> PlacedByStructure = new Dictionary<int, Placed>();
        private static readonly Dictionary<int, float> Targets = new Dictionary<int, float>();

        /// <summary>The settings a Level was placed with, noted before the game creates its structure.</summary>
        private readonly struct Placed
        {
            internal readonly float HeightOffset;
            internal readonly float Blend;
            internal readonly LevelShapeKind Shape;
            internal readonly GroundPoint FirstPost;

            internal Placed(float heightOffset, float blend, LevelShapeKind shape, GroundPoint firstPost)
            {
                HeightOffset = heightOffset;
                Blend = blend;
                Shape = shape;
                FirstPost = firstPost;
            }
        }

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Settlement), "CreateStructure",
                new[] { typeof(StructureTemplate), typeof(Placement), typeof(Structure), typeof(StructureTemplate.Options), typeof(int) }),
                prefix: Hook(nameof(BeforeCreateStructure)),
                postfix: Hook(nameof(AfterCreateStructure)));
            // Runs at default priority, so the reference height is set before AfterDimensionsLast
            // masks the oval.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(TerraformingGrid), nameof(TerraformingGrid.OnDynamicBuildingDimensionsChanged), new[] { typeof(bool) }),
                postfix: Hook(nameof(AfterDimensions)));
            // priority 0, so this runs after the other postfixes on the same method.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(TerraformingGrid), nameof(TerraformingGrid.OnDynamicBuildingDimensionsChanged), new[] { typeof(bool) }),
                postfix: HookLast(nameof(AfterDimensionsLast)));
            // As the lowest-priority prefix this runs after any other prefix, just before the
            // game's own refresh reads the mask bits.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(TerraformingGrid), nameof(TerraformingGrid.RefreshCellsHeights), new[] { typeof(bool), typeof(bool) }),
                prefix: HookLast(nameof(BeforeRefreshCellsHeights)),
                postfix: HookLast(nameof(AfterCellsRepainted)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(TerraformingGrid), nameof(TerraformingGrid.SetRendererHeightData), Type.EmptyTypes),
                postfix: HookLast(nameof(AfterCellsRepainted)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(TerraformingGrid), nameof(TerraformingGrid.GetCellAverageHeight), new[] { typeof(Vector3) }),
                postfix: Hook(nameof(AfterCellAverageHeight)));
            // The finalizer disarms even when TryLevelTile throws, so an armed stroke never
            // outlives its call.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(TerraformingFieldInteraction), "TryLevelTile", new[] { typeof(int) }),
                prefix: Hook(nameof(BeforeTryLevelTile)),
                finalizer: Hook(nameof(EndTryLevelTile)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(HeightmapTool), "RunOnArea",
                new[] { typeof(TerraformingToolOperation), typeof(float), typeof(float), typeof(float), typeof(Vector3), typeof(float) }),
                prefix: Hook(nameof(BeforeRunOnArea)));
            // The band is written into the Config's own brush weights before the game builds its data from them; the prefix returns at once outside
            // a stroke this mod has armed.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(HeightmapTool.Config), nameof(HeightmapTool.Config.CreateData), new[] { typeof(float), typeof(TerrainToolData.TargetFlags) }),
                prefix: Hook(nameof(BeforeCreateData)));
        }

        internal static void ResetForWorld()
        {
            _creating = null;
            _landedWhileCreating = false;
            Disarm();
            PlacedByStructure.Clear();
            Targets.Clear();
            Blends.Clear();
            BandPlans.Clear();
            LevelOvalCells.ResetForWorld();
        }

        /// <summary>Cleared on every entry of the stroke's prefix and by its finalizer, so a throw in one stroke cannot follow it into the next.</summary>
        private static void Disarm()
        {
            _armedBlend = float.NaN;
            _armedPlan = null;
            _armedOval = false;
            _maskPending = false;
        }

        /// <summary>
        /// The settings of a Level being placed are noted before the game creates its structure, and are filed under that structure's identity once it
        /// exists.
        /// </summary>
        public static void BeforeCreateStructure(StructureTemplate s, Placement p)
        {
            LevelShapeKind? shape = LevelEntry.ShapeOf(s);
            if (shape == null) { return; }

            var segment = p != null ? p.TryCast<SegmentPlacement>() : null;
            if (segment == null || segment.points == null || segment.points.Length == 0)
            {
                // Cleared so settings noted for an earlier Level cannot be taken for this one.
                _creating = null;
                LogError("a Level was built with no first post, so it hoes as a vanilla field");
                return;
            }
            Vector3 post = segment.points[0].position;
            // The height offset and blend are read from LevelSettings at this moment, so changes
            // made afterwards do not reach this Level.
            _creating = new Placed(LevelSettings.HeightOffset, LevelSettings.Blend, shape.Value, new GroundPoint(post.x, post.z));
            _landedWhileCreating = false;
        }

        public static void AfterCreateStructure(StructureTemplate s, Structure __result)
        {
            if (!LevelEntry.Is(s)) { return; }
            // settings already used by a grid while the structure was being created are not filed again
            if (__result != null && _creating != null && !_landedWhileCreating)
            {
                // Only settings no grid has used yet are filed, so a grid already begun leaves no
                // entry here.
                PlacedByStructure[__result.GetInstanceID()] = _creating.Value;
            }
            _creating = null;
        }

        /// <summary>
        /// The game's handler has built the grid: this one sets the Level's own reference height on it. Targets the grid by its own id and is a
        /// no-op for any other grid, so a vanilla field is untouched.
        /// </summary>
        public static void AfterDimensions(TerraformingGrid __instance, bool shouldUpdateNetworkedData)
        {
            if (!shouldUpdateNetworkedData) { return; }
            try
            {
                // A grid already begun is only given its stored target again, so a rebuild of its
                // dimensions never plans it anew.
                if (Targets.TryGetValue(__instance.GetInstanceID(), out float target))
                {
                    Apply(__instance, target);
                    return;
                }

                Structure owner = __instance.OwnerStructure;
                if (owner == null || !LevelEntry.Is(owner.Template)) { return; }
                Placed placed;
                // Noted settings are removed as they are used, so each structure's settings begin
                // at most one grid.
                if (PlacedByStructure.Remove(owner.GetInstanceID(), out Placed noted)) { placed = noted; }
                else if (_creating != null)
                {
                    // the grid was built while its structure is still being created: the settings noted for it are used directly
                    placed = _creating.Value;
                    // Marks the settings as used, so AfterCreateStructure does not file them
                    // again.
                    _landedWhileCreating = true;
                }
                else { throw new InvalidOperationException("a Level was built with no placement settings"); }
                Begin(__instance, owner, placed);
            }
            catch (Exception e)
            {
                LogError("target threw=" + e.GetType().Name + " msg=" + e.Message);
            }
        }

        /// <summary>
        /// An oval grid's cells outside its own perimeter have their mask bits cleared and are hidden. Runs after the game's handler.
        /// </summary>
        public static void AfterDimensionsLast(TerraformingGrid __instance)
        {
            try
            {
                if (!LevelOvalCells.TryResolve(__instance, out LevelOvalCells cells)) { return; }
                cells.ClearOutsideBits(__instance);
                cells.HideOutsideCells(__instance);
            }
            catch (Exception e)
            {
                LogError("oval mask threw=" + e.GetType().Name + " msg=" + e.Message);
            }
        }

        /// <summary>
        /// Before every height refresh the outside cells' mask bits are cleared again, and the cells are hidden if they are not already.
        /// </summary>
        public static void BeforeRefreshCellsHeights(TerraformingGrid __instance)
        {
            try
            {
                if (!LevelOvalCells.TryResolve(__instance, out LevelOvalCells cells)) { return; }
                cells.ClearOutsideBits(__instance);
                if (!cells.Hidden) { cells.HideOutsideCells(__instance); }
            }
            catch (Exception e)
            {
                LogError("oval mask threw=" + e.GetType().Name + " msg=" + e.Message);
            }
        }

        /// <summary>
        /// Clears and hides an oval Level's outside cells on a structure restored from a save.
        /// </summary>
        internal static void RestoreOval(Structure structure)
        {
            try
            {
                TerraformingGrid grid = structure.GetComponentInChildren<TerraformingGrid>(true);
                if (!LevelOvalCells.TryResolve(grid, out LevelOvalCells cells)) { return; }
                cells.ClearOutsideBits(grid);
                cells.HideOutsideCells(grid);
            }
            catch (Exception e)
            {
                LogError("oval restore threw=" + e.GetType().Name + " msg=" + e.Message);
            }
        }

        /// <summary>
        /// The game repaints a grid's cells through its crop grid renderer; for a known oval grid the outside cells are painted again afterwards.
        /// </summary>
        public static void AfterCellsRepainted(TerraformingGrid __instance)
        {
            if (!LevelOvalCells.TryKnown(__instance, out LevelOvalCells cells)) { return; }
            try
            {
                FarmCropGridRenderer renderer = __instance.cropGridRenderer;
                if (renderer != null) { cells.PaintOutsideCells(renderer); }
            }
            catch (Exception e)
            {
                LogError("oval paint threw=" + e.GetType().Name + " msg=" + e.Message);
            }
        }

        /// <summary>
        /// For a known oval grid, a cell on the rim reports its rim height instead of the game's cell average.
        /// </summary>
        public static void AfterCellAverageHeight(TerraformingGrid __instance, Vector3 Tile, ref float __result)
        {
            if (!LevelOvalCells.TryKnown(__instance, out LevelOvalCells cells)) { return; }
            try
            {
                if (cells.TryRimHeight(__instance, __instance.TileToIndex(Tile), out float rim)) { __result = rim; }
            }
            catch (Exception e)
            {
                LogError("rim height threw=" + e.GetType().Name + " msg=" + e.Message);
            }
        }

        private static void Begin(TerraformingGrid grid, Structure owner, Placed placed)
        {
            TerrainGround.Instance.Refresh();
            EarthworkShape shape = ShapeOf(grid, owner, placed.Shape);
            // the plan's target height is the level the grid is set to
            float target = EarthworkPlanner.Plan(EarthworkKind.Level, shape, LevelLimits.Settings(placed.HeightOffset, placed.Blend, placed.FirstPost), TerrainGround.Instance).TargetHeight!.Value;
            Targets[grid.GetInstanceID()] = target;
            // The blend is cached here, so strokes on this grid do not need its saved record.
            Blends[grid.GetInstanceID()] = placed.Blend;
            Apply(grid, target);
            if (shape is OvalShape oval) { LevelOvalCells.Register(grid, oval, placed.Blend); }

            Vector3 position = owner.transform.position;
            if (StripRecordStore.TryLevelKeyOf(owner, out StripKey key))
            {
                StripRecordStore.Add(key, StripRecord.Level(placed.Blend, new GroundPoint(position.x, position.z), placed.Shape));
            }
            else
            {
                // without a key the Level's record cannot be saved, so after a reload it hoes as a vanilla field
                LogError("a Level was built before the save's session id arrived, so it has no record and hoes as a vanilla field after a reload");
            }
        }

        /// <summary>
        /// The outline a Level's ground is judged against, from the shape kind laid at build time, the structure's position and rotation and the
        /// grid's own cell counts and tile size.
        /// </summary>
        internal static EarthworkShape ShapeOf(TerraformingGrid grid, Structure owner, LevelShapeKind kind)
        {
            Vector3 centre = owner.transform.position;
            DynamicDimensionBuilding building = grid.dynamicBuilding;
            // The rotation is the structure's yaw in degrees.
            return LevelField.Shape(kind, new GroundPoint(centre.x, centre.z), building.GridSize.x, building.GridSize.z, building.TileSize, owner.transform.eulerAngles.y);
        }

        private static void Apply(TerraformingGrid grid, float target)
        {
            Vector3 authored = grid.initialReferenceHeight;
            // The bounds only widen, keeping the target at least Gap inside them. Example:
            // authored (0, 2), target 3 gives (0, 3.1, 3).
            grid._SetReferenceHeight(new Vector3(Math.Min(authored.x, target - Gap), Math.Max(authored.y, target + Gap), target));
        }

        #region The stroke's own blend, and the once-only band

        /// <summary>The blend of the stroke armed at this moment, or NaN when none is.</summary>
        private static float _armedBlend = float.NaN;
        private static EarthworkPlan _armedPlan;

        /// <summary>
        /// Whether this brush use is the first one on its tile, read from the grid's interaction map.
        /// </summary>
        private static bool _armedFirstStroke;

        /// <summary>Whether the armed stroke is on an oval grid, whose plan is its own; the square band's is <see cref="BandPlans"/>.</summary>
        private static bool _armedOval;

        /// <summary>
        /// The margin kept between the target height and the grid's reference height bounds.
        /// </summary>
        private const float Gap = 0.1f;

        /// <summary>Set when the armed stroke's next brush data is to be masked with its band.</summary>
        private static bool _maskPending;

        /// <summary>
        /// The least blend distance a square stroke's brush uses.
        /// </summary>
        private const float MinBrushBlend = 0.3f;

        // Offsets into the brush's weights array: +24 length of the array, +32 first weight.
        private const int BrushLengthOffset = 24;
        private const int BrushDataOffset = 32;

        private static int FirstBrushNode(float strokeAt, int size, float spacing)
        {
            return (int)MathF.Round((strokeAt - (size + 2) * spacing * 0.5f) / spacing) + 1;
        }

        private static readonly Dictionary<int, EarthworkPlan> BandPlans = new Dictionary<int, EarthworkPlan>();

        /// <summary>
        /// Ground that reads as zero everywhere: the band's plan is measured against the level's own rise, not the terrain.
        /// </summary>
        internal sealed class NoGround : IGroundHeightReader
        {
            internal static readonly NoGround Instance = new NoGround();
            public bool TryGroundHeight(float x, float z, out float height) { height = 0f; return true; }
        }

        /// <summary>The grid's own band, planned once and reused by every stroke on this grid.</summary>
        private static EarthworkPlan BandPlanOf(TerraformingGrid grid, float blend)
        {
            // Cached by grid id with the first blend asked for; a later call with another blend
            // gets the same plan.
            if (!BandPlans.TryGetValue(grid.GetInstanceID(), out EarthworkPlan plan))
            {
                // The cast holds only while LevelField.Shape returns a RectangleShape for
                // Rectangle; otherwise it throws and BeforeTryLevelTile leaves the stroke as the
                // game made it.
                RectangleShape rectangle = (RectangleShape)ShapeOf(grid, grid.OwnerStructure, LevelShapeKind.Rectangle);
                // Planned with a zero offset at the rectangle's own centre against NoGround, so
                // the band depends only on the grid's shape and the blend.
                plan = EarthworkPlanner.Plan(EarthworkKind.Level, rectangle, LevelLimits.Settings(0f, blend, rectangle.Centre), NoGround.Instance);
                BandPlans[grid.GetInstanceID()] = plan;
            }
            return plan;
        }

        /// <summary>
        /// Each Level grid's blend, by grid id; NaN for a grid with no Level record.
        /// </summary>
        private static readonly Dictionary<int, float> Blends = new Dictionary<int, float>();

        /// <summary>The blend this stroke runs with: this grid's own level blend, read from its saved record the first time it is asked for.</summary>
        private static bool TryBlendOf(TerraformingGrid grid, out float blend)
        {
            blend = float.NaN;
            if (grid == null) { return false; }
            if (Blends.TryGetValue(grid.GetInstanceID(), out blend)) { return !float.IsNaN(blend); }
            Structure owner = grid.OwnerStructure;
            if (owner == null || !StripRecordStore.TryLevelKeyOf(owner, out StripKey key)) { return false; }
            blend = StripRecordStore.TryFind(key, out StripRecord r) && r.Kind == EarthworkKind.Level ? r.SideBlend : float.NaN;
            // NaN is cached too, so a grid with no Level record is not looked up again on every
            // stroke.
            Blends[grid.GetInstanceID()] = blend;
            return !float.IsNaN(blend);
        }

        /// <summary>Arms everything the brush use needs; anything that cannot be read leaves the stroke as the game made it.</summary>
        public static void BeforeTryLevelTile(TerraformingFieldInteraction __instance, int tileIndex)
        {
            // Disarming first means a stroke that fails to arm carries nothing from the one before
            // it.
            Disarm();
            try
            {
                TerraformingGrid grid = __instance.terraformingGrid;
                _armedOval = LevelOvalCells.TryResolve(grid, out LevelOvalCells cells);
                // Outside bits are cleared on an oval grid even when no blend is found and the
                // stroke stays the game's.
                if (_armedOval) { cells.ClearOutsideBits(grid); }
                if (!TryBlendOf(grid, out float blend)) { return; }
                // The radius is changed only once a blend is known, so a grid with no Level record
                // keeps the game's radius.
                __instance.heightmapTool.radius = 0f;
                _armedBlend = blend;
                _armedPlan = _armedOval ? cells.Plan : BandPlanOf(grid, blend);
                // A zero in the grid's interaction map marks a tile with no brush use yet.
                _armedFirstStroke = grid.gridInteractMap[tileIndex] == 0;
            }
            catch (Exception e)
            {
                LogError("stroke keeps the game's blend: threw=" + e.GetType().Name + " msg=" + e.Message);
            }
        }

        /// <summary>
        /// A finalizer runs whether or not the stroke threw; returning the exception unchanged
        /// rethrows it, or returns null when there was none.
        /// </summary>
        public static Exception EndTryLevelTile(Exception __exception)
        {
            Disarm();
            return __exception;
        }

        /// <summary>
        /// Replaces the brush's blend distance with the stroke's own, floored per shape, notes where the stroke hit and marks its brush data for masking.
        /// </summary>
        public static void BeforeRunOnArea(ref float blendDistance, Vector3 position)
        {
            // A constant pattern against NaN matches NaN, which == would not, so any unarmed
            // stroke returns here.
            if (_armedBlend is float.NaN) { return; }
            // The blend is floored, and an oval's floor is higher than a square's. Example: a
            // square with blend 0.1 runs at 0.3.
            blendDistance = Math.Max(_armedBlend, _armedOval ? LevelLimits.MinOvalBrushBlend : MinBrushBlend);
            _strokeAt = new GroundPoint(position.x, position.z);
            // Only the CreateData that follows this call is masked; with no plan the brush keeps
            // the game's band.
            _maskPending = _armedPlan != null;
        }

        public static void BeforeCreateData(HeightmapTool.Config __instance, float terrainTileSize)
        {
            if (!_maskPending) { return; }
            // Cleared before masking, so a throw cannot leave the mask pending for a later brush
            // outside this stroke.
            _maskPending = false;
            try { MaskBand(__instance, terrainTileSize); }
            catch (Exception e)
            {
                LogError("stroke keeps the game's band: threw=" + e.GetType().Name + " msg=" + e.Message);
            }
        }

        /// <summary>
        /// Writes the band's weights into the brush. The band follows the brush's own node grid rather than the stroke's hit: every node is placed at an
        /// axis-aligned multiple of the spacing, so overlapping strokes agree on it.
        /// </summary>
        private static unsafe void MaskBand(HeightmapTool.Config config, float spacing)
        {
            int size = config.size;
            // The check reads the array length stored before the weights and throws when it is not
            // size × size, so no write can land past the brush; the throw is caught by
            // BeforeCreateData and the brush keeps the game's weights.
            byte* record = (byte*)config.brush.Pointer;
            if (*(long*)(record + BrushLengthOffset) != (long)size * size) { throw new InvalidOperationException("the brush does not hold " + size + " x " + size + " weights"); }
            float* weights = (float*)(record + BrushDataOffset);

            // Nodes sit on whole multiples of the spacing. Example: stroke at x 10.2, size 5,
            // spacing 1 gives (10.2 - 3.5) / 1 = 6.7, rounded to 7, plus 1 = 8, so the columns are
            // the nodes 8 to 12. MathF.Round sends halves to the even neighbour.
            int firstX = FirstBrushNode(_strokeAt.X, size, spacing);
            int firstZ = FirstBrushNode(_strokeAt.Z, size, spacing);
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    // Rows step along z and columns along x, matching the row * size + column
                    // layout of the weights.
                    GroundPoint node = new GroundPoint((firstX + column) * spacing, (firstZ + row) * spacing);
                    if (_armedOval)
                    {
                        // An oval stroke writes every node, so none of the game's weights remain
                        // in its brush.
                        weights[row * size + column] = _armedPlan!.OvalStrokeWeight(_strokeAt, node, _armedFirstStroke);
                    }
                    else if (_armedPlan!.TryStrokeWeight(_strokeAt, node, out float weight))
                    {
                        // A square stroke writes only nodes its plan has a weight for; the rest
                        // keep the game's weight. On a tile's first stroke those nodes are written
                        // as zero.
                        weights[row * size + column] = _armedFirstStroke ? 0f : weight;
                    }
                }
            }
        }

        #endregion

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(AccessTools.DeclaredMethod(typeof(LevelStrokes), name));
        }

        private static HarmonyMethod HookLast(string name)
        {
            return new HarmonyMethod(AccessTools.DeclaredMethod(typeof(LevelStrokes), name)) { priority = Priority.Last };
        }

        private static void LogError(string message)
        {
            // Each distinct message is logged once for the life of the process, since
            // ResetForWorld does not clear LoggedErrors; messages that include an exception's text
            // are told apart by it.
            if (LoggedErrors.Add(message)) { Plugin.Log.LogError($"{Tag} {message}"); }
        }

        private static readonly HashSet<string> LoggedErrors = new HashSet<string>();
    }
}
