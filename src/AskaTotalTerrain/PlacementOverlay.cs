/*
 * Draws a ground preview of the strip between the two placed markers while a slope or ramp is
 * being placed, and clears it otherwise. Tick runs each frame, compares the markers and strip
 * settings with those last drawn, and calls Draw only when one of them changed. Draw gets the ends
 * from EarthworkPlanner and the geometry from PlacementStrip, and paints it into a LinePool made
 * on first use. Tick, Hide and Draw share _haveKey and _linesShown: Hide clears the key so the
 * next Tick redraws, and ResetForWorld drops the pool so the next world gets a fresh one.
 */
using AskaShared.Game;
using AskaTotalTerrain.Core;
using UnityEngine;

namespace AskaTotalTerrain;

internal static class PlacementOverlay
{
    private const string Tag = "[TotalTerrain][overlay]";
    /// <summary>
    /// Created by the first Draw that passes the length check and destroyed by ResetForWorld.
    /// </summary>
    private static LinePool? _lines;

    // The place the shape was drawn last time, so an unchanged one is not drawn again.
    private static Vector3 _start, _finish;
    private static float _width, _sideBlend;
    /// <summary>
    /// _haveKey means the fields above hold the last inputs Tick acted on; _linesShown means the
    /// pool currently holds drawn lines.
    /// </summary>
    private static bool _haveKey, _linesShown;

    /// <summary>
    /// Never cleared here, not even by ResetForWorld, so each distinct message is logged at most
    /// once per run.
    /// </summary>
    private static readonly HashSet<string> LoggedErrors = new();

    // The two ends of the shape being built.
    private static readonly (float X, float Z)[] Centre = new (float, float)[2];

    /// <summary>
    /// Keeps the shape drawn while the tool is being used to build one.
    /// </summary>
    internal static void Tick()
    {
        // Hide also clears _haveKey, so when two markers are placed again the shape is drawn even
        // if nothing else moved.
        if (!PlacementMarkers.Active || PlacementMarkers.PointCount != 2)
        {
            Hide();
            return;
        }

        // Redrawn only when the place or the settings move. Nothing under the shape changes otherwise.
        var start = PlacementMarkers.Start;
        var finish = PlacementMarkers.Finish;
        var width = StripSettings.Width;
        var blend = StripSettings.SideBlend;
        // Unity's Vector3 == compares approximately, so a marker that moves by a tiny amount
        // counts as unchanged and causes no redraw.
        if (_haveKey && start == _start && finish == _finish && width == _width && blend == _sideBlend)
        {
            return;
        }
        _start = start;
        _finish = finish;
        _width = width;
        _sideBlend = blend;
        _haveKey = true;

        try
        {
            Draw(start, finish, width, blend);
        }
        catch (Exception ex)
        {
            Hide();
            // Hide has just cleared the key, and setting it again keeps these inputs as the last
            // seen. Tick therefore retries only when a marker or setting changes.
            _haveKey = true;    // A bad frame is not drawn again every frame.
            LogError("draw threw=" + ex.GetType().Name + " msg=" + ex.Message);
        }
    }

    internal static void Hide()
    {
        _haveKey = false;
        if (!_linesShown)
        {
            return;
        }
        // Safe to dereference, because _linesShown is only set after Draw has created the pool.
        _lines!.BeginFrame();   // Shows nothing this frame.
        _linesShown = false;
    }

    internal static void ResetForWorld()
    {
        // Destroys the pool's objects as well as dropping the reference; Draw's ??= then builds a
        // new pool against the new world's terrain.
        _lines?.Destroy();
        _lines = null;
        _haveKey = false;
        _linesShown = false;
    }

    private static void Draw(Vector3 start, Vector3 finish, float width, float sideBlend)
    {
        // Refreshed before Ends reads terrain heights, so the ends reflect the ground as it is
        // now.
        TerrainGround.Instance.Refresh();
        var (low, high, _, _) = EarthworkPlanner.Ends(new GroundPoint(start.x, start.z), new GroundPoint(finish.x, finish.z), TerrainGround.Instance);
        // Plain XZ distance between the two ends: low (0,0) and high (3,4) give 5, which is drawn
        // only if 5 is at least StripLimits.MinLength.
        if (MathF.Sqrt(((high.X - low.X) * (high.X - low.X)) + ((high.Z - low.Z) * (high.Z - low.Z))) < StripLimits.MinLength)
        {
            Hide();
            _haveKey = true;    // Not redrawn every frame while it stays too short.
            return;
        }

        _lines ??= new LinePool("TotalTerrainOverlay", TerrainGround.Height);
        // Clears whatever the previous frame drew, so this call repaints the whole shape from
        // scratch.
        _lines.BeginFrame();
        _linesShown = true;

        Centre[0] = (low.X, low.Z);
        Centre[1] = (high.X, high.Z);
        // Build takes a half width: a width of 6 gives 3 on each side of the centre line.
        var marks = PlacementStrip.Build(Centre, width / 2f, sideBlend, 0.5f, 0.25f, 0.15f);

        // The sides first, so the lines drawn after sit on top of them and read over the block face.
        Fill(marks.LeftFillInner, marks.LeftFillOuter);
        Fill(marks.RightFillInner, marks.RightFillOuter);

        // Each edge is drawn where the cut or the fill ends, not along the block face, so the shape,
        // the sides and the block face all read apart and none sits on another.
        Path(marks.LeftFillOuter, PlacementLineStyle.BlendEdgeColor, 0.02f);
        Path(marks.RightFillOuter, PlacementLineStyle.BlendEdgeColor, 0.02f);
        Path(marks.LeftSizeLine, PlacementLineStyle.SizeLineColor, 0.01f);
        Path(marks.RightSizeLine, PlacementLineStyle.SizeLineColor, 0.01f);
        foreach (var bracket in marks.Brackets)
        {
            Path(bracket, PlacementLineStyle.OutlineColor, 0.05f);
        }

        // The two ends, in plain colours, so it is clear which place one of them is.
        var level = PlacementMarkers.Entry!.Kind != EarthworkKind.Ramp;
        Path(marks.StartLine, level ? PlacementLineStyle.LevelColor : PlacementLineStyle.BottomColor, 0.05f);
        Path(marks.EndLine, level ? PlacementLineStyle.LevelColor : PlacementLineStyle.TopColor, 0.05f);
    }

    // Where part of the shape is missing, say so once and leave the rest up, rather than abandoning
    // the whole frame and repeating what is already drawn.
    private static void Path(IReadOnlyList<(float X, float Z)> path, Color color, float width)
    {
        if (!_lines!.AddPathOnGround(path, color, width))
        {
            LogSkipped();
        }
    }

    private static void Fill(IReadOnlyList<(float X, float Z)> inner, IReadOnlyList<(float X, float Z)> outer)
    {
        if (!_lines!.AddFillOnGround(inner, outer, PlacementLineStyle.BlendFillColor))
        {
            LogSkipped();
        }
    }

    private static void LogSkipped()
    {
        // The text is fixed, so this is logged only the first time any path or fill is skipped.
        LogError("a line is skipped: no terrain tile is loaded under one of its points");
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
