using System;
using UnityEngine;

namespace AskaShared.Game
{
    /// <summary>
    /// An oval on the ground: its centre, its full sizes along its own right and forward axes, and
    /// the yaw it is turned by about its centre.
    /// </summary>
    public readonly struct GroundOval
    {
        /// <summary>About how far apart the points of a drawn outline are, in metres.</summary>
        private const float SegmentLength = 0.5f;
        private const int MinSegments = 16;
        /// <summary>The overlays' point lists hold 257 points: 256 segments and the closing point.</summary>
        private const int MaxSegments = 256;

        private readonly float _centreX;
        private readonly float _centreZ;
        private readonly float _halfX;
        private readonly float _halfZ;
        private readonly float _cos;
        private readonly float _sin;

        public GroundOval(float centreX, float centreZ, float sizeX, float sizeZ, float yawDegrees)
        {
            _centreX = centreX;
            _centreZ = centreZ;
            _halfX = sizeX / 2f;
            _halfZ = sizeZ / 2f;
            float radians = yawDegrees * Mathf.PI / 180f;
            _cos = Mathf.Cos(radians);
            _sin = Mathf.Sin(radians);
        }

        /// <summary>
        /// The world point at <paramref name="angle"/> (radians, 0 on the oval's right axis, a
        /// quarter turn on its forward axis), pushed <paramref name="outward"/> metres out along the
        /// oval's normal there.
        /// </summary>
        public (float X, float Z) Point(float angle, float outward)
        {
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            float right = _halfX * cos;
            float forward = _halfZ * sin;

            // The normal of an oval at this angle runs along (halfZ cos, halfX sin).
            float normalRight = _halfZ * cos;
            float normalForward = _halfX * sin;
            float length = Mathf.Sqrt(normalRight * normalRight + normalForward * normalForward);
            right += outward * normalRight / length;
            forward += outward * normalForward / length;

            // Turned as RectangleShape.WorldPoint turns: with a yaw of 90, 1 m forward lands at
            // X + 1 and 1 m right lands at Z - 1.
            return (_centreX + right * _cos + forward * _sin,
                    _centreZ - right * _sin + forward * _cos);
        }

        /// <summary>
        /// How many segments draw the oval pushed out by <paramref name="outward"/> smoothly: about
        /// one per <see cref="SegmentLength"/> of its outline, from 16 to 256.
        /// </summary>
        public int Segments(float outward)
        {
            float a = Mathf.Abs(_halfX);
            float b = Mathf.Abs(_halfZ);
            // Ramanujan's estimate of the oval's perimeter. Pushing a closed convex outline out by d
            // lengthens it by 2 pi d, so a 4 by 2 oval (about 9.7 m round) pushed out 1 m is about
            // 16 m round and gets 32 segments.
            float perimeter = Mathf.PI * (3f * (a + b) - Mathf.Sqrt((3f * a + b) * (a + 3f * b)))
                              + 2f * Mathf.PI * outward;
            return Math.Clamp(Mathf.CeilToInt(perimeter / SegmentLength), MinSegments, MaxSegments);
        }
    }
}
