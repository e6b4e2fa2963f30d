using System;
using System.Collections.Generic;

namespace AskaTotalTerrain.Core;

/// <summary>
/// Where the earthwork will be made, worked out before anything is changed.
/// </summary>
public sealed record EarthworkPlan(
    GroundPoint? LowEnd,
    GroundPoint? HighEnd,
    IReadOnlyList<EarthworkNode> Nodes)
{
    /// <summary>The spline stroke to shape along, or none.</summary>
    public SplineStrokeShape? SplineStroke { get; init; }

    /// <summary>The control points drawn, or none where the command has none.</summary>
    public IReadOnlyList<GroundPoint>? ControlPoints { get; init; }

    /// <summary>The height the path is worked towards. Null where the command has none.</summary>
    public float? TargetHeight { get; init; }

    /// <summary>
    /// Judges one stroke by the Level rectangle these strokes are planned under. False where the node
    /// lies inside the rectangle; otherwise true, with the side blend as the weight where the stroke and
    /// the node fall in the same cell, and zero where they do not.
    /// </summary>
    /// <param name="weight">The blend actually applied, when there is one.</param>
    public bool TryStrokeWeight(GroundPoint stroke, GroundPoint node, out float weight)
    {
        var frame = Level
            ?? throw new InvalidOperationException("Only a Level rectangle plan has strokes by cell.");
        weight = 0f;
        frame.ToLocal(node.X, node.Z, out float nodeX, out float nodeZ);
        float beyond = frame.Beyond(nodeX, nodeZ);

        // Inside the rectangle, or within the edge tolerance, this judge does not decide; the
        // weight stays 0 and false is returned.
        if (beyond <= 0f) return false;

        frame.ToLocal(stroke.X, stroke.Z, out float strokeX, out float strokeZ);
        // CellOf clamps a point outside the rectangle into the nearest edge cell. A node past the
        // edge therefore belongs to the edge cell beside it, and only strokes painted in that cell
        // give it a blend.
        var owner = frame.CellOf(nodeX, nodeZ);
        var painted = frame.CellOf(strokeX, strokeZ);
        if (owner.Col == painted.Col && owner.Row == painted.Row)
            weight = EarthworkPlanner.SideWeight(beyond, frame.Blend);
        return true;
    }

    // The judges below hold the Level oval.

    /// <summary>Whether the cell lies inside the oval, outside it, or on its rim.</summary>
    public LevelCellRole OvalCellRole(GroundPoint cellCentre) => OvalOrThrow().RoleOf(cellCentre);

    /// <summary>The blend a stroke applies to its node, or 0 where the node is left alone.</summary>
    public float OvalStrokeWeight(GroundPoint cellCentre, GroundPoint node, bool firstStroke)
        => OvalOrThrow().StrokeWeight(cellCentre, node, firstStroke);

    /// <summary>The nodes within this cell's square that lie inside the oval.</summary>
    public IReadOnlyList<GroundPoint> OvalCellNodes(GroundPoint cellCentre) => OvalOrThrow().NodesIn(cellCentre);

    /// <summary>
    /// The nodes of this cell that lie inside the oval and well clear of its edge.
    /// </summary>
    public IReadOnlyList<GroundPoint> OvalCellJudgedNodes(GroundPoint cellCentre)
        => OvalOrThrow().JudgedNodesIn(cellCentre);

    private OvalFrame OvalOrThrow()
        => Oval ?? throw new InvalidOperationException("Only a Level oval plan has oval cells.");

    /// <summary>
    /// The height a Ramp or Slope is graded towards at this point. False beyond either end of the strip.
    /// </summary>
    public bool TryTargetHeightAt(float x, float z, out float height)
    {
        var frame = Strip ?? throw new InvalidOperationException("Only a Slope or Ramp plan has a strip.");
        return frame.TryTargetHeightAt(x, z, out height);
    }

    /// <summary>Where a Ramp or a Slope is, and where it is to be graded to; null unless one is.</summary>
    internal StripFrame? Strip { get; init; }

    /// <summary>Where a Level rectangle is, which strokes and cells reach it, and where a node stands in it; null unless it is one.</summary>
    internal LevelFrame? Level { get; init; }

    /// <summary>Where a Level oval is, which cells it has, and how each one is worked; null unless it is one.</summary>
    internal OvalFrame? Oval { get; init; }
}

/// <summary>
/// Where a strip command is to put the ground: the line from its low end to its high end, and the target
/// heights of the columns across it at either end.
/// </summary>
internal sealed class StripFrame
{
    // How far past an end a point may lie and still count, in metres.
    private const float EndTolerance = 0.001f;

    // Where each column stands across the strip, and its target height at the low end.
    private readonly float[] _offsets;
    private readonly float[] _lowHeights;

    // Each column's target height at the high end.
    private readonly float[] _highHeights;

    /// <param name="low">The low end of the strip.</param>
    /// <param name="high">The high end of the strip.</param>
    /// <param name="offsets">Where each column stands across the strip, in ascending order.</param>
    /// <param name="lowHeights">The target of each of those columns at the low end.</param>
    /// <param name="highHeights">The target of each of those columns at the high end.</param>
    internal StripFrame(GroundPoint low, GroundPoint high, float[] offsets, float[] lowHeights, float[] highHeights)
    {
        Low = low;
        float dx = high.X - low.X;
        float dz = high.Z - low.Z;
        // Low and high must differ: Length divides the axis here and the fraction in
        // TryTargetHeightAt.
        Length = MathF.Sqrt(dx * dx + dz * dz);
        AxisX = dx / Length;
        AxisZ = dz / Length;
        _offsets = offsets;
        _lowHeights = lowHeights;
        _highHeights = highHeights;
    }

    internal GroundPoint Low { get; }

    internal float Length { get; }

    internal float AxisX { get; }

    internal float AxisZ { get; }

    /// <summary>
    /// The across axis is the strip axis turned a quarter turn; axis (1, 0) gives across (0, 1).
    /// </summary>
    internal float AcrossX => -AxisZ;

    internal float AcrossZ => AxisX;

    /// <summary>
    /// The target height at this plan position. False beyond either end of the strip; across it, a point
    /// past the outermost column takes that column's height.
    /// </summary>
    internal bool TryTargetHeightAt(float x, float z, out float height)
    {
        height = float.NaN;
        float dx = x - Low.X;
        float dz = z - Low.Z;
        float along = dx * AxisX + dz * AxisZ;
        // The tolerance lets a point that lies on an end up to rounding still count. The clamp
        // below keeps the fraction within 0..1 for such points.
        if (along < -EndTolerance || along > Length + EndTolerance) return false;

        float fraction = Math.Clamp(along / Length, 0f, 1f);
        float across = dx * AcrossX + dz * AcrossZ;
        // There must be at least one offset, and the offsets must ascend. With only one column,
        // every point is caught by the first test.
        int last = _offsets.Length - 1;
        if (across <= _offsets[0])
        {
            height = ColumnHeight(0, fraction);
            return true;
        }
        if (across >= _offsets[last])
        {
            height = ColumnHeight(last, fraction);
            return true;
        }

        // This loop stops before the end, since across < _offsets[last] was checked above. It
        // leaves _offsets[upper-1] < across <= _offsets[upper], so the divisor below is positive.
        // Example: offsets [-2, 0, 2] and across 1 give upper 2, local 0.5, and the mean of
        // columns 1 and 2.
        int upper = 1;
        while (_offsets[upper] < across) upper++;
        float local = (across - _offsets[upper - 1]) / (_offsets[upper] - _offsets[upper - 1]);
        height = ColumnHeight(upper - 1, fraction) * (1f - local) + ColumnHeight(upper, fraction) * local;
        return true;
    }

    /// <summary>A column's target, blended from its height at the low end to its height at the high end by the fraction along the strip.</summary>
    internal float ColumnHeight(int column, float fraction) =>
        _lowHeights[column] * (1f - fraction) + _highHeights[column] * fraction;
}

/// <summary>
/// Where a Level oval is, and what of it each hoe judgment asks for. The oval sits in the rectangle of
/// the same centre, sides and yaw, whose frame it uses for its local coordinates and its blend.
/// </summary>
internal sealed class OvalFrame
{
    // Half a cell's side, and the rounding allowed when a cell index is taken.
    private const float HalfCell = LevelLimits.CellSize / 2f; // 1m
    private const float BorderTolerance = 0.0001f;

    // The bisection for the distance to the ellipse stops once its bracket is this narrow.
    private const double RootWidth = 1e-12;

    private readonly LevelFrame _frame;
    private readonly float _halfX;
    private readonly float _halfZ;
    private readonly int _columns;
    private readonly int _rows;
    private readonly float _cellReach;

    internal OvalFrame(OvalShape oval, float blend)
    {
        // Every node must be inside the oval's rectangle frame too. The oval lies inside its
        // rectangle, so a node whose rectangle distance is already at least the blend is at least
        // that far past the oval. That bound is cheap and skips the ellipse distance.
        _frame = new LevelFrame(new RectangleShape(oval.Centre, oval.SizeX, oval.SizeZ, oval.YawDegrees), blend);
        _halfX = oval.SizeX / 2f;
        _halfZ = oval.SizeZ / 2f;
        _columns = LevelLimits.CellsAlong(oval.SizeX);
        _rows = LevelLimits.CellsAlong(oval.SizeZ);

        // How far a cell's square reaches from its centre along the world axes under the oval's yaw,
        // with a millimetre to spare.
        float angle = oval.YawDegrees * MathF.PI / 180f;
        // This is the half-width of a 2 m square under the yaw, along the world axes: at yaw 0 it
        // is 1.001, at yaw 45 about 1.415.
        _cellReach = HalfCell * (MathF.Abs(MathF.Cos(angle)) + MathF.Abs(MathF.Sin(angle))) + 0.001f;
    }

    internal float Blend => _frame.Blend;

    internal float ReachX => _frame.ReachX;

    internal float ReachZ => _frame.ReachZ;

    /// <summary>How much a node takes from a pass at it, by its distance past the oval; 0 past the rectangle's blend.</summary>
    internal float WeightAt(float x, float z)
    {
        _frame.ToLocal(x, z, out float localX, out float localZ);
        // Past the rectangle's blend, the node is past the oval's blend too.
        if (_frame.Beyond(localX, localZ) >= Blend) return 0f;
        return EarthworkPlanner.SideWeight(Beyond(localX, localZ), Blend);
    }

    /// <summary>
    /// Outside where the cell's square misses the oval, Inside where it lies wholly within it, and Rim
    /// where the oval's edge crosses it.
    /// </summary>
    internal LevelCellRole RoleOf(GroundPoint cell)
    {
        _frame.ToLocal(cell.X, cell.Z, out float cellX, out float cellZ);
        float x = MathF.Abs(cellX);
        float z = MathF.Abs(cellZ);
        // In the mirrored first quadrant, the square's point nearest the centre is (max(x-1,0),
        // max(z-1,0)); if that point is past the oval, the whole square misses it. The oval's
        // inside is convex and symmetric, so if the far corner (x+1, z+1) is inside, the whole
        // square is inside.
        if (Beyond(MathF.Max(x - HalfCell, 0f), MathF.Max(z - HalfCell, 0f)) > 0f) return LevelCellRole.Outside;
        return Beyond(x + HalfCell, z + HalfCell) <= 0f ? LevelCellRole.Inside : LevelCellRole.Rim;
    }

    /// <summary>
    /// How much a stroke by this cell takes from a node: 1 for a node inside the oval within the stroke's
    /// reach; on the first stroke only, the side blend for a node past the oval whose nearest edge point
    /// lies in this cell; and 0 otherwise.
    /// </summary>
    internal float StrokeWeight(GroundPoint cell, GroundPoint node, bool firstStroke)
    {
        _frame.ToLocal(node.X, node.Z, out float nodeX, out float nodeZ);
        // This is the cheap rectangle bound (see the constructor) before the ellipse distance.
        if (_frame.Beyond(nodeX, nodeZ) >= Blend) return 0f;

        _frame.ToLocal(cell.X, cell.Z, out float cellX, out float cellZ);
        float beyond = Beyond(nodeX, nodeZ);
        if (beyond <= 0f) // inside the oval
            return InStrokeReach(cellX, cellZ, nodeX, nodeZ) ? 1f : 0f;

        // Past the oval, only the first stroke of the cell owning the node's nearest edge point blends it.
        if (!firstStroke || beyond >= Blend) return 0f;
        var owner = OwnerOf(nodeX, nodeZ);
        var cellIndex = IndexOf(cellX, cellZ);
        return owner.Column == cellIndex.Column && owner.Row == cellIndex.Row
            ? EarthworkPlanner.SideWeight(beyond, Blend)
            : 0f;
    }

    /// <summary>The half-metre grid nodes within this cell's square that lie inside the oval.</summary>
    internal IReadOnlyList<GroundPoint> NodesIn(GroundPoint cell)
    {
        // Nodes sit on a world-aligned 0.5 m grid, not on the oval's axes. So the world box around
        // the cell is scanned first, and each node is then tested against the turned square.
        const float span = LevelLimits.CellSize / 4f;
        int firstColumn = (int)MathF.Ceiling((cell.X - _cellReach) / span);
        int lastColumn = (int)MathF.Floor((cell.X + _cellReach) / span);
        int firstRow = (int)MathF.Ceiling((cell.Z - _cellReach) / span);
        int lastRow = (int)MathF.Floor((cell.Z + _cellReach) / span);
        _frame.ToLocal(cell.X, cell.Z, out float cellX, out float cellZ);

        var nodes = new List<GroundPoint>();
        for (int column = firstColumn; column <= lastColumn; column++)
        for (int row = firstRow; row <= lastRow; row++)
        {
            float x = column * span;
            float z = row * span;
            _frame.ToLocal(x, z, out float localX, out float localZ);
            if (InSquare(cellX, cellZ, localX, localZ) && Beyond(localX, localZ) <= 0f) nodes.Add(new GroundPoint(x, z));
        }
        return nodes;
    }

    /// <summary>
    /// The nodes of this cell that lie strictly inside the oval and at least about half a metre from its edge.
    /// </summary>
    internal IReadOnlyList<GroundPoint> JudgedNodesIn(GroundPoint cell)
    {
        // This is half a metre, less a millimetre for rounding.
        const float reach = 0.499f;

        var nodes = new List<GroundPoint>();
        foreach (var node in NodesIn(cell))
        {
            _frame.ToLocal(node.X, node.Z, out float x, out float z);
            if (IsInside(x, z) && EdgeDistance(x, z, out _, out _) >= reach) nodes.Add(node);
        }
        return nodes;
    }

    // How far past the oval a point is: zero inside it or within the edge tolerance.
    private float Beyond(float localX, float localZ)
    {
        if (IsInside(localX, localZ)) return 0f;
        float beyond = (float)EdgeDistance(localX, localZ, out _, out _);
        return beyond <= LevelFrame.EdgeTolerance ? 0f : beyond;
    }

    private bool IsInside(float localX, float localZ)
    {
        double u = (double)localX / _halfX;
        double v = (double)localZ / _halfZ;
        return u * u + v * v <= 1d;
    }

    // Whether a node is within the square of one cell of a stroke coordinate, rounding allowed.
    private static bool InSquare(float cellX, float cellZ, float nodeX, float nodeZ)
    {
        const float window = 1.001f; // CellSize / 2, with a millimetre to spare
        return MathF.Abs(nodeX - cellX) <= window && MathF.Abs(nodeZ - cellZ) <= window;
    }

    // Whether a node is within a stroke's reach of the cell's centre: half a metre past its square,
    // with a millimetre to spare.
    private static bool InStrokeReach(float cellX, float cellZ, float nodeX, float nodeZ)
    {
        const float window = 1.501f;
        return MathF.Abs(nodeX - cellX) <= window && MathF.Abs(nodeZ - cellZ) <= window;
    }

    private (int Column, int Row) IndexOf(float cellX, float cellZ)
    {
        // The stroke's cell is clamped into the oval's grid, so a centre on or past the far edge
        // maps to the last cell.
        int column = (int)MathF.Floor((cellX + _halfX) / LevelLimits.CellSize);
        int row = (int)MathF.Floor((cellZ + _halfZ) / LevelLimits.CellSize);
        return (Math.Clamp(column, 0, _columns - 1), Math.Clamp(row, 0, _rows - 1));
    }

    private (int Column, int Row) OwnerOf(float nodeX, float nodeZ)
    {
        _ = EdgeDistance(nodeX, nodeZ, out double nearX, out double nearZ);
        return (LowerCell((float)(nearX + _halfX), _columns), LowerCell((float)(nearZ + _halfZ), _rows));
    }

    /// <summary>
    /// A point exactly on a cell border goes to the lower-indexed cell, because the small tolerance
    /// pulls the ceiling down: with 2 m cells, along 4 gives ceil(2 - 0.0001) - 1 = 1, while along
    /// 4.5 gives 2. Along 0 gives -1, which is clamped to 0.
    /// </summary>
    private static int LowerCell(float along, int cells) => Math.Clamp(
        (int)MathF.Ceiling(along / LevelLimits.CellSize - BorderTolerance) - 1, 0, cells - 1);

    /// <summary>
    /// The distance from a point to the ellipse's edge, and the nearest edge point, worked in the
    /// first quadrant with the longer side first and mirrored back to the point's own signs.
    /// </summary>
    private double EdgeDistance(float localX, float localZ, out double nearX, out double nearZ)
    {
        // The axes are swapped so that QuadrantDistance always sees e0 >= e1. Its on-axis branch
        // needs e0² - e1² >= 0.
        bool swapped = _halfZ > _halfX;
        double longSide = swapped ? _halfZ : _halfX;
        double shortSide = swapped ? _halfX : _halfZ;
        double alongLong = Math.Abs(swapped ? localZ : localX);
        double acrossLong = Math.Abs(swapped ? localX : localZ);

        double distance = QuadrantDistance(longSide, shortSide, alongLong, acrossLong,
            out double nearLong, out double nearShort);
        // The nearest point is mirrored back to the point's own signs; a zero coordinate counts as
        // positive.
        nearX = (swapped ? nearShort : nearLong) * (localX < 0 ? -1d : 1d);
        nearZ = (swapped ? nearLong : nearShort) * (localZ < 0 ? -1d : 1d);
        return distance;
    }

    // A quadrant of the ellipse with the longer half side e0 and the shorter e1, the point's coordinates
    // along each, and the distance and the nearest point.
    private static double QuadrantDistance(double e0, double e1, double y0, double y1, out double x0, out double x1)
    {
        if (y1 > 0d)
        {
            // The point lies on the short axis, so its nearest edge point is the short vertex (0,
            // e1).
            if (y0 <= 0d)
            {
                x0 = 0d;
                x1 = e1;
                return Math.Abs(y1 - e1);
            }

            // Bisect for the parameter at which the point's projection lies on the ellipse.
            double z0 = y0 / e0;
            double z1 = y1 / e1;
            double g = z0 * z0 + z1 * z1 - 1d;
            if (g == 0d)
            {
                x0 = y0;
                x1 = y1;
                return 0d;
            }

            // r0 = (e0/e1)², never below 1 since e0 >= e1.
            double r0 = e0 / e1 * (e0 / e1);
            double root = Root(r0, z0, z1, g);
            // These are the nearest edge point for the root t found: x0 = r0·y0/(t + r0) and x1 =
            // y1/(t + 1).
            x0 = r0 * y0 / (root + r0);
            x1 = y1 / (root + 1d);
            return Math.Sqrt((x0 - y0) * (x0 - y0) + (x1 - y1) * (x1 - y1));
        }

        // Here y1 is 0, so the point lies on the long axis. Example: e0 4, e1 2, y0 1 gives
        // numerator 4 and denominator 12, so theta is 1/3. The nearest point is then (4/3, about 1.886)
        // rather than the vertex (4, 0).
        double numerator = e0 * y0;
        double denominator = e0 * e0 - e1 * e1;
        if (numerator < denominator) // on the long axis, close enough to the centre that the nearest point lies off it
        {
            double theta = numerator / denominator;
            x0 = e0 * theta;
            x1 = e1 * Math.Sqrt(1d - theta * theta);
            return Math.Sqrt((x0 - y0) * (x0 - y0) + x1 * x1);
        }

        x0 = e0;
        x1 = 0d;
        return Math.Abs(y0 - e0);
    }

    // Bisects for the parameter at which the scaled projection of the point lies on the ellipse.
    private static double Root(double r0, double z0, double z1, double g)
    {
        double a = r0 * z0;
        double b = z1 - 1d;
        // The bracket starts at [z1 - 1, 0] for a point inside the ellipse, or [z1 - 1, sqrt(a² +
        // z1²) - 1] for one outside. The root lies between those ends.
        double c = g < 0 ? 0d : Math.Sqrt(a * a + z1 * z1) - 1d;
        double x = (b + c) / 2d;
        while (c - b > RootWidth)
        {
            double y = a / (x + r0);
            double z = z1 / (x + 1d);
            double g2 = y * y + z * z - 1d;

            // A positive g2 means the parameter is still too small, so the lower end moves up.
            if (g2 > 0d)
                b = x;
            else if (g2 < 0d)
                c = x;
            else
                break;

            x = (b + c) / 2d;
            // This stops once the midpoint can no longer move in double precision, even if the
            // bracket is still wider than RootWidth.
            if (x == b || x == c)
                break;
        }

        return x;
    }
}

/// <summary>
/// Where a Level rectangle is, with its centre, yaw and half sides, and the blend that runs beyond its
/// edges.
/// </summary>
internal sealed class LevelFrame
{
    /// How near a node may sit past the boundary and still count as on it, in metres.
    internal const float EdgeTolerance = 0.001f;

    private readonly GroundPoint _centre;
    private readonly float _cos;
    private readonly float _sin;
    private readonly float _halfX;
    private readonly float _halfZ;

    internal LevelFrame(RectangleShape rectangle, float blend)
    {
        _centre = rectangle.Centre;
        float angle = rectangle.YawDegrees * MathF.PI / 180f;
        _cos = MathF.Cos(angle);
        _sin = MathF.Sin(angle);
        _halfX = rectangle.SizeX / 2f;
        _halfZ = rectangle.SizeZ / 2f;
        Blend = blend;
    }

    internal float Blend { get; }

    /// How far the rectangle and its blend reach from the centre along the world X axis.
    internal float ReachX => MathF.Abs(_cos) * _halfX + MathF.Abs(_sin) * _halfZ + Blend;

    /// How far the rectangle and its blend reach from the centre along the world Z axis.
    internal float ReachZ => MathF.Abs(_sin) * _halfX + MathF.Abs(_cos) * _halfZ + Blend;

    internal void ToLocal(float x, float z, out float localX, out float localZ)
    {
        float atX = x - _centre.X;
        float atZ = z - _centre.Z;
        // This turns the offset from the centre into the rectangle's axes. Example: yaw 90 turns a
        // world offset (0, 1) into about local (-1, 0).
        localX = atX * _cos - atZ * _sin;
        localZ = atX * _sin + atZ * _cos;
    }

    /// How far past the boundary a node is, and zero within it or within the edge tolerance.
    internal float Beyond(float localX, float localZ)
    {
        // This is the distance to the rectangle, zero along any side the point lies within.
        // Example: halves 5 and 3 with local (8, 7) give overs 3 and 4, so 5.
        float overX = MathF.Max(MathF.Abs(localX) - _halfX, 0f);
        float overZ = MathF.Max(MathF.Abs(localZ) - _halfZ, 0f);
        float beyond = MathF.Sqrt(overX * overX + overZ * overZ);
        return beyond <= EdgeTolerance ? 0f : beyond;
    }

    /// The cell a point lies in, or the nearest edge cell for a point outside.
    internal (int Col, int Row) CellOf(float localX, float localZ) =>
        (CellIndex(localX, _halfX), CellIndex(localZ, _halfZ));

    private static int CellIndex(float local, float half)
    {
        int cells = LevelLimits.CellsAlong(2f * half);
        // The point is clamped to the rectangle first so an outside point lands in the edge cell.
        // The outer clamp keeps the far edge in range: side 10 (5 cells) with local 5 gives
        // floor(10/2) = 5, held to 4.
        return Math.Clamp((int)MathF.Floor((Math.Clamp(local, -half, half) + half) / LevelLimits.CellSize), 0, cells - 1);
    }
}

/// <summary>
/// The limits of the Level shapes: height offsets, blends, cell sizes and counts, and the earthwork
/// limits one Apply works to.
/// </summary>
public static class LevelLimits
{
    /// <summary>The least height limit, in metres.</summary>
    public const float MinHeightLimit = 1f;
    /// <summary>The greatest height limit, in metres.</summary>
    public const float MaxHeightLimit = 20f;
    public const float DefaultHeightLimit = 20f;
    public const float HeightOffsetStep = 0.1f;

    /// <summary>The least blend beyond the shape's edge, in metres.</summary>
    public const float MinBlend = 0.1f;
    /// <summary>The greatest blend beyond the shape's edge, in metres.</summary>
    public const float MaxBlend = 3f;
    public const float BlendStep = 0.1f;
    public const float DefaultBlend = 0.3f;

    /// <summary>The most cells along one side.</summary>
    public const int MaxCells = 255;

    /// <summary>The side of one cell, in metres.</summary>
    public const float CellSize = 2f;

    /// <summary>The smallest and the largest a side may be, in metres.</summary>
    public const float MinSize = CellSize;
    /// <summary>
    /// This is 255 cells of 2 m, so 510 m.
    /// </summary>
    public const float MaxSize = MaxCells * CellSize;

    /// <summary>How far every node sits in from the shape's edge, in metres.</summary>
    public const float RimInset = 0.5f;

    /// <summary>How far from a cell's centre an oval stroke reaches, in metres.</summary>
    public const float OvalStrokeReach = 1.5f;

    private const float BrushEdgeLoss = 0.625f;

    /// <summary>The least brush blend an oval is worked with, in metres.</summary>
    public const float MinOvalBrushBlend = 1.25f;

    /// <summary>
    /// The number of cells along a side, rounded to the nearest whole cell.
    /// </summary>
    public static int CellsAlong(float side) => (int)MathF.Round(side / CellSize);

    /// The settings a Level command works with.
    public static EarthworkSettings Settings(float heightOffset, float blend, GroundPoint firstPost) =>
        new(0f, 0f, heightOffset, blend, Earthwork, firstPost);

    /// Steps the height offset by whole steps, rounded to the step and held in its range.
    public static float StepHeightOffset(float heightOffset, int steps, float heightLimit) =>
        StripLimits.StepRounded(heightOffset, steps, HeightOffsetStep, -heightLimit, heightLimit);

    /// Steps the blend by whole steps, rounded to the step and held in its range.
    public static float StepBlend(float blend, int steps) =>
        StripLimits.StepRounded(blend, steps, BlendStep, MinBlend, MaxBlend);

    /// A side rounded to whole metres, halves away from zero.
    public static int WholeMetres(float side) => (int)Math.Round(side, MidpointRounding.AwayFromZero);

    /// The game's tile limit held to <see cref="MaxCells"/>, or <see cref="MaxCells"/> where the game sets none.
    public static int TileLimit(int vanillaLimit) =>
        vanillaLimit > 0 ? Math.Min(vanillaLimit, MaxCells) : MaxCells;

    /// <summary>
    /// The earthwork limits one Apply of a Level shape works to.
    /// </summary>
    public static readonly EarthworkLimits Earthwork = new(
        MinWidth: CellSize,
        MaxWidth: MaxSize,
        MinLength: CellSize,
        MaxLength: MaxSize,
        MinSideBlend: 0f,
        MaxSideBlend: 0f,
        MinHeightOffset: -LevelLimits.MaxHeightLimit,
        MaxHeightOffset: LevelLimits.MaxHeightLimit,
        MinBlendBand: MinBlend,
        MaxBlendBand: MaxBlend);
}
