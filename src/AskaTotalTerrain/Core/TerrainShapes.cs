namespace AskaTotalTerrain.Core;

using System;

// The shapes a terrain operation works on, with nothing about Unity in them.

// A point on the ground, in world metres. The height is not part of it; it is read from the
// ground at this X and Z.
public readonly record struct GroundPoint(float X, float Z);

// The shape an earthwork is laid out on.
public abstract record EarthworkShape;

// Two world points: a strip between them, or a ramp from one to the other.
public sealed record MarkerPair(GroundPoint Start, GroundPoint Finish) : EarthworkShape;

// An area on the ground, measured across its own axes and turned `YawDegrees` about its
// centre.
public sealed record RectangleShape(GroundPoint Centre, float SizeX, float SizeZ, float YawDegrees) : EarthworkShape
{
    // The world point at a position along and across the rectangle.
    public GroundPoint WorldPoint(float alongRight, float alongForward)
    {
        // Degrees to radians. With a yaw of 90, 1 m forward lands at X + 1 and 1 m right lands at
        // Z - 1, as Unity turns about its up axis.
        var radians = YawDegrees * MathF.PI / 180f;
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        return new(Centre.X + alongRight * cos + alongForward * sin,
                   Centre.Z - alongRight * sin + alongForward * cos);
    }
}

// An oval area on the ground, turned `YawDegrees` about its centre.
public sealed record OvalShape(GroundPoint Centre, float SizeX, float SizeZ, float YawDegrees) : EarthworkShape;
