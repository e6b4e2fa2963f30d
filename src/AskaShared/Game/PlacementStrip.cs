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

        /// <summary>Lays out the marks for a strip along <paramref name="centre"/>.</summary>
        /// <param name="centre">The strip's centre line, at least two points apart.</param>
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
            if (centre == null) throw new ArgumentNullException(nameof(centre));
            if (!(pathSpacing > 0f)) throw new ArgumentOutOfRangeException(nameof(pathSpacing), pathSpacing, "must be above zero");

            // Stations along the centre line, each with the unit direction to its left. Where two
            // segments meet, the station takes the average of their two directions.
            var stations = new List<(float X, float Z)>();
            var lefts = new List<(float X, float Z)>();
            for (int i = 0; i + 1 < centre.Count; i++)
            {
                (float X, float Z) from = centre[i], to = centre[i + 1];
                float dx = to.X - from.X, dz = to.Z - from.Z;
                float length = MathF.Sqrt(dx * dx + dz * dz);
                if (length <= 0f) continue;

                // Turning the direction a quarter turn anticlockwise gives the left: heading along
                // +Z, the left is -X.
                (float X, float Z) left = (-dz / length, dx / length);
                if (stations.Count == 0)
                {
                    stations.Add(from);
                    lefts.Add(left);
                }
                else
                {
                    (float X, float Z) before = lefts[lefts.Count - 1];
                    lefts[lefts.Count - 1] = Unit(before.X + left.X, before.Z + left.Z, left);
                }

                int steps = (int)MathF.Ceiling(length / pathSpacing);
                for (int step = 1; step <= steps; step++)
                {
                    float t = (float)step / steps;
                    stations.Add((from.X + dx * t, from.Z + dz * t));
                    lefts.Add(left);
                }
            }
            if (stations.Count == 0) throw new ArgumentException("The centre line needs two points apart.", nameof(centre));

            float outer = halfWidth + sideBlend;
            // A strip narrower than twice the gap has its size lines meet on the centre line
            // rather than cross.
            float sizeLine = MathF.Max(0f, halfWidth - sizeLineGap);

            int last = stations.Count - 1;
            (float X, float Z) startLeft = lefts[0], endLeft = lefts[last];
            // Forward is the left turned back a quarter turn.
            (float X, float Z) startForward = (startLeft.Z, -startLeft.X), endForward = (endLeft.Z, -endLeft.X);
            (float X, float Z) startLeftCorner = Offset(stations[0], startLeft, halfWidth);
            (float X, float Z) startRightCorner = Offset(stations[0], startLeft, -halfWidth);
            (float X, float Z) endLeftCorner = Offset(stations[last], endLeft, halfWidth);
            (float X, float Z) endRightCorner = Offset(stations[last], endLeft, -halfWidth);

            // Each arm points from its corner into the block face: across toward the other edge
            // and along toward the other end.
            var brackets = new List<IReadOnlyList<(float X, float Z)>>
            {
                Bracket(startLeftCorner, startLeft, -bracketArm, startForward, bracketArm, pathSpacing),
                Bracket(startRightCorner, startLeft, bracketArm, startForward, bracketArm, pathSpacing),
                Bracket(endLeftCorner, endLeft, -bracketArm, endForward, -bracketArm, pathSpacing),
                Bracket(endRightCorner, endLeft, bracketArm, endForward, -bracketArm, pathSpacing),
            };

            return new PlacementStrip(
                Beside(stations, lefts, halfWidth), Beside(stations, lefts, outer),
                Beside(stations, lefts, -halfWidth), Beside(stations, lefts, -outer),
                Beside(stations, lefts, sizeLine), Beside(stations, lefts, -sizeLine),
                brackets,
                Line(startLeftCorner, startRightCorner, pathSpacing),
                Line(endLeftCorner, endRightCorner, pathSpacing));
        }

        /// <summary>The path <paramref name="distance"/> to the left of the stations (negative is right).</summary>
        private static List<(float X, float Z)> Beside(
            List<(float X, float Z)> stations, List<(float X, float Z)> lefts, float distance)
        {
            var path = new List<(float X, float Z)>(stations.Count);
            for (int i = 0; i < stations.Count; i++) path.Add(Offset(stations[i], lefts[i], distance));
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
        /// <paramref name="spacing"/>. A path that already has points is taken to end at
        /// <paramref name="from"/>, so that point is not added twice.
        /// </summary>
        private static void AddLine(
            List<(float X, float Z)> path, (float X, float Z) from, (float X, float Z) to, float spacing)
        {
            float dx = to.X - from.X, dz = to.Z - from.Z;
            int steps = Math.Max(1, (int)MathF.Ceiling(MathF.Sqrt(dx * dx + dz * dz) / spacing));
            for (int step = path.Count == 0 ? 0 : 1; step <= steps; step++)
            {
                float t = (float)step / steps;
                path.Add((from.X + dx * t, from.Z + dz * t));
            }
        }

        private static (float X, float Z) Offset((float X, float Z) point, (float X, float Z) direction, float distance) =>
            (point.X + direction.X * distance, point.Z + direction.Z * distance);

        /// <summary>(x, z) scaled to unit length, or <paramref name="fallback"/> where it has none.</summary>
        private static (float X, float Z) Unit(float x, float z, (float X, float Z) fallback)
        {
            float length = MathF.Sqrt(x * x + z * z);
            return length > 0f ? (x / length, z / length) : fallback;
        }
    }
}
