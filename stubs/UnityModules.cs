// Stand-in for the Unity modules the plug-in touches (UnityEngine, UnityEngine.SceneManagement,
// UnityEngine.Events, UnityEngine.InputSystem, TMPro): rendering parts, images, terrain, physics, scenes,
// events, input actions and text.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>
        /// This always gives a new shader with the requested name, unlike Unity, which returns null
        /// for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Il2CppStructArray<Vector3> vertices { get; set; } = new(0);
        public Il2CppStructArray<int> triangles { get; set; } = new(0);
        public Il2CppStructArray<Color> colors { get; set; } = new(0);
        /// <summary>
        /// Only RecalculateBounds changes bounds here, and there is no public setter; in Unity,
        /// assigning triangles recalculates the bounds, and bounds can be set.
        /// </summary>
        public Bounds bounds { get; private set; }

        public void Clear()
        {
            vertices = new(0);
            triangles = new(0);
            colors = new(0);
        }

        public void RecalculateBounds()
        {
            var points = vertices.ToArray();
            if (points.Length == 0) { bounds = default; return; }
            var min = new Vector3(points.Min(p => p.x), points.Min(p => p.y), points.Min(p => p.z));
            var max = new Vector3(points.Max(p => p.x), points.Max(p => p.y), points.Max(p => p.z));
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Object
    {
        /// <summary>
        /// The format and mip-chain arguments are ignored, and pixels always take four bytes each;
        /// Unity honours both arguments.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new byte[width * height * 4];
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        internal byte[] Pixels;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new() { texture = texture, rect = rect, pivot = pivot };
    }

    /// <summary>PNG decoding, handed on to StbImageSharp.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, Il2CppStructArray<byte> data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data.ToArray(), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                texture.width = image.Width;
                texture.height = image.Height;
                texture.Pixels = image.Data;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>A height grid: heights in metres at nodes <see cref="Spacing"/> apart from the terrain's origin.</summary>
    public sealed class TerrainData : Object
    {
        internal TerrainData(int nodesX, int nodesZ, float spacing, float maxHeight)
        {
            NodesX = nodesX;
            NodesZ = nodesZ;
            Spacing = spacing;
            Heights = new float[nodesX, nodesZ];
            size = new Vector3((nodesX - 1) * spacing, maxHeight, (nodesZ - 1) * spacing);
        }

        public Vector3 size { get; }
        internal readonly int NodesX, NodesZ;
        internal readonly float Spacing;
        internal readonly float[,] Heights;
    }

    public sealed class Terrain : Behaviour
    {
        private static readonly List<Terrain> Active = new();

        public TerrainData terrainData { get; internal set; }

        public static void GetActiveTerrains(Il2CppSystem.Collections.Generic.List<Terrain> terrains)
        {
            foreach (var terrain in Active)
                if (terrain != null && terrain.enabled && terrain.gameObject.activeInHierarchy) terrains.Add(terrain);
        }

        internal void Activate() => Active.Add(this);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Active.Remove(this);
        }

        /// <summary>The height at a world point, relative to the terrain, between its four nearest nodes.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            var data = terrainData;
            Vector3 origin = transform.position;
            float gx = Math.Clamp((worldPosition.x - origin.x) / data.Spacing, 0f, data.NodesX - 1);
            float gz = Math.Clamp((worldPosition.z - origin.z) / data.Spacing, 0f, data.NodesZ - 1);
            int x0 = Math.Min((int)gx, data.NodesX - 2), z0 = Math.Min((int)gz, data.NodesZ - 2);
            float fx = gx - x0, fz = gz - z0;
            float near = data.Heights[x0, z0] * (1f - fx) + data.Heights[x0 + 1, z0] * fx;
            float far = data.Heights[x0, z0 + 1] * (1f - fx) + data.Heights[x0 + 1, z0 + 1] * fx;
            return near * (1f - fz) + far * fz;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Only the centre goes through the rotation: the size is scaled but not turned, so a
        /// rotated box gets an unrotated box, and CapsuleCollider does the same. Unity's bounds
        /// enclose the rotated collider.
        /// </summary>
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                float r = radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z));
                float h = Math.Max(height * Math.Abs(scale.y), 2f * r);
                return new Bounds(transform.TransformPoint(center), new Vector3(2f * r, h, 2f * r));
            }
        }
    }

    public sealed class TerrainCollider : Collider
    {
        public override Bounds bounds
        {
            get
            {
                var terrain = GetComponent<Terrain>();
                Vector3 size = terrain.terrainData.size;
                return new Bounds(transform.position + size / 2f, size);
            }
        }
    }

    public static class Physics
    {
        /// <summary>The live colliders whose bounds meet the box (its rotation is not turned into the test).</summary>
        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask is ignored, unlike Unity, which returns only colliders on the layers in
            // the mask; the test also uses bounds, where Unity uses the collider shapes.
            var box = new Bounds(center, halfExtents * 2f);
            return Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                .Where(c => c.bounds.Intersects(box))
                .ToArray();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent : Il2CppSystem.Object
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public Scene(string name) => this.name = name;
        public string name { get; }
    }

    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Tells the listeners that a scene has loaded; the stand-in world calls it once its scene is built.</summary>
        public static void RaiseSceneLoaded(string name, LoadSceneMode mode) => sceneLoaded?.Invoke(new Scene(name), mode);
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputAction : Il2CppSystem.Object
    {
        private static readonly List<InputAction> PressedNow = new();
        private bool _pressed;

        public InputAction(string name) => this.name = name;

        public string name { get; }
        /// <summary>
        /// Actions start enabled here, unlike Unity's Input System, where a new action stays
        /// disabled until Enable is called.
        /// </summary>
        public bool enabled { get; private set; } = true;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public bool WasPressedThisFrame() => enabled && _pressed;

        /// <summary>Presses the control for the next frame.</summary>
        public void Press()
        {
            _pressed = true;
            PressedNow.Add(this);
        }

        internal static void EndFrame()
        {
            foreach (var action in PressedNow) action._pressed = false;
            PressedNow.Clear();
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
