using System.Collections.Generic;
using AskaTotalTerrain.Core;
using BepInEx.Logging;
using HarmonyLib;
using SandSailorStudio.TerrainTools;
using SSSGame;
using SSSGame.Network;
using UnityEngine;

namespace AskaTotalTerrain;

internal static partial class IntermediatePoints // the middle nodes go up with the two markers, so the whole strip follows the ground
{
    private const string Tag = "[TotalTerrain][points]";

    internal static void Patch(Harmony harmony) => harmony.Patch(
        AccessTools.DeclaredMethod(typeof(SplineStructureTemplate), nameof(SplineStructureTemplate.UpdatePreview), new[] { typeof(StructurePreviewData), typeof(Placement) }),
        postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(IntermediatePoints), nameof(AfterUpdatePreview))));

    // The layout must hold only its two markers: the second is moved to the first node between them, and the rest follow.
    internal static bool Add(NetworkStructureSplineLayoutState state, Vector3 start, Vector3 finish)
    {
        GroundPoint startXZ = new GroundPoint(start.x, start.z);
        GroundPoint finishXZ = new GroundPoint(finish.x, finish.z);
        int segmentCount = StripLimits.SegmentCount(startXZ, finishXZ);
        // With fewer than two segments there is no point between the markers.
        if (segmentCount < 2) { return false; }

        // A missing ground height would set a node at Y=0, so nothing is added at all.
        for (int i = 1; i < segmentCount; i++)
        {
            GroundPoint point = StripLimits.ControlPoint(startXZ, finishXZ, i, segmentCount);
            Vector3 node = new Vector3(point.X, Mathf.Lerp(start.y, finish.y, i / (float)segmentCount), point.Z);
            // Every node is found before the state is touched, so a failure leaves the layout
            // exactly as it was.
            if (!TerrainSampler.SnapToTerrain(ref node))
            {
                LogError("points not added: no ground under a point between the markers, so the strip keeps its two markers");
                return false;
            }

            // Between holds eight nodes, so segmentCount must not exceed 9 here.
            Between[i - 1] = node;
        }

        // With four segments, point 1 becomes the first middle node, two more are added, then the
        // finish, giving five points.
        state.SetPointPosition(1, Between[0]);
        for (int i = 1; i < segmentCount - 1; i++)
        {
            state.AddPoint(Between[i]);
        }

        state.AddPoint(finish);
        state.Rebuild();
        return true;
    }

    // Once per message, so whatever broke stops repeating.
    private static void LogError(string message)
    {
        if (LoggedErrors.Add(message)) { Plugin.Log.LogError($"{Tag} {message}"); }
    }

    // The nodes between the markers.
    private static readonly Vector3[] Between = new Vector3[StripLimits.MaxControlPoints];
    private static readonly HashSet<string> LoggedErrors = new HashSet<string>();
}
