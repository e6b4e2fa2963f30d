namespace AskaTotalTerrain.Core;

using System;
using System.Collections.Generic;
using static System.MathF;

// Plans the two kinds of earthwork: a strip or a ramp between two markers, and a levelled
// platform in a rectangle or an oval.
public static class EarthworkPlanner
{
    // Spacing of the ground samples, in metres.
    public const float NodeSpacing = 0.5f;

    // Checks the settings against their limits and builds the nodes to edit.
    public static EarthworkPlan Plan(EarthworkKind kind, EarthworkShape shape, EarthworkSettings settings, IGroundHeightReader live)
    {
        var limits = settings.Limits;
        RequireUsable(limits);
        if (kind == EarthworkKind.Level) return PlanLevel(shape, settings, live);

        if (shape is not MarkerPair markers)
            throw new ArgumentException($"A {kind} needs two markers, not a {shape.GetType().Name}.", nameof(shape));

        var start = markers.Start;
        var finish = markers.Finish;
        var width = settings.Width;
        var dx = finish.X - start.X;
        var dz = finish.Z - start.Z;
        var length = Sqrt(dx * dx + dz * dz);

        RequireWithin(nameof(width), width, limits.MinWidth, limits.MaxWidth);
        // RequireUsable keeps MinLength above zero, so once this passes, the divisions by length
        // below cannot divide by zero.
        RequireWithin("length", length, limits.MinLength, limits.MaxLength);
        RequireWithin("side blend", settings.SideBlend, limits.MinSideBlend, limits.MaxSideBlend);
        RequireWithin("height offset", settings.HeightOffset, limits.MinHeightOffset, limits.MaxHeightOffset);
        RequireWithin("blend band", settings.BlendBand, limits.MinBlendBand, limits.MaxBlendBand);

        // The two ends, ordered, with the ground height read at each.
        var (low, high, lowHeight, highHeight) = Ends(start, finish, live);

        // spanX and spanZ are the X and Z spans from low to high, and dividing by length makes a unit
        // direction. From (0, 0) to (3, 4) the length is 5, along is (0.6, 0.8) and across is
        // (-0.8, 0.6).
        var spanX = high.X - low.X;
        var spanZ = high.Z - low.Z;
        var along = (spanX / length, spanZ / length);
        var across = (-along.Item2, along.Item1);           // 90 degrees to the strip
        // There is always at least one column and one row. Columns are rounded to whole 0.5 m
        // steps and then stretched to fill the width: 3.2 m gives 6 columns of about 0.533 m, and
        // 0.2 m gives 1 column of 0.2 m.
        var columns = Math.Max(1, (int)Round(width / NodeSpacing));
        var rows = Math.Max(1, (int)Round(length / NodeSpacing));
        var columnWidth = width / columns;
        var half = width / 2f;
        var sideBlend = settings.SideBlend;

        // Each column's offset across the strip and the height at either end of it; a ramp
        // uses the two end heights for every column.
        var columnOffsets = new float[columns];
        var startHeights = new float[columns];
        var finishHeights = new float[columns];
        for (var column = 0; column < columns; column++)
        {
            // Column centres: a 3 m width with 6 columns gives offsets -1.25, -0.75 and so on up
            // to 1.25.
            var offset = -half + (column + 0.5f) * columnWidth;
            columnOffsets[column] = offset;
            if (kind == EarthworkKind.Ramp) { startHeights[column] = lowHeight; finishHeights[column] = highHeight; }
            else
            {
                // A strip reads the ground under each column at both ends, so each column can
                // start and finish at its own height.
                startHeights[column] = HeightAt(live, low.X + across.Item1 * offset, low.Z + across.Item2 * offset);
                finishHeights[column] = HeightAt(live, high.X + across.Item1 * offset, high.Z + across.Item2 * offset);
            }
        }
        var strip = new StripFrame(low, high, columnOffsets, startHeights, finishHeights);

        // Extra columns on each side for as long as the side blend still has weight.
        int sideColumns = 0;
        while (SideWeight(((sideColumns + 0.5f) * columnWidth), sideBlend) > 0f) sideColumns++;

        // The capacity is exact: sideColumns extra columns on each side, times rows + 1 because both end
        // rows are included. With a 1 m side blend and 0.5 m columns, 0.25 and 0.75 still have
        // weight and 1.25 does not, so sideColumns is 2.
        var nodes = new List<EarthworkNode>((columns + 2 * sideColumns) * (rows + 1));
        for (var column = -sideColumns; column < columns + sideColumns; column++)
        {
            // Columns outside the strip copy the heights of the nearest edge column.
            var ghostColumn = Math.Clamp(column, 0, columns - 1);
            var offset = -half + (column + 0.5f) * columnWidth;
            // The distance out from the column's own position, not from the clamped column
            // its height is read from.
            var beyondEdge = Abs(offset) - half;
            // Inside the strip beyondEdge is negative, so the weight is 1. The extra columns sit
            // (k + 0.5) column widths past the edge, the same distances the sideColumns loop tested.
            var weight = SideWeight(beyondEdge, sideBlend);
            for (var row = 0; row <= rows; row++)
            {
                // t runs from 0 at the low end to 1 at the high end, with both ends included.
                var t = (float)row / rows;
                var distance = length * t;
                nodes.Add(new(
                    Column: column,
                    Row: row,
                    X: low.X + along.Item1 * distance + across.Item1 * offset,
                    Z: low.Z + along.Item2 * distance + across.Item2 * offset,
                    TargetHeight: strip.ColumnHeight(ghostColumn, t),
                    Weight: weight));
            }
        }

        return new EarthworkPlan(low, high, nodes)
        {
            Strip = strip,
            SplineStroke = sideBlend > 0f ? StrokeShape(half, sideBlend) : null,
            ControlPoints = StripLimits.ControlPoints(start, finish)
        };
    }

    // The two ends of a strip or a ramp, ordered by the ground height at each; equal heights
    // fall back to the position.
    internal static (GroundPoint LowEnd, GroundPoint HighEnd, float LowHeight, float HighHeight) Ends(GroundPoint start, GroundPoint finish, IGroundHeightReader live)
    {
        var startHeight = HeightAt(live, start.X, start.Z);
        var finishHeight = HeightAt(live, finish.X, finish.Z);
        // Equal heights are settled by X, then Z, so giving the markers in either order yields the
        // same two ends.
        var startLower = startHeight != finishHeight
            ? startHeight < finishHeight
            : (start.X, start.Z).CompareTo((finish.X, finish.Z)) <= 0;
        return startLower
            ? (start, finish, startHeight, finishHeight)
            : (finish, start, finishHeight, startHeight);
    }

    // The height a level works to: the ground at the first post, lifted by the offset.
    public static float LevelTarget(EarthworkShape shape, EarthworkSettings settings, IGroundHeightReader live)
    {
        var limits = settings.Limits;
        RequireUsable(limits);

        var (width, length) = shape switch
        {
            RectangleShape rectangle => (rectangle.SizeX, rectangle.SizeZ),
            OvalShape oval => (oval.SizeX, oval.SizeZ),
            _ => throw new ArgumentException($"A {EarthworkKind.Level} needs a rectangle or an oval, not a {shape.GetType().Name}.", nameof(shape))
        };
        RequireWithin(nameof(width), width, limits.MinWidth, limits.MaxWidth);
        RequireWithin(nameof(length), length, limits.MinLength, limits.MaxLength);
        RequireWithin("height offset", settings.HeightOffset, limits.MinHeightOffset, limits.MaxHeightOffset);
        RequireWithin("blend band", settings.BlendBand, limits.MinBlendBand, limits.MaxBlendBand);

        var first = settings.FirstPost
            ?? throw new ArgumentException($"A {EarthworkKind.Level} needs its first post.", nameof(settings));

        return HeightAt(live, first.X, first.Z) + settings.HeightOffset;
    }

    private static EarthworkPlan PlanLevel(EarthworkShape shape, EarthworkSettings settings, IGroundHeightReader live)
    {
        // This also runs every limit check a platform gets.
        var target = LevelTarget(shape, settings, live);

        if (shape is OvalShape oval)
        {
            var ovalFrame = new OvalFrame(oval, settings.BlendBand);
            var ovalNodes = LevelNodes(oval.Centre, ovalFrame.ReachX, ovalFrame.ReachZ, target,
                (x, z) => ovalFrame.WeightAt(x, z), live);
            // A platform has no ends, so both are null.
            return new(null, null, ovalNodes) { TargetHeight = target, Oval = ovalFrame };
        }

        // LevelTarget has already thrown for any shape that is neither an oval nor a rectangle, so
        // this cast cannot fail.
        var rectangle = (RectangleShape)shape;
        var frame = new LevelFrame(rectangle, settings.BlendBand);
        var nodes = LevelNodes(rectangle.Centre, frame.ReachX, frame.ReachZ, target,
            (x, z) => { frame.ToLocal(x, z, out var alongRight, out var alongForward); return SideWeight(frame.Beyond(alongRight, alongForward), frame.Blend); },
            live);
        return new(null, null, nodes) { TargetHeight = target, Level = frame };
    }

    // The grid points within a platform's reach, each with its weight; points without weight
    // are left out.
    private static List<EarthworkNode> LevelNodes(GroundPoint centre, float reachX, float reachZ, float target,
                                                  Func<float, float, float> weightAt, IGroundHeightReader live)
    {
        // The grid sits on world multiples of NodeSpacing, not on the centre, and Ceiling and
        // Floor keep only points inside the reach. With centre X 10.2 and reach 3, columns run
        // from 15 (x 7.5) to 26 (x 13.0).
        var firstColumn = (int)Ceiling((centre.X - reachX) / NodeSpacing);
        var lastColumn = (int)Floor((centre.X + reachX) / NodeSpacing);
        var firstRow = (int)Ceiling((centre.Z - reachZ) / NodeSpacing);
        var lastRow = (int)Floor((centre.Z + reachZ) / NodeSpacing);
        // This is an upper bound, since points without weight are skipped.
        var nodes = new List<EarthworkNode>((lastColumn - firstColumn + 1) * (lastRow - firstRow + 1));
        for (var column = firstColumn; column <= lastColumn; column++)
        {
            var x = column * NodeSpacing;
            for (var row = firstRow; row <= lastRow; row++)
            {
                var z = row * NodeSpacing;
                var weight = weightAt(x, z);
                if (weight <= 0f) continue;

                // Throws where no ground is loaded.
                HeightAt(live, x, z);
                // Columns and rows count from 0 at the reach's first grid point. Every node takes
                // the target height, not the ground just read.
                nodes.Add(new(column - firstColumn, row - firstRow, x, z, target, weight));
            }
        }
        return nodes;
    }

    // 1 up to the edge, then falling straight to 0 across the side blend.
    internal static float SideWeight(float beyondEdge, float sideBlend)
    {
        // A side blend of zero or less returns here or on the next line, so the division only runs
        // when sideBlend is above zero. Example: 0.5 m beyond the edge with a 2 m blend gives
        // 0.75.
        if (beyondEdge <= 0f) return 1f;
        if (beyondEdge >= sideBlend) return 0f;
        return 1f - beyondEdge / sideBlend;
    }

    // The envelope of a strip's spline stroke: full weight out to half the width, falling to
    // 0 at the end of the side blend.
    private static SplineStrokeShape StrokeShape(float halfWidth, float sideBlend)
    {
        // Keys are fractions of the whole reach: a 1.5 m half width and a 1 m blend give a 2.5 m
        // reach and a shoulder at 0.6. This is only called with sideBlend above zero, so the
        // shoulder lies below 1.
        var reach = halfWidth + sideBlend;
        return new SplineStrokeShape(reach, new CurveKey[]
        {
            new(0f, 1f),
            new(halfWidth / reach, 1f),
            new(1f, 0f),
        });
    }

    private static void RequireUsable(EarthworkLimits limits)
    {
        // Each test is written as !(a > b) so that a NaN limit is rejected too.
        if (!(limits.MinWidth > 0f)) throw new ArgumentException($"{nameof(EarthworkLimits.MinWidth)} must be above zero, not {limits.MinWidth}.", nameof(limits));
        if (!(limits.MinLength > 0f)) throw new ArgumentException($"{nameof(EarthworkLimits.MinLength)} must be above zero, not {limits.MinLength}.", nameof(limits));
        if (!(limits.MaxWidth >= limits.MinWidth)) throw new ArgumentException($"{nameof(EarthworkLimits.MaxWidth)} {limits.MaxWidth} is below {nameof(EarthworkLimits.MinWidth)} {limits.MinWidth}.", nameof(limits));
        if (!(limits.MaxLength >= limits.MinLength)) throw new ArgumentException($"{nameof(EarthworkLimits.MaxLength)} {limits.MaxLength} is below {nameof(EarthworkLimits.MinLength)} {limits.MinLength}.", nameof(limits));
    }

    private static void RequireWithin(string name, float value, float minimum, float maximum)
    {
        // NaN fails every comparison, so without this check it would pass both bounds below.
        if (float.IsNaN(value))
            throw new ArgumentOutOfRangeException(name, value, $"The {name} is not a number.");
        if (value < minimum)
            throw new ArgumentOutOfRangeException(name, value, $"The {name} {value:0.##} m is below the minimum {name} of {minimum:0.##} m.");
        if (value > maximum)
            throw new ArgumentOutOfRangeException(name, value, $"The {name} {value:0.##} m is above the maximum {name} of {maximum:0.##} m.");
    }

    // The ground height at (x, z); throws where no ground is loaded rather than guessing.
    private static float HeightAt(this IGroundHeightReader ground, float x, float z)
    {
        if (!ground.TryGroundHeight(x, z, out var height))
            throw new InvalidOperationException($"No ground is loaded at x={x:F2} z={z:F2}.");
        return height;
    }
}
