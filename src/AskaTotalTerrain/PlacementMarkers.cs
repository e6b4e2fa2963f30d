using System;
using AskaShared.Game;
using AskaTotalTerrain.Core;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SSSGame;
using UnityEngine;

namespace AskaTotalTerrain
{
    /// <summary>
    /// Tracks the spline placement tool while a strip structure's points are being laid: the tool, its placement, the laid points and the preview's
    /// layout state. While active, the settings and the screen readout (<see cref="AskaShared.Game.PlacementReadout"/>) are shown; both are ended,
    /// and the overlay hidden, when the tool ends.
    /// </summary>
    internal static class PlacementMarkers
    {
        private const string Tag = "[TotalTerrain][markers]";

        private static SplinePlacementTool? _tool;
        private static PolyLinePlacement? _placement;
        private static Il2CppSystem.Collections.Generic.List<PointPlacement>? _points;

        /// <summary>The preview's layout state, held from the first time it is reachable: the tool's current preview is what it is read from.</summary>
        private static SSSGame.Network.NetworkStructureSplineLayoutState? _previewState;
        internal static StripEntry? Entry { get; private set; }

        internal static bool Active => Entry != null;

        internal static int PointCount => _points == null ? 0 : _points.Count;

        /// <summary>
        /// These read the placement held while Active; after Clear it is null.
        /// </summary>
        internal static Vector3 Start => _placement.GetPosition(0);

        internal static Vector3 Finish => _placement.GetPosition(PointCount - 1);

        /// <summary>The preview of the placement in progress, or null when there is none. Shared with <see cref="StripSettings" />.</summary>
        internal static Preview? PreviewObject { get; private set; }

        /// <summary>
        /// The layout state of the structure being placed, read from the tool's current preview the first time it has one; the preview object is
        /// taken from the same data.
        /// </summary>
        internal static SSSGame.Network.NetworkStructureSplineLayoutState? PreviewState()
        {
            // Once found, the state is kept; a null result is looked for again on each call until
            // the tool has a preview.
            if (_previewState == null && _tool != null)
            {
                SplineStructurePreviewData data = _tool._currentPreviewData;
                _previewState = data?.splineLayoutState;
                // The preview object is set only together with the state, so it is null while the
                // state is.
                PreviewObject = _previewState != null ? data!.preview : null;
            }
            return _previewState;
        }

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.DeclaredMethod(typeof(SplinePlacementTool), "Begin", new[] { typeof(StructurePreviewData) }),
                postfix: Hook(nameof(AfterBegin)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(SplinePlacementTool), "End", Type.EmptyTypes),
                postfix: Hook(nameof(AfterEnd)));
        }

        internal static void ResetForWorld()
        {
            Clear();
        }

        /// <summary>Activates for a strip structure's template: notes the tool, its placement and points, and begins the settings and the readout.</summary>
        public static void AfterBegin(SplinePlacementTool __instance)
        {
            try
            {
                // Cleared first, so a Begin that arrives without an End does not keep the previous
                // tool's state.
                Clear();
                PlayerBuilder? builder = __instance.Builder;
                StripEntry? entry = StripEntry.Of(builder != null ? builder.StructureTemplate : null);
                if (entry == null) { return; }

                _tool = __instance;
                _placement = __instance._placement;
                // Entry is set only after the points are found, so Active implies a placement and
                // point list are held.
                _points = _placement != null ? _placement.points : null;
                if (_points == null)
                {
                    LogError("begin skipped: the tool has no placement");
                    // Every failing path clears, so Active is never true with half the state set.
                    Clear();
                    return;
                }
                Entry = entry;
                StripSettings.Begin();
                // The readout is given a function, so the text is read from StripSettings each
                // time it is shown.
                PlacementReadout.Begin(() => StripSettings.Readout);
            }
            catch (Exception e)
            {
                Clear();
                LogError("begin threw=" + e.GetType().Name + " msg=" + e.Message);
            }
        }

        public static void AfterEnd()
        {
            Clear();
        }

        private static void Clear()
        {
            // Clearing Entry makes Active false at once; the overlay, readout and settings are
            // ended even when nothing was active.
            Entry = null;
            _tool = null;
            _placement = null;
            _points = null;
            _previewState = null;
            PreviewObject = null;
            PlacementOverlay.Hide();
            PlacementReadout.End();
            StripSettings.End();
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(AccessTools.DeclaredMethod(typeof(PlacementMarkers), name));
        }

        private static void LogError(string message)
        {
            if (LoggedErrors.Add(message)) { Plugin.Log.LogError($"{Tag} {message}"); }
        }

        private static readonly System.Collections.Generic.HashSet<string> LoggedErrors = new System.Collections.Generic.HashSet<string>();
    }
}
