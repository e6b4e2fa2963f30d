/*
 * Links each slope or ramp the game builds from a modded entry to a StripRecord of the markers and
 * settings in use at that moment. Patch must run once to hook a postfix onto
 * Settlement.CreateStructure. The postfix builds the record, and Expect queues it with the
 * structure's spline layout and a deadline. Tick, run repeatedly, waits until the layout holds the
 * expected number of control points or the deadline passes. It then stores the record in
 * StripRecordStore under a key read from the spline state, and ResetForWorld empties the queue.
 */
using AskaTotalTerrain.Core;
using HarmonyLib;
using SSSGame;
using UnityEngine;

namespace AskaTotalTerrain;

/// <summary>
/// Finds the spline a slope or a ramp was built with, when the game creates it.
/// </summary>
internal static class StripCapture
{
    private const string Tag = "[TotalTerrain][capture]";

    // How long to wait for the control points to reach the layout before the record is written
    // without them.
    private const float ReadySeconds = 5f;

    /// <summary>
    /// Entries leave only through Tick or ResetForWorld, so each structure is recorded at most
    /// once.
    /// </summary>
    private static readonly List<Pending> Waiting = new();

    private static readonly HashSet<string> LoggedErrors = new();

    internal static void Patch(Harmony harmony)
    {
        // Whether the call below built the structure is read off its result.
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(Settlement), nameof(Settlement.CreateStructure),
                new[] { typeof(StructureTemplate), typeof(Placement), typeof(Structure), typeof(StructureTemplate.Options), typeof(int) }),
            postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(StripCapture), nameof(AfterCreateStructure))));
    }

    /// <summary>
    /// Drops what has not been captured yet.
    /// </summary>
    internal static void ResetForWorld()
    {
        Waiting.Clear();
    }

    /// <summary>
    /// The game builds what it places here. When it is a slope or a ramp, the record of it is kept.
    /// </summary>
    public static void AfterCreateStructure(StructureTemplate s, Structure __result)
    {
        var entry = PlacementMarkers.Entry;
        // __result is the built structure as returned to Harmony; null means nothing was built.
        // The template check skips structures built from any entry other than the one whose
        // markers are active.
        if (__result == null || entry == null || StripEntry.Of(s) != entry)
        {
            return;
        }

        try
        {
            if (PlacementMarkers.PointCount != 2)
            {
                LogError($"a {entry.Kind} was built with {PlacementMarkers.PointCount} markers placed, so it has no record");
                return;
            }

            var start = PlacementMarkers.Start;
            var finish = PlacementMarkers.Finish;
            // Width and side blend are read now, at build time, so later changes to the settings
            // do not alter this record.
            var record = new StripRecord(
                entry.Kind, StripSettings.Width, StripSettings.SideBlend,
                new GroundPoint(start.x, start.z), new GroundPoint(finish.x, finish.z));

            // true includes inactive children, so a layout on a disabled child object is still
            // found.
            var layout = __result.GetComponentInChildren<StructureSplineLayout>(true);
            if (layout == null)
            {
                LogError($"a {entry.Kind} was built with no spline layout, so it has no record");
                return;
            }

            Expect(__result, layout, record);
        }
        catch (Exception ex)
        {
            LogError("capture threw=" + ex.GetType().Name + " msg=" + ex.Message);
        }
    }

    /// <summary>
    /// Records a stroke the modded tool built, once its control points have reached the layout.
    /// </summary>
    internal static void Expect(Structure structure, StructureSplineLayout layout, StripRecord record)
    {
        Waiting.Add(new Pending
        {
            Structure = structure,
            Layout = layout,
            Record = record,
            Deadline = Time.unscaledTime + ReadySeconds,
            Points = StripLimits.ControlPoints(record.Start, record.Finish).Length,
        });
    }

    internal static void Tick()
    {
        // Runs backwards so that RemoveAt does not shift the entries still to be visited.
        for (var i = Waiting.Count - 1; i >= 0; i--)
        {
            var pending = Waiting[i];
            try
            {
                if (pending.Structure == null || pending.Layout == null)
                {
                    Waiting.RemoveAt(i);
                    continue;
                }

                // Reads the auto-property's backing field directly; a null state counts as not
                // ready.
                var state = pending.Layout._SplineState_k__BackingField;
                var ready = state != null && state.GetPointCount() >= pending.Points;
                var timedOut = Time.unscaledTime >= pending.Deadline;
                // Ready but with no key yet keeps the entry waiting, so the store gets another try
                // on each Tick until the deadline. At the deadline the record is stored without
                // its control points if a key can be read.
                if ((ready || timedOut) && StripRecordStore.TryKeyOf(state, out var key))
                {
                    Waiting.RemoveAt(i);
                    StripRecordStore.Add(key, pending.Record);
                }
                else if (timedOut)
                {
                    Waiting.RemoveAt(i);
                    LogError($"a {pending.Record.Kind}'s control points or the save's session id did not arrive within " +
                             $"{ReadySeconds:0} s, so it has no record");
                }
            }
            catch (Exception ex)
            {
                // A throwing entry is removed, so the same error does not repeat on every Tick.
                Waiting.RemoveAt(i);
                LogError("capture threw=" + ex.GetType().Name + " msg=" + ex.Message);
            }
        }
    }

    private sealed class Pending
    {
        internal Structure Structure = null!;
        internal StructureSplineLayout Layout = null!;
        internal StripRecord Record;
        internal float Deadline;
        internal int Points;
    }

    // One report per distinct message, so a persistent failure does not fill the log every frame.
    private static void LogError(string message)
    {
        if (LoggedErrors.Add(message))
        {
            Plugin.Log.LogError($"{Tag} {message}");
        }
    }
}
