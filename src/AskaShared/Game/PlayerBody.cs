using UnityEngine;

namespace AskaShared.Game
{
    /// <summary>
    /// A capsule collider in world space: the centres of its end spheres, its radius and its height,
    /// with the transform's scale applied.
    /// </summary>
    public readonly struct PlayerBody
    {
        public readonly Vector3 Bottom;
        public readonly Vector3 Top;
        public readonly float Radius;
        public readonly float Height;

        private PlayerBody(Vector3 bottom, Vector3 top, float radius, float height)
        {
            Bottom = bottom;
            Top = top;
            Radius = radius;
            Height = height;
        }

        /// <summary>The height of the capsule's lowest point.</summary>
        public float Feet => Bottom.y - Radius;

        public static PlayerBody Of(CapsuleCollider collider)
        {
            Transform transform = collider.transform;
            Vector3 scale = transform.lossyScale;
            // The largest horizontal scale is used, taken absolute so mirrored scales still give a
            // positive radius. For example, radius 0.5 at scale x 2 and z 1 gives 1.
            float radius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // The height never drops below the diameter. For example, height 1 with radius 0.75
            // gives 1.5.
            float height = Mathf.Max(collider.height * Mathf.Abs(scale.y), 2f * radius);
            Vector3 center = transform.TransformPoint(collider.center);
            // The axis is always world up, whatever the collider's direction or the transform's
            // rotation. For example, height 2 and radius 0.5 put each sphere centre 0.5 from the
            // centre.
            Vector3 offset = Vector3.up * (height * 0.5f - radius);
            return new PlayerBody(center - offset, center + offset, radius, height);
        }
    }
}
