using System;

namespace AskaTotalTerrain.Core;

/// <summary>The overlap a level pass takes, and the depth range a stroke may take at a node.</summary>
public static class HoeStroke
{
    /// <summary>The least overlap a level pass takes, whatever a game save gives.</summary>
    public const int MinLevelOverlap = 3;

    // The margin kept inside either end of a stroke's depth range.
    public const float DepthMargin = 0.05f;

    /// <summary>The overlap a level pass takes: the game's own, and never fewer than three.</summary>
    public static int LevelOverlapFor(int gameOverlap) => Math.Max(MinLevelOverlap, gameOverlap);

    /// <summary>
    /// The depths a stroke may take at a node: at least the depth already valid there, per unit of
    /// normalized height per metre, plus the margin; and at most one full unit, less the margin.
    /// False where the rate is not positive or the range has no play between the two.
    /// </summary>
    public static bool TryTargetRange(float validDepth, float normalizedPerMetre, out TargetRange range)
    {
        range = default;
        // The negated test also rejects a NaN rate.
        if (!(normalizedPerMetre > 0f)) return false;

        // A negative valid depth counts as zero.
        float depth = Math.Max(validDepth, 0f);
        // Example: valid depth 0.2 at a rate of 0.1 per metre gives lowest 2.05 and highest 9.95.
        float lowest = (float)((double)depth / normalizedPerMetre + DepthMargin);
        float highest = (float)(1.0 / normalizedPerMetre - DepthMargin);
        // This rejects an empty or inverted range, and a NaN from either bound.
        if (!(lowest < highest)) return false;

        range = new TargetRange(lowest, highest);
        return true;
    }
}

/// <summary>The depths a stroke may take at a node: never less than the lowest, never more than the highest.</summary>
public readonly record struct TargetRange(float Lowest, float Highest)
{
    /// <summary>The depth held within the range.</summary>
    public float Clamp(float height) => Math.Clamp(height, Lowest, Highest);
}

public static class LevelField
{
    /// <summary>
    /// The shape a Level command asks for: an oval or a rectangle about the pivot, sized by the tile
    /// counts along each side and turned by the yaw.
    /// </summary>
    public static EarthworkShape Shape(LevelShapeKind kind, GroundPoint pivot, int columns, int rows, float tileSize,
        float yawDegrees)
    {
        // A negative tile count gives the same size as a positive one, and the pivot stays the
        // centre. Example: 3 columns of 2 m tiles give 6 m.
        float sizeX = Math.Abs(columns) * tileSize;
        float sizeZ = Math.Abs(rows) * tileSize;
        return kind == LevelShapeKind.Oval ? new OvalShape(pivot, sizeX, sizeZ, yawDegrees) : new RectangleShape(pivot, sizeX, sizeZ, yawDegrees);
    }
}
