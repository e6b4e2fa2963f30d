using System;
using System.Collections.Generic;
using AskaTotalTerrain.Core;
using BepInEx.Logging;
using HarmonyLib;
using SandSailorStudio.Splines;
using SSSGame;
using SSSGame.Network;
using UnityEngine;

namespace AskaTotalTerrain;

internal static class HoedStrokes // a stroke follows the ground and stays inside the platform
{
    private const string Tag = "[TotalTerrain][stroke]";

    // One node per cell edge: with the ground under the five splines folded into the node heights, the 0.2 m the stock nodes stood apart let the adjacent splines form a step.
    private const float NodeSpacing = 0.5f;

    private static Harmony _harmony;
    private static bool _cellHooksPatched;
    /// <summary>
    /// _plan and _curve hold only from BeforeLevelSection until EndLevelSection, and _overriding,
    /// _haveRange and _range only within one TerraformSpline call. The hooks hand the strike's
    /// state to one another through these fields.
    /// </summary>
    private static EarthworkPlan _plan;
    private static AnimationCurve _curve;
    private static bool _overriding;
    private static bool _haveRange;
    private static TargetRange _range;

    internal static void Patch(Harmony harmony)
    {
        _harmony = harmony;
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(TerraformingSplineInteraction), nameof(TerraformingSplineInteraction.LevelSection), new[] { typeof(int) }),
            prefix: Hook(nameof(BeforeLevelSection)),
            finalizer: Hook(nameof(EndLevelSection)));
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(HeightmapTool), nameof(HeightmapTool.TerraformSpline),
                new[] { typeof(TerraformingToolOperation), typeof(HermiteSplineInterpolator), typeof(int), typeof(AnimationCurve), typeof(float), typeof(int), typeof(float) }),
            prefix: Hook(nameof(BeforeTerraformSpline)),
            finalizer: Hook(nameof(EndTerraformSpline)));
    }

    // Cleared with each world, so the set holds only one world's strokes.
    internal static void ResetForWorld() => Unmatched.Clear();

    public static void BeforeLevelSection(TerraformingSplineInteraction __instance)
    {
        // This is cleared first, so an unmatched or failed strike never reuses the previous
        // strike's plan.
        _plan = null;

        try
        {
            // The states replay live, so a marker dragged before the strike is already final.
            NetworkStructureSplineLayoutState layoutState = __instance.splineLayoutState;
            if (layoutState == null) { return; }

            if (!StripRecordStore.IsEmpty && StripRecordStore.TryKeyOf(layoutState, out StripKey key) && StripRecordStore.TryFind(key, out StripRecord record))
            {
                // The stamps of the chops since the last strike belong here.
                TerrainGround.Instance.Refresh();
                EarthworkPlan plan = EarthworkPlanner.Plan(record.Kind, new MarkerPair(record.Start, record.Finish), StripLimits.Settings(record.Width, record.SideBlend), TerrainGround.Instance);
                SplineStrokeShape stroke = plan.SplineStroke;
                // The throw lands in the catch below, which leaves _plan null, so the game runs
                // its own stroke.
                if (stroke == null)
                {
                    throw new InvalidOperationException($"a side blend of {record.SideBlend} gives the stroke no curve");
                }

                // The hooks are installed before _plan is set. If patching throws, _plan stays
                // null and the cell hooks never see a half-made plan.
                PatchCellHooks();
                _plan = plan;
                _curve = Curve(stroke);
                return;
            }

            NoteUnmatched(layoutState);
        }
        catch (Exception ex)
        {
            LogError("strike skipped, the stroke runs as the game's: threw=" + ex.GetType().Name + " msg=" + ex.Message);
        }
    }

    // Logged once per state, and only for a mod structure.
    private static void NoteUnmatched(NetworkStructureSplineLayoutState state)
    {
        StructureSplineLayout layout = state.SplineLayout;
        StripEntry entry = StripEntry.Of(layout != null ? layout.GetStructureTemplate() : null);
        if (entry == null || !Unmatched.Add(state.GetInstanceID())) { return; }

        Vector3 start = state.GetPointCount() > 0 ? state.GetPointPosition(0) : Vector3.zero;
        Plugin.Log.LogWarning(
            $"{Tag} the {entry.Kind} starting at ({start.x:F2},{start.y:F2},{start.z:F2}) has no record, so it strikes as a vanilla Path Maker");
    }

    // Leaving the strike must always clear the override, even when the handler threw, so the rest of the game's heightmap work is never steered.
    public static Exception EndLevelSection(Exception __exception) { _plan = null; _curve = null; return __exception; }

    // Only a LEVEL stroke under a planned strike takes the plan's curve, width and overlap.
    public static void BeforeTerraformSpline(TerraformingToolOperation operation, ref AnimationCurve blendCurve, ref float width, ref int sampleOverlapCount)
    {
        _overriding = false;
        _haveRange = false;
        // Any tool other than LevelTool passes through untouched.
        if (_plan == null || operation != TerraformingToolOperation.LevelTool) { return; }

        try
        {
            blendCurve = _curve;
            width = _plan.SplineStroke.Width;
            sampleOverlapCount = HoeStroke.LevelOverlapFor(sampleOverlapCount);
            // This is set only after all three values are written.
            _overriding = true;
        }
        catch (Exception ex)
        {
            LogError("LEVEL keeps the game's stroke: threw=" + ex.GetType().Name + " msg=" + ex.Message);
        }
    }

    public static Exception EndTerraformSpline(Exception __exception) { _overriding = false; _haveRange = false; return __exception; }

    // The valid depth comes from the game's own tool data, read at the centre of the stroke.
    public static void AfterFillTerrainToolData(TerrainSurfaceManager __instance, TerrainToolData data)
    {
        if (!_overriding) { return; }

        try
        {
            Vector2Int size = data.size;
            // Integer halves of the size pick the middle cell. A size of 9 by 5 reads at (2, 4).
            float validDepth = data.GetValidTerraformingDepth(size.y / 2, size.x / 2);
            _haveRange = HoeStroke.TryTargetRange(validDepth, __instance.GetNormalizedHeight(1f), out _range);
            if (!_haveRange)
            {
                LogError($"no height is valid under this stroke (valid depth {validDepth}), so every cell keeps its height");
            }
        }
        catch (Exception ex)
        {
            LogError("the valid depth is unread, so every cell keeps its height: threw=" + ex.GetType().Name + " msg=" + ex.Message);
        }
    }

    // A hit takes the plan's height, clamped to the valid range; a miss takes the ground's height.
    public static void AfterGetClosestPosition2D(Vector2 positionXZ, ref Vector3 curvePosition)
    {
        if (!_overriding) { return; }

        try
        {
            // This snaps to the 0.5 m node grid: 3.26 becomes 3.5. MathF.Round sends midpoints to
            // even, so 0.25 becomes 0 and 0.75 becomes 1.0.
            float x = MathF.Round(positionXZ.x / NodeSpacing) * NodeSpacing;
            float z = MathF.Round(positionXZ.y / NodeSpacing) * NodeSpacing;
            // Without a valid range, a cell the plan covers also falls through to the ground
            // height.
            if (_haveRange && _plan.TryTargetHeightAt(x, z, out float targetHeight))
            {
                curvePosition.y = _range.Clamp(targetHeight);
                return;
            }

            if (!TerrainGround.Instance.TryGroundHeight(x, z, out float ground))
            {
                throw new InvalidOperationException($"no ground is loaded at x={x:F2} z={z:F2}");
            }

            curvePosition.y = ground;
        }
        catch (Exception ex)
        {
            // The rest of this stroke's cells keep the game's own curve position.
            _overriding = false;
            LogError("cell override stopped for the rest of the stroke: threw=" + ex.GetType().Name + " msg=" + ex.Message);
        }
    }

    /// <summary>
    /// Each key's tangents are the slopes of the straight pieces on either side, and the end keys
    /// are flat. For keys (0, 1) and (0.5, 0), both tangents at the shared piece are -2. Key times
    /// must strictly increase, since equal times divide by zero.
    /// </summary>
    private static AnimationCurve Curve(SplineStrokeShape stroke)
    {
        IReadOnlyList<CurveKey> keys = stroke.Keys;
        AnimationCurve curve = new AnimationCurve();
        for (int i = 0; i < keys.Count; i++)
        {
            float inTangent = i > 0 ? Slope(keys[i - 1], keys[i]) : 0f;
            float outTangent = i < keys.Count - 1 ? Slope(keys[i], keys[i + 1]) : 0f;
            curve.AddKey(new Keyframe(keys[i].Time, keys[i].Value, inTangent, outTangent));
        }

        // Outside the key range, the curve holds the end values.
        curve.preWrapMode = WrapMode.ClampForever;
        curve.postWrapMode = WrapMode.ClampForever;
        return curve;
    }

    private static float Slope(CurveKey from, CurveKey to) => (to.Value - from.Value) / (to.Time - from.Time);

    // Installed with the first plan rather than at boot, so a world the mod never steers never pays the patching.
    private static void PatchCellHooks()
    {
        if (_cellHooksPatched) { return; }

        _harmony.Patch(
            AccessTools.DeclaredMethod(typeof(TerrainSurfaceManager), nameof(TerrainSurfaceManager.FillTerrainToolData), new[] { typeof(TerrainToolData) }),
            postfix: Hook(nameof(AfterFillTerrainToolData)));
        _harmony.Patch(
            AccessTools.DeclaredMethod(typeof(HermiteSplineInterpolator), nameof(HermiteSplineInterpolator.GetClosestPosition2D),
                new[] { typeof(Vector2), typeof(Vector3).MakeByRefType(), typeof(int).MakeByRefType() }),
            postfix: Hook(nameof(AfterGetClosestPosition2D)));
        _cellHooksPatched = true;
        Plugin.Log.LogInfo($"{Tag} cell hooks installed");
    }

    private static HarmonyMethod Hook(string name) => new HarmonyMethod(AccessTools.DeclaredMethod(typeof(HoedStrokes), name));

    private static void LogError(string message)
    {
        // Messages are deduplicated by their full text, so errors carrying different exception
        // messages each log once.
        if (LoggedErrors.Add(message)) { Plugin.Log.LogError($"{Tag} {message}"); }
    }

    // Instance ids of the layout states already noted; cleared with every world.
    private static readonly HashSet<int> Unmatched = new HashSet<int>();
    private static readonly HashSet<string> LoggedErrors = new HashSet<string>();
}
