/*
 * Checks the earthwork core with xunit tests that build their inputs by hand and compare the
 * results with numbers worked out by hand. Every ground height comes from Tilted, the plane x +
 * 2z, so each expected value can be traced. The record tests check that lines read back and write
 * out exactly and that broken lines throw. The planner tests check slope and ramp heights, the
 * level target, and the blend weights of square and oval level plans. The tests share no state.
 */
using AskaTotalTerrain.Core;
using Xunit;

namespace AskaTotalTerrain.Tests;

/// <summary>The plain rules under the earthworks: the record line, the plans and their judges.</summary>
public class CoreTests
{
    /// <summary>Ground that rises 1 m a metre along x and 2 m a metre along z.</summary>
    private sealed class Tilted : IGroundHeightReader
    {
        public bool TryGroundHeight(float x, float z, out float height)
        {
            height = x + 2f * z;
            return true;
        }
    }

    /// <summary>
    /// The part before the bar is the key, with two 3D points at two decimals. The part after it is
    /// the record, with plain numbers. Format must rebuild this exact text.
    /// </summary>
    private const string SlopeLine = "session=s1 first=20.00,12.00,50.00 last=60.00,16.00,50.00 | v1 kind=Slope width=6 sideBlend=1 start=20,50 finish=60,50";

    [Fact]
    public void RecordLinesReadBackAsTheyWereWritten()
    {
        var (key, record) = StripLine.Parse(SlopeLine);
        Assert.Equal(StripKey.From("s1", 20f, 12f, 50f, 60f, 16f, 50f), key);
        Assert.Equal(new StripRecord(EarthworkKind.Slope, 6f, 1f, new GroundPoint(20f, 50f), new GroundPoint(60f, 50f)), record);
        Assert.Equal(SlopeLine, StripLine.Format(key, record));

        var level = StripRecord.Level(0.3f, new GroundPoint(54.5f, -3.25f), LevelShapeKind.Oval);
        Assert.Equal(level, StripRecord.Parse(level.ToText()));
    }

    [Theory]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 v1 kind=Slope width=6 sideBlend=1 start=0,0 finish=1,1")]
    [InlineData("session=s1 first=1,2 last=4,5,6 | v1 kind=Slope width=6 sideBlend=1 start=0,0 finish=1,1")]
    [InlineData("session=s1 last=4,5,6 first=1,2,3 | v1 kind=Slope width=6 sideBlend=1 start=0,0 finish=1,1")]
    [InlineData("session=s1 first=1,2,x last=4,5,6 | v1 kind=Slope width=6 sideBlend=1 start=0,0 finish=1,1")]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 | v2 kind=Slope width=6 sideBlend=1 start=0,0 finish=1,1")]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 | v1 kind=0 width=6 sideBlend=1 start=0,0 finish=1,1")]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 | v1 kind=Slope width=NaN sideBlend=1 start=0,0 finish=1,1")]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 | v1 kind=Slope width=6 start=0,0 finish=1,1")]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 | v1 kind=Slope width=6 sideBlend=1 start=0,0 finish=1,1 colour=red")]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 | v1 kind=Slope width=6 sideBlend=1 start=0,0 finish=1,1 shape=Oval")]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 | v1 kind=Level width=0 sideBlend=1 start=0,0 finish=0,0")]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 | v1 kind=Level width=0 sideBlend=1 start=0 finish=0,0 shape=Oval")]
    [InlineData("session=s1 first=1,2,3 last=4,5,6 |  ")]
    public void RecordLinesThatCannotBeReadAreRefused(string line)
    {
        // Each line breaks one rule: no bar, a two-number point, first and last swapped, a
        // non-number, version v2, a numeric kind, a NaN width, a missing field, an unknown field,
        // a shape on a slope, a level with no shape, a one-number start, or an empty record.
        Assert.Throws<FormatException>(() => StripLine.Parse(line));
    }

    [Fact]
    public void KeysRefuseASessionALineCannotHold()
    {
        // A space, a bar or an empty name cannot sit in the line, so From refuses them; Parse
        // reports the bar as a FormatException instead.
        Assert.Throws<ArgumentException>(() => StripKey.From("my save", 0f, 0f, 0f, 1f, 1f, 1f));
        Assert.Throws<ArgumentException>(() => StripKey.From("a|b", 0f, 0f, 0f, 1f, 1f, 1f));
        Assert.Throws<ArgumentException>(() => StripKey.From("", 0f, 0f, 0f, 1f, 1f, 1f));
        Assert.Throws<FormatException>(() => StripKey.Parse("session=a|b first=1,2,3 last=4,5,6"));
    }

    [Fact]
    public void SlopeColumnsFollowTheGroundAtBothEndsAndARampRunsStraight()
    {
        // The markers are given high end first; the heights do not depend on their order.
        var markers = new MarkerPair(new GroundPoint(10f, 0f), new GroundPoint(0f, 0f));
        var slope = EarthworkPlanner.Plan(EarthworkKind.Slope, markers, StripLimits.Settings(2f, 1f), new Tilted());
        var ramp = EarthworkPlanner.Plan(EarthworkKind.Ramp, markers, StripLimits.Settings(2f, 1f), new Tilted());
        // Ends puts the low point first whatever the marker order: (0, 0) with 0 m of ground, then
        // (10, 0) with 10 m.
        Assert.Equal((new GroundPoint(0f, 0f), new GroundPoint(10f, 0f), 0f, 10f), EarthworkPlanner.Ends(markers.Start, markers.Finish, new Tilted()));

        // The outer column stands 0.75 m across: the ground there is 1.5 m at the low end and 11.5 m at the high end.
        Assert.True(slope.TryTargetHeightAt(5f, 0.75f, out float column));
        // Halfway along, the slope takes the mean of the two end grounds at that column: (1.5 +
        // 11.5) / 2 = 6.5.
        Assert.Equal(6.5f, column, 4);
        Assert.True(slope.TryTargetHeightAt(5f, 3f, out float beside));
        // 3 m across lies past the outer column, yet it gives the same 6.5, so points beyond the
        // column take the column's height.
        Assert.Equal(6.5f, beside, 4);
        Assert.True(ramp.TryTargetHeightAt(5f, 0.75f, out float rampHeight));
        // A ramp ignores the offset across and runs straight from 0 m to 10 m, so 5 m along gives
        // 5 m.
        Assert.Equal(5f, rampHeight, 4);
        Assert.True(ramp.TryTargetHeightAt(10f, -0.75f, out float rampEnd));
        Assert.Equal(10f, rampEnd, 4);
        Assert.False(slope.TryTargetHeightAt(10.5f, 0f, out _));
        // The stroke reaches the 1 m half width and the 1 m side blend: full weight to halfway, none at its end.
        Assert.Equal(2f, slope.SplineStroke.Width);
        Assert.Equal(new CurveKey[] { new(0f, 1f), new(0.5f, 1f), new(1f, 0f) }, slope.SplineStroke.Keys);
        Assert.Throws<ArgumentOutOfRangeException>(() => EarthworkPlanner.Plan(EarthworkKind.Slope, markers, StripLimits.Settings(1f, 1f), new Tilted()));
    }

    [Fact]
    public void TargetRangeHoldsAStrokeBetweenTheValidDepthAndTheTop()
    {
        Assert.True(HoeStroke.TryTargetRange(0.2f, 0.1f, out var range));
        // With 0.2 and 0.1 the range runs from 2.05 to 9.95, and Clamp pins -3 and 12 to those two
        // ends.
        Assert.Equal(2.05f, range.Lowest, 4);
        Assert.Equal(9.95f, range.Highest, 4);
        Assert.Equal(2.05f, range.Clamp(-3f), 4);
        Assert.Equal(9.95f, range.Clamp(12f), 4);
        Assert.True(HoeStroke.TryTargetRange(-1f, 0.1f, out var below));
        Assert.Equal(0.05f, below.Lowest, 4);
        Assert.False(HoeStroke.TryTargetRange(0.2f, 0f, out _));
        Assert.False(HoeStroke.TryTargetRange(0.2f, float.NaN, out _));
        Assert.False(HoeStroke.TryTargetRange(1f, 0.1f, out _));
        Assert.Equal(3, HoeStroke.LevelOverlapFor(1));
        Assert.Equal(5, HoeStroke.LevelOverlapFor(5));
    }

    [Fact]
    public void LevelTargetIsTheFirstPostsGroundPlusTheOffset()
    {
        var rectangle = new RectangleShape(new GroundPoint(0f, 0f), 8f, 6f, 0f);
        // The first post at (2, 3) has ground 2 + 2 × 3 = 8 m on Tilted, and the 1 m offset makes
        // the target 9 m.
        Assert.Equal(9f, EarthworkPlanner.LevelTarget(rectangle, LevelLimits.Settings(1f, 1f, new GroundPoint(2f, 3f)), new Tilted()), 4);
        // Several inputs are refused: settings made with the EarthworkSettings constructor rather
        // than LevelLimits.Settings, a 25 m offset, and a marker pair used as the level shape.
        Assert.Throws<ArgumentException>(() => EarthworkPlanner.LevelTarget(rectangle, new EarthworkSettings(0f, 0f, 1f, 1f, LevelLimits.Earthwork), new Tilted()));
        Assert.Throws<ArgumentOutOfRangeException>(() => EarthworkPlanner.LevelTarget(rectangle, LevelLimits.Settings(25f, 1f, new GroundPoint(2f, 3f)), new Tilted()));
        Assert.Throws<ArgumentException>(() => EarthworkPlanner.LevelTarget(new MarkerPair(default, new GroundPoint(4f, 0f)), LevelLimits.Settings(1f, 1f, default), new Tilted()));
    }

    [Fact]
    public void SquareBandBlendsANodePastTheEdgeOnlyFromTheCellBesideIt()
    {
        // 4 x 3 cells of 2 m about (0, 0); the stroke is on cell (1, 0), centred at (-1, -2).
        var rectangle = new RectangleShape(new GroundPoint(0f, 0f), 8f, 6f, 0f);
        var plan = EarthworkPlanner.Plan(EarthworkKind.Level, rectangle, LevelLimits.Settings(0f, 1f, rectangle.Centre), new Tilted());
        var stroke = new GroundPoint(-1f, -2f);

        // (-1, -3) lies on the lower edge, so it is not a band node and the call returns false.
        Assert.False(plan.TryStrokeWeight(stroke, new GroundPoint(-1f, -3f), out _));
        Assert.True(plan.TryStrokeWeight(stroke, new GroundPoint(-1f, -3.5f), out float beside));
        // At 0.5 m past the edge, within the 1 m blend, the weight is 0.5.
        Assert.Equal(0.5f, beside, 4);
        Assert.True(plan.TryStrokeWeight(stroke, new GroundPoint(3f, -3.5f), out float otherCell));
        // (3, -3.5) is past the edge beside cell (3, 0), not this stroke's cell, so the stroke
        // gives it 0, though the call succeeds.
        Assert.Equal(0f, otherCell);
        Assert.True(plan.TryStrokeWeight(stroke, new GroundPoint(-1f, -4.5f), out float pastBlend));
        Assert.Equal(0f, pastBlend);
    }

    [Fact]
    public void OvalCellsAreInsideOutsideOrOnTheRimAndItsStrokesWeighEachNode()
    {
        // 7 x 7 cells of 2 m about (0, 0), with a 1.5 m blend.
        var oval = new OvalShape(new GroundPoint(0f, 0f), 14f, 14f, 0f);
        var plan = EarthworkPlanner.Plan(EarthworkKind.Level, oval, LevelLimits.Settings(0f, 1.5f, oval.Centre), new Tilted());

        Assert.Equal(LevelCellRole.Inside, plan.OvalCellRole(new GroundPoint(0f, 0f)));
        // The cell centred at (-4, -6) has corners on both sides of the 7 m radius: (-3, -5) at
        // about 5.8 m and (-5, -7) at about 8.6 m. Every corner of the cell centred at (-6, -6)
        // lies beyond 7 m.
        Assert.Equal(LevelCellRole.Rim, plan.OvalCellRole(new GroundPoint(-4f, -6f)));
        Assert.Equal(LevelCellRole.Outside, plan.OvalCellRole(new GroundPoint(-6f, -6f)));

        var centre = new GroundPoint(0f, 0f);
        // With the flag clear, an inside node gets full weight; with the flag set, an inside node
        // such as (2, 0) gets 0.
        Assert.Equal(1f, plan.OvalStrokeWeight(centre, new GroundPoint(1.5f, 0f), false));
        Assert.Equal(0f, plan.OvalStrokeWeight(centre, new GroundPoint(2f, 0f), true));
        // (7.5, 0) lies 0.5 m past the edge point (7, 0), which is in the cell centred at (6, 0).
        var edgeCell = new GroundPoint(6f, 0f);
        // With the flag set, a node 0.5 m past the edge within the 1.5 m blend gets 1 − 0.5 / 1.5
        // = 2/3; with the flag clear, the same node gets 0.
        Assert.Equal(2f / 3f, plan.OvalStrokeWeight(edgeCell, new GroundPoint(7.5f, 0f), true), 4);
        Assert.Equal(0f, plan.OvalStrokeWeight(edgeCell, new GroundPoint(7.5f, 0f), false));
        // The cell centred at (6, 2) does not hold the edge point (7, 0), so it gives this node
        // nothing. (9, 0) is 2 m past the edge, beyond the blend, so it also gets 0.
        Assert.Equal(0f, plan.OvalStrokeWeight(new GroundPoint(6f, 2f), new GroundPoint(7.5f, 0f), true));
        Assert.Equal(0f, plan.OvalStrokeWeight(edgeCell, new GroundPoint(9f, 0f), true));
    }
}
