// Stand-in for the game's terrain work (SSSGame, SandSailorStudio.Splines, SandSailorStudio.TerrainTools):
// structures and their spline layouts and level grids, the heightmap tool's spline stroke and area brush,
// and the terrain helpers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.Splines;
using SSSGame.Network;
using UnityEngine;

namespace SandSailorStudio.TerrainTools
{
    public static class TerrainSampler
    {
        internal static Terrain TerrainAt(float x, float z)
        {
            var active = new Il2CppSystem.Collections.Generic.List<Terrain>();
            Terrain.GetActiveTerrains(active);
            for (int i = 0; i < active.Count; i++)
            {
                Vector3 origin = active[i].transform.position, size = active[i].terrainData.size;
                if (x >= origin.x && x <= origin.x + size.x && z >= origin.z && z <= origin.z + size.z) return active[i];
            }
            return null;
        }

        /// <summary>Sets the point's height to the ground under it; false where no terrain is.</summary>
        public static bool SnapToTerrain(ref Vector3 position)
        {
            var terrain = TerrainAt(position.x, position.z);
            if (terrain == null) return false;
            position.y = SampleHeight(position);
            return true;
        }

        /// <summary>The ground's height under the point, or 0 where no terrain is.</summary>
        public static float SampleHeight(Vector3 position)
        {
            var terrain = TerrainAt(position.x, position.z);
            return terrain == null ? 0f : terrain.SampleHeight(position) + terrain.transform.position.y;
        }

        /// <summary>Moves the node nearest (x, z) toward a height by a weight; false where no terrain is.</summary>
        internal static bool MoveNode(float x, float z, float target, float weight)
        {
            var terrain = TerrainAt(x, z);
            if (terrain == null) return false;
            var data = terrain.terrainData;
            Vector3 origin = terrain.transform.position;
            int i = (int)MathF.Round((x - origin.x) / data.Spacing), j = (int)MathF.Round((z - origin.z) / data.Spacing);
            if (i < 0 || j < 0 || i >= data.NodesX || j >= data.NodesZ) return false;
            float height = data.Heights[i, j] + origin.y;
            data.Heights[i, j] = height + (target - height) * weight - origin.y;
            return true;
        }
    }
}

namespace SandSailorStudio.Splines
{
    /// <summary>A Hermite spline through points, with Catmull-Rom tangents.</summary>
    public sealed class HermiteSplineInterpolator : Il2CppSystem.Object
    {
        private const int SamplesPerSegment = 64;
        private readonly Vector3[] _points;

        public HermiteSplineInterpolator(Vector3[] points) => _points = points;

        public Vector3 Evaluate(int segment, float t)
        {
            Vector3 p0 = _points[segment], p1 = _points[segment + 1];
            Vector3 m0 = Tangent(segment), m1 = Tangent(segment + 1);
            float t2 = t * t, t3 = t2 * t;
            return p0 * (2f * t3 - 3f * t2 + 1f) + m0 * (t3 - 2f * t2 + t) + p1 * (-2f * t3 + 3f * t2) + m1 * (t3 - t2);
        }

        private Vector3 Tangent(int i)
        {
            int last = _points.Length - 1;
            if (i == 0) return _points[1] - _points[0];
            if (i == last) return _points[last] - _points[last - 1];
            return (_points[i + 1] - _points[i - 1]) * 0.5f;
        }

        /// <summary>The spline's point nearest a ground position, seen from above, its segment, and the distance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetClosestPosition2D(Vector2 positionXZ, ref Vector3 curvePosition, ref int segment)
        {
            float best = float.MaxValue;
            for (int s = 0; s < _points.Length - 1; s++)
            {
                for (int k = 0; k <= SamplesPerSegment; k++)
                {
                    Vector3 at = Evaluate(s, k / (float)SamplesPerSegment);
                    float dx = at.x - positionXZ.x, dz = at.z - positionXZ.y;
                    float distance = MathF.Sqrt(dx * dx + dz * dz);
                    if (distance >= best) continue;
                    best = distance;
                    curvePosition = at;
                    segment = s;
                }
            }
            return best;
        }
    }
}

namespace SSSGame
{
    public enum TerraformingToolOperation { RaiseTool, LowerTool, LevelTool, SmoothTool }

    /// <summary>The terraforming data of an area: its size in nodes and the depth each may go down to.</summary>
    public sealed class TerrainToolData : Il2CppSystem.Object
    {
        [Flags]
        public enum TargetFlags { None = 0, Height = 1, Paint = 2 }

        public Vector2Int size;
        internal float ValidDepth;
        internal float[] Weights;

        public float GetValidTerraformingDepth(int row, int column)
        {
            if (row < 0 || column < 0 || row >= size.y || column >= size.x) throw new IndexOutOfRangeException();
            return ValidDepth;
        }
    }

    public sealed class TerrainSurfaceManager : MonoBehaviour
    {
        /// <summary>The lowest normalized height the ground may be dug to.</summary>
        public float bedrock;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FillTerrainToolData(TerrainToolData data) => data.ValidDepth = bedrock;

        /// <summary>Metres as a share of the terrain's height range.</summary>
        public float GetNormalizedHeight(float metres)
        {
            var active = new Il2CppSystem.Collections.Generic.List<Terrain>();
            Terrain.GetActiveTerrains(active);
            return metres / active[0].terrainData.size.y;
        }
    }

    public sealed class HeightmapTool : MonoBehaviour
    {
        public const float NodeSpacing = 0.5f;

        /// <summary>How far past a cell's square the area brush works at full weight.</summary>
        public float radius = 0.5f;

        public sealed class Config : Il2CppSystem.Object
        {
            public int size;
            public Il2CppStructArray<float> brush;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public TerrainToolData CreateData(float terrainTileSize, TerrainToolData.TargetFlags flags)
            {
                var data = new TerrainToolData { size = new Vector2Int(size, size), Weights = brush.ToArray() };
                UnityEngine.Object.FindObjectOfType<TerrainSurfaceManager>().FillTerrainToolData(data);
                return data;
            }
        }

        /// <summary>Levels the ground along a spline: each node within the width moves toward the spline's
        /// height by the curve's weight at its distance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TerraformSpline(TerraformingToolOperation operation, HermiteSplineInterpolator interpolator, int segment,
            AnimationCurve blendCurve, float width, int sampleOverlapCount, float strength)
        {
            var data = new TerrainToolData();
            var manager = UnityEngine.Object.FindObjectOfType<TerrainSurfaceManager>();
            Vector3 min = new(float.MaxValue, 0f, float.MaxValue), max = new(float.MinValue, 0f, float.MinValue);
            for (int k = 0; k <= 16; k++)
            {
                Vector3 at = interpolator.Evaluate(segment, k / 16f);
                min = new Vector3(Math.Min(min.x, at.x), 0f, Math.Min(min.z, at.z));
                max = new Vector3(Math.Max(max.x, at.x), 0f, Math.Max(max.z, at.z));
            }
            int firstX = (int)MathF.Ceiling((min.x - width) / NodeSpacing), lastX = (int)MathF.Floor((max.x + width) / NodeSpacing);
            int firstZ = (int)MathF.Ceiling((min.z - width) / NodeSpacing), lastZ = (int)MathF.Floor((max.z + width) / NodeSpacing);
            data.size = new Vector2Int(lastX - firstX + 1, lastZ - firstZ + 1);
            manager.FillTerrainToolData(data);
            LastSampleOverlapCount = sampleOverlapCount;
            for (int i = firstX; i <= lastX; i++)
            {
                for (int j = firstZ; j <= lastZ; j++)
                {
                    var node = new Vector2(i * NodeSpacing, j * NodeSpacing);
                    Vector3 curvePosition = default;
                    int closest = segment;
                    float distance = interpolator.GetClosestPosition2D(node, ref curvePosition, ref closest);
                    if (distance > width || closest != segment) continue;
                    float weight = blendCurve.Evaluate(distance / width) * strength;
                    SandSailorStudio.TerrainTools.TerrainSampler.MoveNode(node.x, node.y, curvePosition.y, weight);
                }
            }
        }

        /// <summary>The overlap the last spline stroke was run with.</summary>
        public int LastSampleOverlapCount { get; private set; }

        /// <summary>Levels an area: the brush's weights are 1 within a cell's square and the radius of the
        /// position, falling to 0 over the blend distance; each node moves toward the target by its weight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunOnArea(TerraformingToolOperation operation, float strength, float cellHalf, float blendDistance, Vector3 position, float target)
        {
            float reach = cellHalf + radius + blendDistance;
            var config = new Config { size = 2 * (int)MathF.Ceiling(reach / NodeSpacing) + 1 };
            int size = config.size;
            config.brush = new Il2CppStructArray<float>(size * size);
            int firstX = FirstNode(position.x, size), firstZ = FirstNode(position.z, size);
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    float dx = MathF.Abs((firstX + column) * NodeSpacing - position.x);
                    float dz = MathF.Abs((firstZ + row) * NodeSpacing - position.z);
                    float beyond = MathF.Max(dx, dz) - cellHalf - radius;
                    config.brush[row * size + column] = beyond <= 0f ? 1f : blendDistance <= 0f ? 0f : MathF.Max(0f, 1f - beyond / blendDistance);
                }
            }
            var data = config.CreateData(NodeSpacing, TerrainToolData.TargetFlags.Height);
            for (int row = 0; row < size; row++)
                for (int column = 0; column < size; column++)
                    SandSailorStudio.TerrainTools.TerrainSampler.MoveNode((firstX + column) * NodeSpacing, (firstZ + row) * NodeSpacing, target, data.Weights[row * size + column] * strength);
        }

        /// <summary>The brush's first node: the brush is centred on the node nearest the position.</summary>
        private static int FirstNode(float at, int size) => (int)MathF.Round((at - (size + 2) * NodeSpacing * 0.5f) / NodeSpacing) + 1;
    }
}
