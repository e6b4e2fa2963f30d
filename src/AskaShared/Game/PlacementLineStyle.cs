using UnityEngine;

namespace AskaShared.Game
{
    /// <summary>
    /// The colours the placement overlays draw with, kept in one place so every mod's overlay reads
    /// the same way.
    /// </summary>
    public static class PlacementLineStyle
    {
        /// <summary>The height a level works to: its outline at that height and the posts up to it.</summary>
        public static readonly Color TargetColor = new Color(0.2f, 0.85f, 1f, 1f);

        /// <summary>The blend band beside a shape. Translucent, so the ground shows through it.</summary>
        public static readonly Color BlendFillColor = new Color(1f, 0.8f, 0.25f, 0.25f);

        /// <summary>The outer edge of the blend band, where the work stops touching the ground.</summary>
        public static readonly Color BlendEdgeColor = new Color(1f, 0.75f, 0.2f, 0.9f);

        /// <summary>The shape itself on the ground: a level's outline, or a strip's corner brackets.</summary>
        public static readonly Color OutlineColor = new Color(1f, 1f, 1f, 0.95f);

        /// <summary>The thin lines that show a strip's width along its sides.</summary>
        public static readonly Color SizeLineColor = new Color(1f, 1f, 1f, 0.6f);

        /// <summary>Both ends of a shape drawn alike, in place of the top and bottom colours.</summary>
        public static readonly Color LevelColor = new Color(0.35f, 1f, 0.45f, 1f);

        /// <summary>The top end of a shape that slopes.</summary>
        public static readonly Color TopColor = new Color(1f, 0.5f, 0.15f, 1f);

        /// <summary>The bottom end of a shape that slopes.</summary>
        public static readonly Color BottomColor = new Color(0.3f, 0.55f, 1f, 1f);
    }
}
