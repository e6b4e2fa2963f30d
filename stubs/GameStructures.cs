// Stand-in for the game's settlement (SSSGame): structures, their spline layouts and level grids, and the
// strokes that work them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.Inventory;
using SandSailorStudio.Localization;
using SandSailorStudio.Splines;
using SandSailorStudio.Storage;
using SandSailorStudio.TerrainTools;
using SSSGame;
using SSSGame.Controllers;
using SSSGame.Network;
using SSSGame.UI;
using UnityEngine;
using UnityEngine.Events;

namespace SSSGame
{
    public sealed class StructureSerializableFactory : MonoBehaviour
    {
        /// <summary>The id a structure is saved under.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int _GetType(Structure structure) => structure.TemplateID;
    }

    public sealed class Structure : MonoBehaviour
    {
        public int TemplateID;
        public StructureTemplate _Template_k__BackingField;
        public StructureTemplate Template => _Template_k__BackingField;
    }

    public sealed class StructureSplineLayout : MonoBehaviour
    {
        public NetworkStructureSplineLayoutState _SplineState_k__BackingField;
        public StructureTemplate GetStructureTemplate() => GetComponentInParentStructure()?.Template;
        private Structure GetComponentInParentStructure() => transform.parent != null ? transform.parent.GetComponent<Structure>() : null;
    }

    /// <summary>A strike on a built strip: its section is levelled along the layout's spline.</summary>
    public sealed class TerraformingSplineInteraction : MonoBehaviour
    {
        public NetworkStructureSplineLayoutState splineLayoutState;
        public HeightmapTool heightmapTool;
        public float width = 2f;
        public int sampleOverlapCount = 1;
        public AnimationCurve blendCurve = new(new Keyframe(0f, 1f, 0f, 0f), new Keyframe(1f, 0f, 0f, 0f));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LevelSection(int section) =>
            heightmapTool.TerraformSpline(TerraformingToolOperation.LevelTool, new HermiteSplineInterpolator(splineLayoutState.GetPoints()),
                section, blendCurve, width, sampleOverlapCount, 1f);
    }

    public sealed class DynamicDimensionBuilding : MonoBehaviour
    {
        public Vector3Int GridSize;
        public float TileSize = 2f;
    }

    public sealed class FarmCropGridRenderer : MonoBehaviour
    {
        public Color32 BorderColor = new(90, 60, 30, 255);
        public Color32[] Tiles = Array.Empty<Color32>();
        public bool InvalidCellsShown = true;
        public bool InvalidCellsHidden;

        public void SetTile(int index, Color32 color) => Tiles[index] = color;
        public void SetInvalidCells(bool value) => InvalidCellsShown = value;
        public void HideInvalidCells(bool value) => InvalidCellsHidden = value;
    }

    /// <summary>A Level's cells: a bit per cell that is open to the hoe, a count of strokes per cell and the
    /// heights the grid levels to.</summary>
    public sealed class TerraformingGrid : MonoBehaviour
    {
        public Structure OwnerStructure;
        public DynamicDimensionBuilding dynamicBuilding;
        public Il2CppStructArray<bool> grid;
        public Il2CppStructArray<int> gridInteractMap;
        public Vector3 initialReferenceHeight;
        public FarmCropGridRenderer cropGridRenderer;
        public bool[] CellShown = Array.Empty<bool>();
        private Vector3 _reference;

        /// <summary>The height the grid levels to.</summary>
        public float ReferenceLevel => _reference.z;
        public Vector3 ReferenceHeight => _reference;

        public void _SetReferenceHeight(Vector3 bounds) => _reference = bounds;

        private int Columns => Math.Abs(dynamicBuilding.GridSize.x);
        private int Rows => Math.Abs(dynamicBuilding.GridSize.z);

        public Vector3 GetCellPosition(int index)
        {
            float tile = dynamicBuilding.TileSize;
            var local = new Vector3((index % Columns + 0.5f) * tile - Columns * tile / 2f, 0f, (index / Columns + 0.5f) * tile - Rows * tile / 2f);
            Vector3 world = OwnerStructure.transform.TransformPoint(local);
            world.y = TerrainSampler.SampleHeight(world);
            return world;
        }

        public int TileToIndex(Vector3 Tile)
        {
            Vector3 local = OwnerStructure.transform.InverseTransformPoint(Tile);
            float tile = dynamicBuilding.TileSize;
            int column = Math.Clamp((int)MathF.Floor((local.x + Columns * tile / 2f) / tile), 0, Columns - 1);
            int row = Math.Clamp((int)MathF.Floor((local.z + Rows * tile / 2f) / tile), 0, Rows - 1);
            return row * Columns + column;
        }

        /// <summary>The mean ground under the cell's square.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetCellAverageHeight(Vector3 Tile)
        {
            float sum = 0f;
            for (int i = 0; i < 4; i++)
            {
                var corner = new Vector3(Tile.x + (i % 2 - 0.5f) * 1.5f, 0f, Tile.z + (i / 2 - 0.5f) * 1.5f);
                sum += TerrainSampler.SampleHeight(corner);
            }
            return (sum + TerrainSampler.SampleHeight(Tile)) / 5f;
        }

        public void SetGridRenderer(int index, bool visible, bool immediate) => CellShown[index] = visible;

        /// <summary>The game's handler: sizes the cells to the building, opens them all and sets the reference
        /// height to the ground under them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDynamicBuildingDimensionsChanged(bool shouldUpdateNetworkedData)
        {
            int count = Columns * Rows;
            grid = new Il2CppStructArray<bool>(count);
            gridInteractMap = new Il2CppStructArray<int>(count);
            CellShown = Enumerable.Repeat(true, count).ToArray();
            cropGridRenderer.Tiles = new Color32[count];
            float low = float.MaxValue, high = float.MinValue, sum = 0f;
            for (int i = 0; i < count; i++)
            {
                grid[i] = true;
                float height = GetCellAverageHeight(GetCellPosition(i));
                low = Math.Min(low, height);
                high = Math.Max(high, height);
                sum += height;
            }
            initialReferenceHeight = new Vector3(low, high, sum / count);
            _SetReferenceHeight(initialReferenceHeight);
            RefreshCellsHeights(true, true);
        }

        /// <summary>Paints each open cell by how far its ground stands from the reference level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshCellsHeights(bool repaint, bool updateNeighbours)
        {
            for (int i = 0; i < grid.Length; i++)
            {
                if (!grid[i]) continue;
                float off = Math.Abs(GetCellAverageHeight(GetCellPosition(i)) - ReferenceLevel);
                cropGridRenderer.SetTile(i, off < 0.05f ? new Color32(60, 200, 60, 255) : new Color32(200, 60, 60, 255));
            }
            SetRendererHeightData();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetRendererHeightData() { }
    }

    /// <summary>A hoe stroke on a Level's cell: the area brush at the cell's centre, toward the reference level.</summary>
    public sealed class TerraformingFieldInteraction : MonoBehaviour
    {
        public TerraformingGrid terraformingGrid;
        public HeightmapTool heightmapTool;
        public float blendDistance = 0.5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryLevelTile(int tileIndex)
        {
            if (!terraformingGrid.grid[tileIndex]) return false;
            heightmapTool.RunOnArea(TerraformingToolOperation.LevelTool, 1f, terraformingGrid.dynamicBuilding.TileSize / 2f, blendDistance,
                terraformingGrid.GetCellPosition(tileIndex), terraformingGrid.ReferenceLevel);
            terraformingGrid.gridInteractMap[tileIndex]++;
            terraformingGrid.RefreshCellsHeights(true, false);
            return true;
        }
    }

    public sealed class Settlement : MonoBehaviour
    {
        private readonly Il2CppSystem.Collections.Generic.List<Structure> _structures = new();
        private readonly List<(NetworkStructureSplineLayoutState State, Vector3[] Points, int Frames)> _arriving = new();

        /// <summary>Frames the spline's points take to come over the network.</summary>
        public int NetworkFrames = 3;

        public Il2CppSystem.Collections.Generic.List<Structure> GetStructures() => _structures;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Structure CreateStructure(StructureTemplate s, Placement p, Structure parent, StructureTemplate.Options options, int variant)
        {
            if (s.TryCast<SplineStructureTemplate>() != null)
            {
                var markers = p.TryCast<PolyLinePlacement>();
                var preview = new NetworkStructureSplineLayoutState();
                s.UpdatePreview(new SplineStructurePreviewData { splineLayoutState = preview }, p);
                var structure = Make(s, markers.GetPosition(0), 0f);
                var state = AddSpline(structure);
                _arriving.Add((state, preview.GetPoints(), NetworkFrames));
                return structure;
            }
            if (s.TryCast<DynamicDimensionTemplate>() != null)
            {
                var footprint = p.TryCast<DynamicDimensionsPlacement>();
                var structure = Make(s, footprint.GetPivotPosition(), footprint.GetPivotRotation().eulerAngles.y);
                AddGrid(structure, footprint.gridSize, footprint.tileSize).OnDynamicBuildingDimensionsChanged(true);
                return structure;
            }
            var point = p.TryCast<SegmentPlacement>();
            return Make(s, point != null ? point.points[0].position : Vector3.zero, 0f);
        }

        internal Structure Make(StructureTemplate template, Vector3 position, float yaw)
        {
            var go = new GameObject(template.name);
            go.transform.position = position;
            go.transform.eulerAngles = new Vector3(0f, yaw, 0f);
            var structure = go.AddComponent<Structure>();
            structure.TemplateID = template.id;
            structure._Template_k__BackingField = template;
            _structures.Add(structure);
            return structure;
        }

        internal static NetworkStructureSplineLayoutState AddSpline(Structure structure)
        {
            var child = new GameObject("SplineLayout");
            child.transform.SetParent(structure.transform, false);
            var layout = child.AddComponent<StructureSplineLayout>();
            var state = new NetworkStructureSplineLayoutState { SplineLayout = layout };
            layout._SplineState_k__BackingField = state;
            var strike = child.AddComponent<TerraformingSplineInteraction>();
            strike.splineLayoutState = state;
            strike.heightmapTool = child.AddComponent<HeightmapTool>();
            return state;
        }

        internal static TerraformingGrid AddGrid(Structure structure, Vector3Int gridSize, float tileSize)
        {
            var building = structure.gameObject.AddComponent<DynamicDimensionBuilding>();
            building.GridSize = gridSize;
            building.TileSize = tileSize;
            var child = new GameObject("Grid");
            child.transform.SetParent(structure.transform, false);
            var grid = child.AddComponent<TerraformingGrid>();
            grid.OwnerStructure = structure;
            grid.dynamicBuilding = building;
            grid.cropGridRenderer = child.AddComponent<FarmCropGridRenderer>();
            var hoe = child.AddComponent<TerraformingFieldInteraction>();
            hoe.terraformingGrid = grid;
            hoe.heightmapTool = child.AddComponent<HeightmapTool>();
            return grid;
        }

        internal void Remove(Structure structure)
        {
            _structures.Remove(structure);
            Destroy(structure.gameObject);
        }

        private void Update()
        {
            for (int i = _arriving.Count - 1; i >= 0; i--)
            {
                var (state, points, frames) = _arriving[i];
                if (frames > 0) { _arriving[i] = (state, points, frames - 1); continue; }
                _arriving.RemoveAt(i);
                if (state == null) continue;
                state.Points.Clear();
                state.Points.AddRange(points);
                state.Rebuild();
            }
        }
    }
}
