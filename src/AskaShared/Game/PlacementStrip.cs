using System;
using System.Collections.Generic;

namespace AskaShared.Game
{
    /// <summary>
    /// The marks that show a strip on the ground before it is built, as flat x and z paths laid beside
    /// its centre line. Each path has a point at least every path spacing, so with each point dropped
    /// onto the ground the path follows the ground rather than cutting through a rise.
    ///
    /// <para>
    /// Left and right are as seen from above, looking from the centre line's first point toward its
    /// last.
    /// </para>
    /// </summary>
    public sealed class PlacementStrip
    {
        /// <summary>The left side fill's edge on the strip, at half the width out.</summary>
        public IReadOnlyList<(float X, float Z)> LeftFillInner { get; }
        /// <summary>The left side fill's outer edge, at half the width plus the side blend out.</summary>
        public IReadOnlyList<(float X, float Z)> LeftFillOuter { get; }
        public IReadOnlyList<(float X, float Z)> RightFillInner { get; }
        public IReadOnlyList<(float X, float Z)> RightFillOuter { get; }
        /// <summary>The strip's width shown along its left side, the size line gap inside the edge.</summary>
        public IReadOnlyList<(float X, float Z)> LeftSizeLine { get; }
        public IReadOnlyList<(float X, float Z)> RightSizeLine { get; }
        /// <summary>Four corner marks of the block face, each a short arm along the end, the corner,
        /// and a short arm along the side.</summary>
        public IReadOnlyList<IReadOnlyList<(float X, float Z)>> Brackets { get; }
        /// <summary>Across the strip at the centre line's first point, edge to edge.</summary>
        public IReadOnlyList<(float X, float Z)> StartLine { get; }
        /// <summary>Across the strip at the centre line's last point, edge to edge.</summary>
        public IReadOnlyList<(float X, float Z)> EndLine { get; }

        private PlacementStrip(
            IReadOnlyList<(float X, float Z)> leftFillInner, IReadOnlyList<(float X, float Z)> leftFillOuter,
            IReadOnlyList<(float X, float Z)> rightFillInner, IReadOnlyList<(float X, float Z)> rightFillOuter,
            IReadOnlyList<(float X, float Z)> leftSizeLine, IReadOnlyList<(float X, float Z)> rightSizeLine,
            IReadOnlyList<IReadOnlyList<(float X, float Z)>> brackets,
            IReadOnlyList<(float X, float Z)> startLine, IReadOnlyList<(float X, float Z)> endLine)
        {
            LeftFillInner = leftFillInner;
            LeftFillOuter = leftFillOuter;
            RightFillInner = rightFillInner;
            RightFillOuter = rightFillOuter;
            LeftSizeLine = leftSizeLine;
            RightSizeLine = rightSizeLine;
            Brackets = brackets;
            StartLine = startLine;
            EndLine = endLine;
        }

        /// <summary>Lays out the marks for a strip along <paramref name="centre"/>, from its first point to its last.</summary>
        /// <param name="centre">The strip's centre line; its first and last points must lie apart.</param>
        /// <param name="halfWidth">Half the strip's width: how far each edge is from the centre line.</param>
        /// <param name="sideBlend">How far past each edge the side blend reaches.</param>
        /// <param name="pathSpacing">The most distance between neighbouring points of a path, so a
        /// path dropped onto the ground can follow it.</param>
        /// <param name="bracketArm">How far each arm of a corner bracket reaches from its corner.</param>
        /// <param name="sizeLineGap">How far inside each edge its size line runs, so the two don't
        /// sit on each other.</param>
        public static PlacementStrip Build(
            IReadOnlyList<(float X, float Z)> centre, float halfWidth, float sideBlend,
            float pathSpacing, float bracketArm, float sizeLineGap)
        {
            (float X, float Z) start = centre[0], end = centre[centre.Count - 1];
            float dx = end.X - start.X, dz = end.Z - start.Z;
            float length = MathF.Sqrt(dx * dx + dz * dz);
            (float X, float Z) forward = (dx / length, dz / length);
            // Turning the direction a quarter turn anticlockwise gives the left: heading along +Z, the
            // left is -X.
            (float X, float Z) left = (-forward.Z, forward.X);

            float outer = halfWidth + sideBlend;
            // A strip narrower than twice the gap has its size lines meet on the centre line
            // rather than cross.
            float sizeLine = MathF.Max(0f, halfWidth - sizeLineGap);
            (float X, float Z) startLeftCorner = Offset(start, left, halfWidth);
            (float X, float Z) startRightCorner = Offset(start, left, -halfWidth);
            (float X, float Z) endLeftCorner = Offset(end, left, halfWidth);
            (float X, float Z) endRightCorner = Offset(end, left, -halfWidth);

            // Each arm points from its corner into the block face: across toward the other edge
            // and along toward the other end.
            var brackets = new List<IReadOnlyList<(float X, float Z)>>
            {
                Bracket(startLeftCorner, left, -bracketArm, forward, bracketArm, pathSpacing),
                Bracket(startRightCorner, left, bracketArm, forward, bracketArm, pathSpacing),
                Bracket(endLeftCorner, left, -bracketArm, forward, -bracketArm, pathSpacing),
                Bracket(endRightCorner, left, bracketArm, forward, -bracketArm, pathSpacing),
            };

            // Every path beside the centre line gets the centre line's number of points, as a fill
            // between two of them needs; each measured on its own could round to another count.
            int steps = Steps(length, pathSpacing);
            return new PlacementStrip(
                Beside(start, end, left, halfWidth, steps), Beside(start, end, left, outer, steps),
                Beside(start, end, left, -halfWidth, steps), Beside(start, end, left, -outer, steps),
                Beside(start, end, left, sizeLine, steps), Beside(start, end, left, -sizeLine, steps),
                brackets,
                Line(startLeftCorner, startRightCorner, pathSpacing),
                Line(endLeftCorner, endRightCorner, pathSpacing));
        }

        /// <summary>The path <paramref name="distance"/> to the left of the centre line (negative is right).</summary>
        private static List<(float X, float Z)> Beside(
            (float X, float Z) start, (float X, float Z) end, (float X, float Z) left, float distance, int steps)
        {
            var path = new List<(float X, float Z)>();
            AddLine(path, Offset(start, left, distance), Offset(end, left, distance), 0f, steps);
            return path;
        }

        private static List<(float X, float Z)> Bracket(
            (float X, float Z) corner, (float X, float Z) left, float across,
            (float X, float Z) forward, float along, float spacing)
        {
            var path = new List<(float X, float Z)>();
            AddLine(path, Offset(corner, left, across), corner, spacing);
            AddLine(path, corner, Offset(corner, forward, along), spacing);
            return path;
        }

        private static List<(float X, float Z)> Line((float X, float Z) from, (float X, float Z) to, float spacing)
        {
            var path = new List<(float X, float Z)>();
            AddLine(path, from, to, spacing);
            return path;
        }

        /// <summary>
        /// Adds a straight run from one point to another, with a point at least every
        /// <paramref name="spacing"/>, or in the given number of <paramref name="steps"/>. A path that
        /// already has points is taken to end at <paramref name="from"/>, so that point is not added twice.
        /// </summary>
        private static void AddLine(
            List<(float X, float Z)> path, (float X, float Z) from, (float X, float Z) to, float spacing, int steps = 0)
        {
            float dx = to.X - from.X, dz = to.Z - from.Z;
            if (steps == 0)
                steps = Steps(MathF.Sqrt(dx * dx + dz * dz), spacing);
            for (int step = path.Count == 0 ? 0 : 1; step <= steps; step++)
            {
                float t = (float)step / steps;
                path.Add((from.X + dx * t, from.Z + dz * t));
            }
        }

        private static int Steps(float length, float spacing) => Math.Max(1, (int)MathF.Ceiling(length / spacing));

        private static (float X, float Z) Offset((float X, float Z) point, (float X, float Z) direction, float distance) =>
            (point.X + direction.X * distance, point.Z + direction.Z * distance);
    }
}
