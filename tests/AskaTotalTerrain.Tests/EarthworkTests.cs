/*
 * Drives a hosted game world frame by frame to check the plug-in's earthwork. Strips laid from two
 * markers and levels dragged from a first post are built through the builder, then checked against
 * three things: the per-session record file, the log and the ground heights afterwards. Each test
 * loads its own session name, so each writes and reads its own record file. All settings are
 * reached by scrolling, as a player would, so every strip starts from width 6 and side blend 1,
 * and every level from height offset 1 and blend 1.
 */
using SSSGame;
using StandIn;
using UnityEngine;
using Xunit;

namespace AskaTotalTerrain.Tests;

/// <summary>Slopes, Ramps and Levels built and hoed from the host's start.</summary>
public class EarthworkTests
{
    /// <summary>
    /// The database ids the four entries are looked up by; EntryTests and PlacementTests use the
    /// same values.
    /// </summary>
    private const int SlopeId = 919191601, RampId = 919191603, RectangleId = 919191602, OvalId = 919191604;

    /// <summary>
    /// Records are kept in one file per session under the host's config folder, one line per
    /// recorded strip or level, so the session name given to Load picks the file read back here.
    /// </summary>
    private static string RecordFile(string session) => Path.Combine(Host.ConfigPath, "TotalTerrain", $"strips-{session}.txt");

    /// <summary>Turns the wheel, with Alt held or not, a notch a frame until the setting reads the value.</summary>
    private static void WheelTo(Func<float> setting, float value, bool alt)
    {
        Engine.Hold(KeyCode.LeftAlt, alt);
        // Stops once within 0.01 of the value or after 500 notches, so a setting held at a limit
        // short of the value ends the loop instead of hanging; the sign is taken again each notch,
        // so an overshoot steps back.
        for (int i = 0; i < 500 && MathF.Abs(setting() - value) > 0.01f; i++)
        {
            Engine.Scroll(MathF.Sign(value - setting()));
            Engine.Frame();
        }
        // Alt is let go so a later wheel turn, in this or another test, is not read as an Alt
        // turn.
        Engine.Hold(KeyCode.LeftAlt, false);
    }

    /// <summary>A fresh world, run for a second: the session is read, and the plug-in reads the ground's
    /// tiles again a second after its last read.</summary>
    private static GameWorld Load(string session, Func<float, float, float> height = null)
    {
        var world = Host.World(session, height);
        // Just over the one second in the summary, so both the session read and the tile re-read
        // have happened before anything is built.
        Engine.Seconds(1.1f);
        return world;
    }

    /// <summary>
    /// The frame before Build lets the preview take both markers; the five frames after let the
    /// build settle before the caller reads it.
    /// </summary>
    private static Structure BuildStrip(GameWorld world, int id, float x0, float z0, float x1, float z1)
    {
        world.Builder.Pick(world.Database.GetItem(id).TryCast<StructureTemplate>());
        WheelTo(() => StripSettings.Width, 6f, false);
        WheelTo(() => StripSettings.SideBlend, 1f, true);
        world.Builder.splineTool.LayMarker(x0, z0);
        world.Builder.splineTool.LayMarker(x1, z1);
        Engine.Frame();
        var structure = world.Builder.Build();
        Engine.Frames(5);
        return structure;
    }

    /// <summary>
    /// postX lets a second level sit clear of the first in one world: 4 tiles of 2 m from x 50 end
    /// at 58, well short of 80.
    /// </summary>
    private static Structure BuildLevel(GameWorld world, int id, int tilesX, int tilesZ, float postX = 50f)
    {
        world.Builder.Pick(world.Database.GetItem(id).TryCast<StructureTemplate>());
        world.Builder.dimensionsTool.SetFirstPost(postX, 50f);
        world.Builder.dimensionsTool.Drag(tilesX, tilesZ, 0f);
        WheelTo(() => LevelSettings.HeightOffset, 1f, false);
        WheelTo(() => LevelSettings.Blend, 1f, true);
        return world.Builder.Build();
    }

    [Fact]
    public void BuiltSlopeAndRampAreRecordedInTheSavesFile()
    {
        var log = Host.Watch();
        var world = Load("earth-record");
        // The default ground reads 12 m at x 20 and 16 m at x 60, as the first record line shows;
        // the part after the bar is the plan as built.
        BuildStrip(world, SlopeId, 20f, 50f, 60f, 50f);
        BuildStrip(world, RampId, 20f, 80f, 30f, 80f);

        var lines = File.ReadAllLines(RecordFile("earth-record"));
        Assert.Equal(2, lines.Length);
        Assert.Equal("session=earth-record first=20.00,12.00,50.00 last=60.00,16.00,50.00 | v1 kind=Slope width=6 sideBlend=1 start=20,50 finish=60,50", lines[0]);
        Assert.EndsWith("| v1 kind=Ramp width=6 sideBlend=1 start=20,80 finish=30,80", lines[1]);
        Assert.Contains(log(), line => line.Contains("[records] added session=earth-record"));
    }

    [Fact]
    public void StripsWithOneMarkerOrWhosePointsNeverArriveAreLoggedAndNotRecorded()
    {
        var log = Host.Watch();
        var world = Load("earth-unrecorded");
        // A Ramp with only one marker laid has no second point, so building it gives a log line
        // and no record.
        world.Builder.Pick(world.Database.GetItem(RampId).TryCast<StructureTemplate>());
        world.Builder.splineTool.LayMarker(20f, 50f);
        world.Builder.Build();
        // Holding the network back 1000 frames keeps the Slope's control points from arriving
        // within the 5 s wait, so that strip is logged rather than recorded.
        world.Settlement.NetworkFrames = 1000;
        BuildStrip(world, SlopeId, 20f, 80f, 30f, 80f);
        Engine.Seconds(5f);

        Assert.False(File.Exists(RecordFile("earth-unrecorded")));
        Assert.Contains(log(), line => line.Contains("a Ramp was built with 1 markers placed, so it has no record"));
        Assert.Contains(log(), line => line.Contains("a Slope's control points or the save's session id did not arrive within 5 s"));
    }

    [Fact]
    public void StrikeOnARecordedSlopeGradesTheGroundToItsPlan()
    {
        // A 2 m hump on sloping ground at x 36..44.
        var world = Load("earth-strike", (x, z) => 10f + 0.1f * x + (MathF.Abs(x - 40f) < 4f ? 2f : 0f));
        var structure = BuildStrip(world, SlopeId, 20f, 50f, 60f, 50f);
        var strike = structure.GetComponentInChildren<TerraformingSplineInteraction>();
        // A layout of n points has n - 1 sections; LevelSection grades one at a time, so all are
        // run to grade the whole strip.
        int sections = strike.splineLayoutState.GetPointCount() - 1;
        for (int i = 0; i < sections; i++) strike.LevelSection(i);

        // The strip runs straight from 12 m to 16 m; the side blend halves the hump 0.5 m past the 3 m half width.
        Assert.Equal(14f, GameWorld.GroundAt(40f, 50f), 2);
        // z 53 is the 3 m half width off the centre line at z 50, still on the plan at 14 m; the
        // untouched ground there is 10 + 4 + 2 = 16 m.
        Assert.Equal(14f, GameWorld.GroundAt(40f, 53f), 2);
        // Halfway through the 1 m side blend, the ground sits halfway between plan and ground: (14
        // + 16) / 2 = 15.
        Assert.Equal(15f, GameWorld.GroundAt(40f, 53.5f), 2);
        // Past the blend at 4 m off the centre line, the hump is left at its own 16 m.
        Assert.Equal(16f, GameWorld.GroundAt(40f, 55f), 2);
        Assert.True(strike.heightmapTool.LastSampleOverlapCount >= 3);
    }

    [Fact]
    public void BuiltRectangleLevelsToItsFirstPostAndOffsetAndIsRecorded()
    {
        // Flat ground at 10 m, so a level's target is 10 plus the height offset of 1.
        var world = Load("earth-level", (x, z) => 10f);
        var grid = BuildLevel(world, RectangleId, 4, 3).GetComponentInChildren<TerraformingGrid>();

        Assert.Equal(new Vector3(10f, 11.1f, 11f), grid.ReferenceHeight);
        // A level records width 0, and its footprint's centre as both start and finish: 4 by 3
        // tiles of 2 m from (50, 50) reach (58, 56), so the centre is (54, 53).
        Assert.EndsWith("| v1 kind=Level width=0 sideBlend=1 start=54,53 finish=54,53 shape=Rectangle", File.ReadAllLines(RecordFile("earth-level")).Single());
    }

    [Fact]
    public void BuiltOvalMasksHidesAndPaintsItsOutsideCells()
    {
        var world = Load("earth-oval", (x, z) => 10f);
        var grid = BuildLevel(world, OvalId, 7, 7).GetComponentInChildren<TerraformingGrid>();

        // The four corner cells of 7 x 7 lie outside the oval.
        int[] outside = Enumerable.Range(0, 49).Where(i => !grid.grid[i]).ToArray();
        // Row-major in 7 x 7, cells 0 and 6 are the first row's ends, and 42 and 48 the last
        // row's.
        Assert.Equal(new[] { 0, 6, 42, 48 }, outside);
        Assert.All(outside, i => Assert.False(grid.CellShown[i]));
        Assert.All(outside, i => Assert.Equal(grid.cropGridRenderer.BorderColor, grid.cropGridRenderer.Tiles[i]));

        // Hoed, rim cell 1 reads the ground under its nodes well inside the oval, not the game's five samples.
        grid.GetComponent<TerraformingFieldInteraction>().TryLevelTile(1);
        // Hoeing the neighbouring cell 1 leaves the outside cell 0 painted in the border colour.
        Assert.Equal(grid.cropGridRenderer.BorderColor, grid.cropGridRenderer.Tiles[0]);
        // 11 m is the flat 10 m ground plus the height offset of 1.
        Assert.Equal(11f, grid.GetCellAverageHeight(grid.GetCellPosition(1)), 3);
    }

    [Fact]
    public void StrokeKeepsTheGamesBrushWhenItDoesNotHoldSizeBySizeWeights()
    {
        var log = Host.Watch();
        var world = Load("earth-brush", (x, z) => 10f);
        var hoe = BuildLevel(world, RectangleId, 4, 3).GetComponentInChildren<TerraformingFieldInteraction>();
        // Eighty weights for a size of 9, one short of the 81 a 9 x 9 brush needs.
        var config = new HeightmapTool.Config { size = 9, brush = Enumerable.Repeat(0.7f, 80).ToArray() };

        float blend = 0.5f;
        // The hooks are called in the order a hoe stroke runs them, ending with EndTryLevelTile,
        // so the stroke's state is opened and closed as in play.
        LevelStrokes.BeforeTryLevelTile(hoe, 1);
        LevelStrokes.BeforeRunOnArea(ref blend, hoe.terraformingGrid.GetCellPosition(1));
        LevelStrokes.BeforeCreateData(config, HeightmapTool.NodeSpacing);
        LevelStrokes.EndTryLevelTile(null);

        // With the brush the wrong length, every weight stays the game's 0.7.
        Assert.All(config.brush.ToArray(), weight => Assert.Equal(0.7f, weight));
        Assert.Contains(log(), line => line.Contains("the brush does not hold 9 x 9 weights"));
    }

    [Fact]
    public void HoeingARectanglesEdgeCellLevelsItAndBlendsPastTheEdge()
    {
        var world = Load("earth-hoe", (x, z) => 10f);
        var hoe = BuildLevel(world, RectangleId, 4, 3).GetComponentInChildren<TerraformingFieldInteraction>();

        // Cell 1 spans x 52..54, z 50..52, on the rectangle's low z edge.
        hoe.TryLevelTile(1);
        // z 50 is cell 1's low edge, levelled to 10 + 1 m; half a metre outside it is still 10 m
        // after one stroke.
        Assert.Equal(11f, GameWorld.GroundAt(53f, 50f), 3);
        Assert.Equal(10f, GameWorld.GroundAt(53f, 49.5f), 3);
        // On the second stroke the brush radius reads 0, and the ground half a metre outside the
        // edge is halfway through the 1 m blend at 10.5.
        hoe.TryLevelTile(1);
        Assert.Equal(0f, hoe.heightmapTool.radius);
        Assert.Equal(11f, GameWorld.GroundAt(53f, 51f), 3);
        Assert.Equal(10.5f, GameWorld.GroundAt(53f, 49.5f), 3);
        Assert.Equal(10f, GameWorld.GroundAt(53f, 49f), 3);

        // The game's own Level field keeps the game's stroke.
        var field = BuildLevel(world, GameWorld.LevelFieldId, 4, 3, 80f).GetComponentInChildren<TerraformingFieldInteraction>();
        field.TryLevelTile(1);
        Assert.Equal(0.5f, field.heightmapTool.radius);
    }
}
