// Stand-in for the game's placing (SSSGame, SSSGame.Network): placements, previews, the spline and the
// dynamic dimensions placement tools, the prompt rows, the builder and the input controls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.Inventory;
using SSSGame.Network;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The game's input actions.</summary>
public sealed class Controls : Il2CppSystem.Object
{
    public InputAction m_Camera_CameraZoom = new("CameraZoom");
    public InputAction m_Camera_Look = new("Look");
    public InputAction m_LandCharacter_Jump = new("Jump");
}

namespace SSSGame.Network
{
    /// <summary>A spline structure's points, as the network hands them on.</summary>
    public sealed class NetworkStructureSplineLayoutState : UnityEngine.Object
    {
        internal readonly List<Vector3> Points = new();

        public StructureSplineLayout SplineLayout { get; internal set; }
        public int Rebuilds { get; private set; }

        public int GetPointCount() => Points.Count;
        public Vector3 GetPointPosition(int index) => Points[index];
        public void SetPointPosition(int index, Vector3 position) => Points[index] = position;
        public void AddPoint(Vector3 position) => Points.Add(position);
        public void Rebuild() => Rebuilds++;
        public Vector3[] GetPoints() => Points.ToArray();
    }
}

namespace SSSGame
{
    public static class InputManager
    {
        public static Controls controls { get; internal set; }
    }

    public class Placement : Il2CppSystem.Object { }

    public sealed class PointPlacement : Placement
    {
        public Vector3 position;
    }

    public class SegmentPlacement : Placement
    {
        public Il2CppReferenceArray<PointPlacement> points = Array.Empty<PointPlacement>();
    }

    /// <summary>The Level's footprint: a grid of whole tiles from the first post, turned by a yaw.</summary>
    public sealed class DynamicDimensionsPlacement : SegmentPlacement
    {
        public Vector3Int gridSize;
        public float tileSize = 2f;
        internal float Yaw;

        public Quaternion GetPivotRotation() => Quaternion.Euler(0f, Yaw, 0f);

        public Vector3 GetPivotPosition()
        {
            Vector3 post = points[0].position;
            return post + GetPivotRotation() * new Vector3(gridSize.x * tileSize / 2f, 0f, gridSize.z * tileSize / 2f);
        }
    }

    public sealed class PolyLinePlacement : Placement
    {
        public Il2CppSystem.Collections.Generic.List<PointPlacement> points = new();
        public Vector3 GetPosition(int index) => points[index].position;
    }

    public class StructurePreviewData : Il2CppSystem.Object { }

    public sealed class Preview : MonoBehaviour { }

    public sealed class SplineStructurePreviewData : StructurePreviewData
    {
        public NetworkStructureSplineLayoutState splineLayoutState;
        public Preview preview;
    }

    public interface IInteractionWidgetProvider
    {
        InteractSlot GetSlot(int index);
    }

    /// <summary>One prompt row: a key picture and its text.</summary>
    public sealed class InteractSlot : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInteractionName(ref string name)
        {
            gameObject.SetActive(true);
            GetComponentInChildren<TMP_Text>(true).text = name;
        }
    }

    /// <summary>The prompt rows on screen, one above another from the bottom one up.</summary>
    public sealed class InteractionWidget : MonoBehaviour, IInteractionWidgetProvider
    {
        public const float RowHeight = 40f;
        public const float RowPitch = 50f;
        private readonly List<InteractSlot> _slots = new();

        public InteractSlot GetSlot(int index)
        {
            while (_slots.Count <= index)
            {
                var row = new GameObject("Slot" + _slots.Count, true);
                row.transform.SetParent(transform, false);
                ((RectTransform)row.transform).sizeDelta = new Vector2(300f, RowHeight);
                row.transform.localPosition = new Vector3(0f, _slots.Count * RowPitch, 0f);
                var key = new GameObject("Key", true);
                key.transform.SetParent(row.transform, false);
                var label = new GameObject("Label", true);
                label.transform.SetParent(row.transform, false);
                label.AddComponent<TextMeshProUGUI>();
                _slots.Add(row.AddComponent<InteractSlot>());
            }
            return _slots[index];
        }

        /// <summary>Hides every row, before a tool names the ones it shows.</summary>
        public void HideAll()
        {
            foreach (var slot in _slots) slot.gameObject.SetActive(false);
        }
    }

    public abstract class PlacementTool : MonoBehaviour
    {
        public PlayerBuilder Builder;
        internal bool Running;

        /// <summary>Hides the rows, then names the ones this tool shows, bottom up.</summary>
        protected static void Prompt(IInteractionWidgetProvider provider, params string[] names)
        {
            ((InteractionWidget)provider).HideAll();
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                provider.GetSlot(i).SetInteractionName(ref name);
            }
        }
    }

    public sealed class SplinePlacementTool : PlacementTool
    {
        public PolyLinePlacement _placement;
        public SplineStructurePreviewData _currentPreviewData;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Begin(StructurePreviewData data)
        {
            _placement = new PolyLinePlacement();
            _currentPreviewData = data.TryCast<SplineStructurePreviewData>();
            Running = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void End()
        {
            Running = false;
            Builder.Widget.HideAll();
        }

        /// <summary>Lays a marker on the ground under (x, z); false past the template's most markers.</summary>
        public bool LayMarker(float x, float z)
        {
            var template = Builder.StructureTemplate.TryCast<SplineStructureTemplate>();
            if (_placement.points.Count >= template.maxControlPoints) return false;
            var point = new Vector3(x, 0f, z);
            SandSailorStudio.TerrainTools.TerrainSampler.SnapToTerrain(ref point);
            _placement.points.Add(new PointPlacement { position = point });
            return true;
        }

        private void Update()
        {
            if (!Running) return;
            Builder.StructureTemplate.UpdatePreview(_currentPreviewData, _placement);
            RefreshWidgetData(Builder.Widget);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshWidgetData(IInteractionWidgetProvider provider) =>
            Prompt(provider, _placement.points.Count >= 2 ? new[] { "Cancel", "Build" } : new[] { "Place marker" });
    }

    public sealed class DynamicDimensionsPlacementTool : PlacementTool
    {
        public enum DynamicPlacementToolStage { NotStarted, Dimensions }

        public DynamicPlacementToolStage _currentStage;
        public DynamicDimensionsPlacement _dynamicPlacement;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Begin(StructurePreviewData data)
        {
            _currentStage = DynamicPlacementToolStage.NotStarted;
            _dynamicPlacement = null;
            Running = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void End()
        {
            Running = false;
            Builder.Widget.HideAll();
        }

        /// <summary>Sets the first post on the ground under (x, z).</summary>
        public void SetFirstPost(float x, float z)
        {
            var post = new Vector3(x, 0f, z);
            SandSailorStudio.TerrainTools.TerrainSampler.SnapToTerrain(ref post);
            _dynamicPlacement = new DynamicDimensionsPlacement { points = new[] { new PointPlacement { position = post } }, gridSize = new Vector3Int(1, 1, 1) };
            _currentStage = DynamicPlacementToolStage.Dimensions;
        }

        /// <summary>Drags the footprint to whole tiles from the first post, turned by the yaw.</summary>
        public void Drag(int tilesX, int tilesZ, float yaw)
        {
            int limit = Builder.StructureTemplate.TryCast<DynamicDimensionTemplate>().maxNumberOfTiles;
            if (limit > 0)
            {
                tilesX = Math.Clamp(tilesX, -limit, limit);
                tilesZ = Math.Clamp(tilesZ, -limit, limit);
            }
            _dynamicPlacement.gridSize = new Vector3Int(tilesX, 1, tilesZ);
            _dynamicPlacement.Yaw = yaw;
        }

        private void Update()
        {
            if (Running) RefreshWidgetData(Builder.Widget);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshWidgetData(IInteractionWidgetProvider provider) =>
            Prompt(provider, _currentStage == DynamicPlacementToolStage.NotStarted ? new[] { "Set post" } : new[] { "Cancel", "Build" });
    }

    /// <summary>The player's building: the template picked, the tool it begins, and the structure it builds.</summary>
    public sealed class PlayerBuilder : MonoBehaviour
    {
        public StructureTemplate StructureTemplate;
        public ItemInfoList knownBlueprints;
        public SplinePlacementTool splineTool;
        public DynamicDimensionsPlacementTool dimensionsTool;
        public InteractionWidget Widget;

        /// <summary>Picks a template and begins the tool that places it.</summary>
        public void Pick(StructureTemplate template)
        {
            StructureTemplate = template;
            if (template.TryCast<SplineStructureTemplate>() != null)
            {
                var state = new NetworkStructureSplineLayoutState();
                splineTool.Begin(new SplineStructurePreviewData { splineLayoutState = state, preview = new GameObject("Preview").AddComponent<Preview>() });
            }
            else if (template.TryCast<DynamicDimensionTemplate>() != null)
            {
                dimensionsTool.Begin(new StructurePreviewData());
            }
        }

        /// <summary>Builds what is placed in the settlement and ends the tool.</summary>
        public Structure Build()
        {
            Placement placement = splineTool.Running ? splineTool._placement : dimensionsTool._dynamicPlacement;
            var structure = UnityEngine.Object.FindObjectOfType<Settlement>().CreateStructure(StructureTemplate, placement, null, new StructureTemplate.Options(), 0);
            Cancel();
            return structure;
        }

        public void Cancel()
        {
            if (splineTool.Running) splineTool.End();
            if (dimensionsTool.Running) dimensionsTool.End();
        }
    }
}
