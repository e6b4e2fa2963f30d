/*
 * Checks what the plug-in shows and changes while a player places its entries. The wheel steps a
 * strip's width and side blend, or a level's height offset and blend. A readout sits above the
 * prompts, overlay lines and fills are drawn on the ground, and a strip's preview gains middle
 * nodes laid on the ground. The step and limit functions are also called directly, and the tile
 * limit is traced from the game's field or from a second plug-in found by its GUID. Settings are
 * static and carry over between tests, so tests step down to the least values before stepping up
 * to known ones.
 */
using AskaShared.Game;
using AskaTotalTerrain.Core;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SSSGame;
using SSSGame.Network;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace AskaTotalTerrain.Tests;

public class PlacementTests
{
    /// <summary>
    /// The GUID the plug-in looks up in the chainloader to find the second plug-in.
    /// </summary>
    private const string BuddyGuid = "Brinelix.BrinelixMods.TerrainBuddy";

    /// <summary>
    /// A second plug-in with both statics the plug-in reads; TerrainMaxCells of 100 becomes the
    /// tile limit while Enabled is true.
    /// </summary>
    [BepInPlugin(BuddyGuid, "Builder Buddy", "1.0")]
    private sealed class Buddy : BasePlugin
    {
        public static bool Enabled = true;
        public static int TerrainMaxCells = 100;
        public override void Load() { }
    }

    /// <summary>
    /// Same GUID but neither static, which makes the plug-in warn and fall back to the field's
    /// limit.
    /// </summary>
    [BepInPlugin(BuddyGuid, "Builder Buddy", "0.1")]
    private sealed class OldBuddy : BasePlugin
    {
        public override void Load() { }
    }

    private static T Template<T>(GameWorld world, int id) where T : Il2CppSystem.Object => world.Database.GetItem(id).TryCast<T>();

    /// <summary>The wheel turned a notch a frame, with Alt held or not.</summary>
    private static void Notches(int notches, bool alt = false)
    {
        Engine.Hold(KeyCode.LeftAlt, alt);
        // One notch per frame, so each scroll is read in its own frame.
        for (int i = 0; i < Math.Abs(notches); i++)
        {
            Engine.Scroll(Math.Sign(notches));
            Engine.Frame();
        }
        Engine.Hold(KeyCode.LeftAlt, false);
    }

    private static LineRenderer[] Lines(string pool) =>
        UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled && l.transform.parent.name == pool).ToArray();

    private static Vector3[] Points(LineRenderer line) => Enumerable.Range(0, line.positionCount).Select(line.GetPosition).ToArray();

    /// <summary>
    /// Null when no readout is shown, which the cancel checks rely on.
    /// </summary>
    private static TMP_Text ReadoutText() => UnityEngine.Object.FindObjectsOfType<TMP_Text>().FirstOrDefault(t => t.transform.parent?.name == "TotalTerrain_Readout");

    [Fact]
    public void PlacingASlopeStepsItsSettingsShowsThemAndLaysItsMiddleNodesOnTheGround()
    {
        var world = Host.World("place-slope");
        world.Builder.Pick(Template<SplineStructureTemplate>(world, 919191601));
        world.Builder.splineTool.LayMarker(50f, 100f);
        world.Builder.splineTool.LayMarker(90f, 100f);
        // From the least width and side blend, up to the defaults.
        Notches(-40);
        // From the least width, 1.5 m, five half-metre notches reach 4 m; two Alt notches then
        // take the side blend from 0.1 m to 0.3 m.
        Notches(5);
        Notches(-40, alt: true);
        Notches(2, alt: true);

        // Three more notches give 5.5 m, and one Alt notch back gives 0.2 m.
        Notches(3);
        Notches(-1, alt: true);
        Engine.Frame();

        NetworkStructureSplineLayoutState layout = world.Builder.splineTool._currentPreviewData.splineLayoutState;
        // Two markers plus two middle nodes, each middle node set to the ground's height at its x
        // and z.
        Assert.Equal(4, layout.GetPointCount());
        Assert.All(new[] { layout.GetPointPosition(1), layout.GetPointPosition(2) }, node => Assert.Equal(GameWorld.GroundAt(node.x, node.z), node.y, 3));
        Assert.Equal((5.5f, 0.2f), (StripSettings.Width, StripSettings.SideBlend));
        // The camera zoom is off while placing, so the wheel steps the settings instead of
        // zooming.
        Assert.False(InputManager.controls.m_Camera_CameraZoom.enabled);
        Assert.Equal("Width 5.5 m     Side blend 0.2 m", ReadoutText().text);
        // Side edges, size lines, four brackets and the two ends, all on the ground; a Slope's ends drawn alike.
        var lines = Lines("TotalTerrainOverlay");
        Assert.Equal(10, lines.Length);
        // Every point sits 0.05 m above the ground under it.
        Assert.All(lines.SelectMany(Points), p => Assert.Equal(GameWorld.GroundAt(p.x, p.z) + 0.05f, p.y, 3));
        Assert.Equal(2, lines.Count(l => l.startColor == PlacementLineStyle.LevelColor));
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Count(r => r.enabled && r.transform.parent.name == "TotalTerrainOverlay"));

        // Cancelling gives the zoom back and removes the readout and every overlay line.
        world.Builder.Cancel();
        Engine.Frame();
        Assert.True(InputManager.controls.m_Camera_CameraZoom.enabled);
        Assert.Null(ReadoutText());
        Assert.Empty(Lines("TotalTerrainOverlay"));

        // A diagonal Ramp whose side paths measure a hair apart still gets both fills.
        world.Builder.Pick(Template<SplineStructureTemplate>(world, 919191603));
        world.Builder.splineTool.LayMarker(120f, 140f);
        world.Builder.splineTool.LayMarker(150f, 180f);
        // From 5.5 m and 0.2 m, one notch and eight Alt notches give 6 m and 1 m.
        Notches(1);
        Notches(8, alt: true);
        Assert.Equal((6f, 1f), (StripSettings.Width, StripSettings.SideBlend));
        Assert.Equal(10, Lines("TotalTerrainOverlay").Length);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Count(r => r.enabled && r.transform.parent.name == "TotalTerrainOverlay"));
        // The Ramp's top end at its high marker.
        var high = GameWorld.GroundAt(150f, 180f) > GameWorld.GroundAt(120f, 140f) ? 150f : 120f;
        // The top end's points average out at the higher marker's x, to within 0.1 m.
        Assert.Equal(high, Points(Lines("TotalTerrainOverlay").Single(l => l.startColor == PlacementLineStyle.TopColor)).Average(p => p.x), 1);
        Assert.Single(Lines("TotalTerrainOverlay"), l => l.startColor == PlacementLineStyle.BottomColor);
        world.Builder.Cancel();
    }

    [Fact]
    public void StepsStopAtTheirLimitsAndSideBlendStepsExactly()
    {
        // Width steps by 0.5 m within 1.5..16: 15.5 + 2 notches stops at 16, and 2 - 2 notches
        // stops at 1.5.
        Assert.Equal((16f, 1.5f), (StripLimits.StepWidth(15.5f, 2), StripLimits.StepWidth(2f, -2)));
        // Side blend steps by 0.1 m within 0.1..3.
        Assert.Equal((0.4f, 3f, 0.1f), (StripLimits.StepSideBlend(0.3f, 1), StripLimits.StepSideBlend(2.9f, 2), StripLimits.StepSideBlend(0.2f, -3)));
        // Five notches of 0.1 m take the height offset from 0 to 0.5.
        Assert.Equal(0.5f, LevelLimits.StepHeightOffset(0f, 5, 20f));
        // The last argument caps the offset either way: 1.9 + 0.5 stops at 2, and -1.9 - 0.5 stops
        // at -2.
        Assert.Equal((2f, -2f), (LevelLimits.StepHeightOffset(1.9f, 5, 2f), LevelLimits.StepHeightOffset(-1.9f, -5, 2f)));
        // Blend steps by 0.1 m within 0.1..3: 0.2 - 0.2 stops at 0.1.
        Assert.Equal((0.5f, 3f, 0.1f), (LevelLimits.StepBlend(0.3f, 2), LevelLimits.StepBlend(2.9f, 3), LevelLimits.StepBlend(0.2f, -2)));
        // A limit of 0 still gives 255.
        Assert.Equal(255, LevelLimits.TileLimit(0));
    }

    [Fact]
    public void AMiddleNodeWithNoGroundLeavesTheLayoutItsTwoMarkersAndLogsOnce()
    {
        var world = Host.World("slope-off-edge");
        var log = Host.Watch();
        world.Builder.Pick(Template<SplineStructureTemplate>(world, 919191601));
        // Between these markers a middle point finds no ground, so no middle nodes are added.
        world.Builder.splineTool.LayMarker(190f, 100f);
        world.Builder.splineTool.LayMarker(230f, 100f);
        Engine.Frames(3);

        Assert.Equal(2, world.Builder.splineTool._currentPreviewData.splineLayoutState.GetPointCount());
        // Three frames of the same layout log the warning only once.
        Assert.Single(log(), line => line.Contains("no ground under a point between the markers"));
    }

    [Fact]
    public void TheReadoutStandsOneRowPitchAboveTheTopPrompt()
    {
        var world = Host.World("readout-pitch");
        world.Builder.Pick(Template<SplineStructureTemplate>(world, 919191601));
        Engine.Frames(2);
        // One prompt alone: its own height and the gap, 40 x 1.15.
        Assert.Equal(46f, ReadoutText().transform.parent.position.y - world.Prompts.GetSlot(0).transform.position.y, 3);

        world.Builder.splineTool.LayMarker(50f, 100f);
        world.Builder.splineTool.LayMarker(60f, 100f);
        Engine.Frames(2);
        // With both markers laid a second prompt row shows, and the readout moves to one row pitch
        // above it.
        Assert.Equal(InteractionWidget.RowPitch, ReadoutText().transform.parent.position.y - world.Prompts.GetSlot(1).transform.position.y, 3);
        world.Builder.Cancel();
    }

    [Fact]
    public void PlacingARectangleLevelStepsItsSettingsAndDrawsItsTargetAndBlend()
    {
        var world = Host.World("place-rectangle");
        float limit = Plugin.ConfigHeightLimit.Value;
        // The limit is shared plug-in config, so it is set to 2 here and put back in finally.
        Plugin.ConfigHeightLimit.Value = 2f;
        try
        {
            var rectangle = Template<DynamicDimensionTemplate>(world, 919191602);
            world.Builder.Pick(rectangle);
            // Picking copies the tile limit into the clone; 64 is under the 255 cap.
            Assert.Equal(64, rectangle.maxNumberOfTiles);
            // No footprint yet: the settings alone.
            Engine.Frame();
            Assert.StartsWith("Height ", ReadoutText().text);
            world.Builder.dimensionsTool.SetFirstPost(23f, 100f);
            world.Builder.dimensionsTool.Drag(6, 4, 0f);
            // Thirty notches of 0.1 m down reach the 2 m limit set above from any offset at or
            // below 1.
            Notches(-30);
            Assert.Equal(-2f, LevelSettings.HeightOffset);
            // Twenty notches up return to 0; the blend then goes to its least, 0.1, and two Alt
            // notches lift it to 0.3.
            Notches(20);
            Notches(-40, alt: true);
            Notches(2, alt: true);

            // Five notches give +0.5 m, and two Alt notches give 0.5 m of blend.
            Notches(5);
            Notches(2, alt: true);
            Engine.Seconds(0.2f);

            Assert.Equal((0.5f, 0.5f), (LevelSettings.HeightOffset, LevelSettings.Blend));
            // 6 by 4 tiles of 2 m make 12 by 8 m.
            Assert.Equal("Size 12 x 8 m     Height +0.5 m     Blend 0.5 m", ReadoutText().text);
            var lines = Lines("TotalTerrainLevelOverlay");
            var target = lines.Where(l => l.startColor == PlacementLineStyle.TargetColor).Select(Points).ToArray();
            // The outline at 12.3 + 0.5 m and four posts up to it, one at the first post.
            Assert.All(target.Single(p => p.Length == 5), p => Assert.Equal(12.8f, p.y, 3));
            Assert.Equal(4, target.Count(p => p.Length == 2));
            // One post stands at the first post's ground, 12.3 m, and rises to the 12.8 m target.
            Assert.Contains(target, p => p.Length == 2 && p[0] == new Vector3(23f, 12.3f, 100f) && p[1].y == 12.8f);
            // The ring's edge, the footprint pushed out 0.5 m on every side: 13 by 9 m.
            var ring = Points(lines.Single(l => l.startColor == PlacementLineStyle.BlendEdgeColor));
            // 12 + 2 × 0.5 = 13 and 8 + 2 × 0.5 = 9.
            Assert.Equal((13f, 9f), (ring.Max(p => p.x) - ring.Min(p => p.x), ring.Max(p => p.z) - ring.Min(p => p.z)));

            world.Builder.Cancel();
            Engine.Frame();
            Assert.Empty(Lines("TotalTerrainLevelOverlay"));
            Assert.Null(ReadoutText());
        }
        finally
        {
            Plugin.ConfigHeightLimit.Value = limit;
        }
    }
    [Fact]
    public void TheTileLimitIsTheFieldsHeldTo255OrAnEnabledBuilderBuddysWithAWarningWhereItHasNone()
    {
        var world = Host.World("tile-limit");
        var log = Host.Watch();
        var field = Template<DynamicDimensionTemplate>(world, GameWorld.LevelFieldId);
        var rectangle = Template<DynamicDimensionTemplate>(world, 919191602);
        var oval = Template<DynamicDimensionTemplate>(world, 919191604);
        // 300 tiles is above the cap, so both clones take 255.
        field.maxNumberOfTiles = 300;
        (int, int) Begin()
        {
            world.Builder.Pick(oval);
            world.Builder.Cancel();
            return (rectangle.maxNumberOfTiles, oval.maxNumberOfTiles);
        }

        Assert.Equal((255, 255), Begin());
        try
        {
            IL2CPPChainloader.Instance.LoadPlugin(typeof(Buddy));
            Assert.Equal((100, 100), Begin());
            Buddy.Enabled = false;
            // With the second plug-in disabled, the field's limit is used again, held to 255.
            Assert.Equal((255, 255), Begin());
            IL2CPPChainloader.Instance.LoadPlugin(typeof(OldBuddy));
            field.maxNumberOfTiles = 40;
            // The field's 40 is used, and a warning names the GUID.
            Assert.Equal((40, 40), Begin());
            Assert.Contains(log(), line => line.Contains("Warning") && line.Contains(BuddyGuid));
        }
        finally
        {
            Buddy.Enabled = true;
            // Removing the GUID and resetting Enabled keeps the second plug-in out of later tests.
            IL2CPPChainloader.Instance.Plugins.Remove(BuddyGuid);
        }

        // The game's own field begins none of it.
        world.Builder.Pick(field);
        Engine.Frame();
        Assert.False(LevelPlacement.Active);
        Assert.Null(ReadoutText());
    }

    [Fact]
    public void AnOvalsRingIsTheOvalPushedOutByTheBlendAndFollowsTheFootprintAtMostTenTimesASecond()
    {
        var world = Host.World("oval-ring");
        // The overlay reads the loaded terrains at most once a second.
        Engine.Seconds(1f);
        world.Builder.Pick(Template<DynamicDimensionTemplate>(world, 919191604));
        world.Builder.dimensionsTool.SetFirstPost(100f, 100f);
        // 6 by 4 tiles, turned 90 degrees.
        world.Builder.dimensionsTool.Drag(6, 4, 90f);
        Engine.Seconds(0.2f);
        float blend = LevelSettings.Blend;
        (float, float) Ring()
        {
            var ring = Points(Lines("TotalTerrainLevelOverlay").Single(l => l.startColor == PlacementLineStyle.BlendEdgeColor));
            return ((float)Math.Round(ring.Max(p => p.x) - ring.Min(p => p.x), 1), (float)Math.Round(ring.Max(p => p.z) - ring.Min(p => p.z), 1));
        }

        // Turned a quarter, the 12 m side runs along Z.
        Assert.Equal((8f + 2f * blend, 12f + 2f * blend), Ring());
        var target = Lines("TotalTerrainLevelOverlay").Where(l => l.startColor == PlacementLineStyle.TargetColor).Select(Points).ToArray();
        // Eight posts, and one outline of more than two points at the first post's ground plus the
        // offset.
        Assert.Equal(8, target.Count(p => p.Length == 2));
        Assert.All(target.Single(p => p.Length > 2), p => Assert.Equal(GameWorld.GroundAt(100f, 100f) + LevelSettings.HeightOffset, p.y, 3));
        Assert.Single(Lines("TotalTerrainLevelOverlay"), l => l.startColor == PlacementLineStyle.OutlineColor);

        // Two drags a frame apart: after those frames the ring still shows 5 tiles (10 m), since
        // it updates at most ten times a second.
        world.Builder.dimensionsTool.Drag(5, 4, 90f);
        Engine.Frame();
        world.Builder.dimensionsTool.Drag(4, 4, 90f);
        Engine.Frame();
        Assert.Equal((8f + 2f * blend, 10f + 2f * blend), Ring());
        Engine.Seconds(0.1f);
        // A tenth of a second later, the ring catches up to 4 tiles: 8 m each way plus the blend.
        Assert.Equal((8f + 2f * blend, 8f + 2f * blend), Ring());
        world.Builder.Cancel();
    }
}
