using System;
using SSSGame;
using SSSGame.Network;

namespace AskaTotalTerrain;

internal static partial class IntermediatePoints
{
    // Each frame the game sets the preview's layout to the markers laid; once both are down, a Slope or a Ramp gets its middle nodes on the ground.
    public static void AfterUpdatePreview(SplineStructureTemplate __instance, StructurePreviewData data)
    {
        try
        {
            if (StripEntry.Of(__instance) == null) { return; }
            NetworkStructureSplineLayoutState state = data?.TryCast<SplineStructurePreviewData>()?.splineLayoutState;
            if (state == null || state.GetPointCount() != 2) { return; }
            Add(state, state.GetPointPosition(0), state.GetPointPosition(1));
        }
        catch (Exception e)
        {
            LogError("points not added: threw=" + e.GetType().Name + " msg=" + e.Message);
        }
    }
}
