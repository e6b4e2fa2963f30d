using System;

namespace AskaTotalTerrain.Core;

/// <summary>
///   The limits Strip and Level hold themselves to, each of them stated once.
///
///   The width slider runs from 1.5 to 16 in half-metre steps, the side blending from 0.1 to 3 in tenth-metre steps.
/// </summary>
public static class StripLimits
{
    /// <summary>
    ///   The limits Strip holds itself to. Shared with Level, so the two cannot drift apart.
    /// </summary>
    public static readonly EarthworkLimits Earthwork = new EarthworkLimits(
        MinWidth, MaxWidth, MinLength, MaxLength, MinSideBlend, MaxSideBlend, 0f, 0f, 0f, 0f);

    public const float MinWidth = 1.5f;
    public const float MaxWidth = 16f;
    public const float WidthStep = 0.5f;
    public const float DefaultWidth = 4f;

    /// <summary>The shortest Strip asks for. A point placed where the first is leaves a rectangle with nothing in it.</summary>
    public const float MinLength = 0.5f;

    /// <summary>The length of one segment of a chain of control points.</summary>
    public const float GameSegmentLength = 16f;

    /// <summary>The most points a chain holds, which leaves seven segments between them.</summary>
    public const int MaxControlPoints = 8;

    /// <summary>Seven 16 m segments.</summary>
    public const float MaxLength = 112f;

    /// <summary>What Strip will actually ask for: just under the longest chain.</summary>
    public const float MaxPlacedLength = 111.99f;

    public const float MinSideBlend = 0.1f;
    public const float MaxSideBlend = 3f;
    public const float SideBlendStep = 0.1f;
    public const float DefaultSideBlend = 0.3f;

    /// <summary>The settings a rebuild of a record hands the recipe.</summary>
    public static EarthworkSettings Settings(float width, float sideBlend) =>
        new(width, sideBlend, 0f, 0f, Earthwork);

    /// <summary>
    ///   The full route between the two points, written end to end: the start, the points spaced evenly between,
    ///   and the finish last.
    /// </summary>
    internal static GroundPoint[] ControlPoints(GroundPoint start, GroundPoint finish)
    {
        // Always at least one segment, so the array always holds the start and the finish.
        int segments = SegmentCount(start, finish);
        GroundPoint[] points = new GroundPoint[segments + 1];
        for (int i = 0; i < segments; i++)
        {
            points[i] = ControlPoint(start, finish, i, segments);
        }
        // The finish is set directly rather than computed, so the last point equals it exactly
        // with no rounding.
        points[segments] = finish;
        return points;
    }

    /// <summary>Enough segments to cover the span, and no more than the chain may hold.</summary>
    internal static int SegmentCount(GroundPoint start, GroundPoint finish)
    {
        // Only X and Z count, so the height difference does not add segments.
        float across = finish.X - start.X;
        float along = finish.Z - start.Z;
        float length = MathF.Sqrt(across * across + along * along);
        // A 40 m span gives ceil(2.5) = 3 segments. A zero-length span is raised to 1. Anything
        // over 112 m is held to 7, so its segments run longer than 16 m.
        return Math.Clamp((int)MathF.Ceiling(length / GameSegmentLength), 1, MaxControlPoints - 1);
    }

    /// <summary>The points placed along the way, spaced evenly from the start to the finish.</summary>
    internal static GroundPoint ControlPoint(GroundPoint start, GroundPoint finish, int i, int segments) =>
        new(start.X + (finish.X - start.X) * i / segments, start.Z + (finish.Z - start.Z) * i / segments);

    /// <summary>
    /// Not rounded like the side blend: 0.5 is exact in binary, so repeated steps do not drift.
    /// </summary>
    public static float StepWidth(float width, int steps) => Math.Clamp(width + steps * WidthStep, MinWidth, MaxWidth);

    /// <summary>
    /// 0.1 is not exact in binary. Without rounding, 0.3 plus one step reads 0.4000001, and the
    /// error grows with each press.
    /// </summary>
    public static float StepSideBlend(float sideBlend, int steps) =>
        StepRounded(sideBlend, steps, SideBlendStep, MinSideBlend, MaxSideBlend);

    /// <summary>
    ///   One arrow press: a step along the slider, clamped, and rounded so a press from 4.29999 reads as 4.3. Shared
    ///   with Level, so the two step alike.
    /// </summary>
    internal static float StepRounded(float value, int steps, float step, float minimum, float maximum) =>
        Math.Clamp(MathF.Round((value + steps * step) / step) * step, minimum, maximum);
}
