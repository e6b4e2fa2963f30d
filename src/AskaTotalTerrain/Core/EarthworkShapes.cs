/*
 * Immutable records that carry earthwork sizes with their min/max ranges, grid nodes with target
 * heights and weights, and spline strokes built from width and curve keys.
 */
using System.Collections.Generic;

namespace AskaTotalTerrain.Core;

public sealed record EarthworkLimits(
    float MinWidth,
    float MaxWidth,
    float MinLength,
    float MaxLength,
    float MinSideBlend,
    float MaxSideBlend,
    float MinHeightOffset,
    float MaxHeightOffset,
    float MinBlendBand,
    float MaxBlendBand);

/// <summary>
/// FirstPost is optional and is null when the caller omits it.
/// </summary>
public sealed record EarthworkSettings(
    float Width,
    float SideBlend,
    float HeightOffset,
    float BlendBand,
    EarthworkLimits Limits,
    GroundPoint? FirstPost = null);

public sealed record EarthworkNode(
    int Column,
    int Row,
    float X,
    float Z,
    float TargetHeight,
    float Weight);

/// <summary>
/// As a record struct, two keys are equal when their Time and Value match.
/// </summary>
public readonly record struct CurveKey(float Time, float Value);

public sealed record SplineStrokeShape(
    float Width,
    IReadOnlyList<CurveKey> Keys);
