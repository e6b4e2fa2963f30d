using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AskaShared.Game
{
    /// <summary>
    /// Lines and filled bands drawn in the world, on the ground or at given heights, from renderers
    /// kept and reused from frame to frame.
    ///
    /// <para>
    /// Every frame that draws starts with <see cref="BeginFrame"/>, which hides what the previous
    /// frame drew, and then adds this frame's items. Everything sits under one root object named after
    /// the pool, made on the first draw.
    /// </para>
    /// </summary>
    public sealed class LinePool
    {
        /// <summary>Metres a point on the ground is raised, so what is drawn there doesn't sink into it.</summary>
        private const float Lift = 0.05f;
        private const string ShaderName = "Sprites/Default";

        /// <summary>A fill's renderer with the mesh made for it, which is its own object to destroy.</summary>
        private sealed class Fill
        {
            public MeshRenderer Renderer;
            public Mesh Mesh;
        }

        private readonly string _name;
        private readonly GroundHeightSource _ground;
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private readonly List<Fill> _fills = new List<Fill>();
        /// <summary>Points read from the ground, before they are handed to a line.</summary>
        private readonly List<Vector3> _points = new List<Vector3>(257);
        private readonly List<Vector3> _outerPoints = new List<Vector3>(257);
        private GameObject _root;
        private Material _material;
        private int _linesUsed;
        private int _fillsUsed;

        public LinePool(string name, GroundHeightSource ground)
        {
            _name = name;
            _ground = ground;
        }

        /// <summary>Hides everything the previous frame drew, so its renderers can be used again.</summary>
        public void BeginFrame()
        {
            // A root destroyed from outside takes its renderers with it, so the pool starts over.
            if (_root == null) Destroy();

            for (int i = 0; i < _linesUsed; i++) _lines[i].enabled = false;
            for (int i = 0; i < _fillsUsed; i++) _fills[i].Renderer.enabled = false;
            _linesUsed = 0;
            _fillsUsed = 0;
        }

        /// <summary>Destroys the root, its renderers, their meshes and the material.</summary>
        public void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            foreach (Fill fill in _fills)
            {
                if (fill.Mesh != null) UnityEngine.Object.Destroy(fill.Mesh);
            }
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _root = null;
            _material = null;
            _lines.Clear();
            _fills.Clear();
            _linesUsed = 0;
            _fillsUsed = 0;
        }

        /// <summary>A line through world points, at the heights given.</summary>
        public void Add(List<Vector3> points, Color color, float width)
        {
            LineRenderer line = NextLine();
            line.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++) line.SetPosition(i, points[i]);
            line.startWidth = width;
            line.endWidth = width;
            line.startColor = color;
            line.endColor = color;
        }

        /// <summary>A vertical post from the ground under (x, z) to the height <paramref name="top"/>.
        /// Nothing is drawn where there is no ground under it.</summary>
        public void AddPost(float x, float z, float top, Color color, float width)
        {
            if (!_ground(x, z, out float ground)) return;

            _points.Clear();
            _points.Add(new Vector3(x, ground, z));
            _points.Add(new Vector3(x, top, z));
            Add(_points, color, width);
        }

        /// <summary>A line along a path, each point on the ground under it.</summary>
        /// <returns>False, with nothing drawn, where a point has no ground under it.</returns>
        public bool AddPathOnGround(IReadOnlyList<(float X, float Z)> path, Color color, float width)
        {
            if (!OnGround(path, _points)) return false;
            Add(_points, color, width);
            return true;
        }

        /// <summary>A filled band between two paths of the same length, each point on the ground.</summary>
        /// <returns>False, with nothing drawn, where a point has no ground under it.</returns>
        public bool AddFillOnGround(
            IReadOnlyList<(float X, float Z)> inner, IReadOnlyList<(float X, float Z)> outer, Color color)
        {
            if (inner.Count != outer.Count)
                throw new ArgumentException($"The paths differ in length: {inner.Count} and {outer.Count}.", nameof(outer));
            if (!OnGround(inner, _points) || !OnGround(outer, _outerPoints)) return false;

            // Inner point i is vertex 2i and outer point i is vertex 2i + 1, so each step along the
            // paths is a quad of two triangles.
            int count = inner.Count;
            var vertices = new Il2CppStructArray<Vector3>(2 * count);
            var colors = new Il2CppStructArray<Color>(2 * count);
            for (int i = 0; i < count; i++)
            {
                vertices[2 * i] = _points[i];
                vertices[2 * i + 1] = _outerPoints[i];
                colors[2 * i] = color;
                colors[2 * i + 1] = color;
            }
            var triangles = new Il2CppStructArray<int>(6 * Math.Max(0, count - 1));
            for (int i = 0; i + 1 < count; i++)
            {
                int at = 6 * i, v = 2 * i;
                triangles[at] = v;
                triangles[at + 1] = v + 2;
                triangles[at + 2] = v + 1;
                triangles[at + 3] = v + 1;
                triangles[at + 4] = v + 2;
                triangles[at + 5] = v + 3;
            }

            Fill fill = NextFill();
            fill.Mesh.Clear();
            fill.Mesh.vertices = vertices;
            fill.Mesh.colors = colors;
            fill.Mesh.triangles = triangles;
            fill.Mesh.RecalculateBounds();
            return true;
        }

        /// <summary>An oval's outline, pushed <paramref name="outward"/> metres out, on the ground.</summary>
        /// <returns>False, with nothing drawn, where a point has no ground under it.</returns>
        public bool AddOvalOnGround(GroundOval oval, float outward, Color color, float width)
        {
            int segments = oval.Segments(outward);
            _points.Clear();
            // The last point is a full turn round, back at the first, which closes the outline.
            for (int i = 0; i <= segments; i++)
            {
                (float x, float z) = oval.Point(i * 2f * Mathf.PI / segments, outward);
                if (!_ground(x, z, out float height)) return false;
                _points.Add(new Vector3(x, height + Lift, z));
            }
            Add(_points, color, width);
            return true;
        }

        /// <summary>Fills <paramref name="points"/> with the path on the ground; false where a point has none.</summary>
        private bool OnGround(IReadOnlyList<(float X, float Z)> path, List<Vector3> points)
        {
            points.Clear();
            for (int i = 0; i < path.Count; i++)
            {
                (float x, float z) = path[i];
                if (!_ground(x, z, out float height)) return false;
                points.Add(new Vector3(x, height + Lift, z));
            }
            return true;
        }

        private LineRenderer NextLine()
        {
            if (_linesUsed == _lines.Count)
            {
                LineRenderer line = NewChild("Line").AddComponent<LineRenderer>();
                line.material = _material;
                line.useWorldSpace = true;
                _lines.Add(line);
            }
            LineRenderer next = _lines[_linesUsed++];
            next.enabled = true;
            return next;
        }

        private Fill NextFill()
        {
            if (_fillsUsed == _fills.Count)
            {
                GameObject child = NewChild("Fill");
                var mesh = new Mesh { name = _name + "_Fill", hideFlags = HideFlags.HideAndDontSave };
                child.AddComponent<MeshFilter>().mesh = mesh;
                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                renderer.material = _material;
                _fills.Add(new Fill { Renderer = renderer, Mesh = mesh });
            }
            Fill next = _fills[_fillsUsed++];
            next.Renderer.enabled = true;
            return next;
        }

        /// <summary>A new object under the root, making the root and the shared material first if need be.</summary>
        private GameObject NewChild(string part)
        {
            if (_root == null)
            {
                // The root stays at the origin, so the children's meshes are in world space.
                _root = new GameObject(_name) { hideFlags = HideFlags.HideAndDontSave };
                // Sprites/Default takes its colour from each line's or vertex's colour.
                _material = new Material(Shader.Find(ShaderName)) { hideFlags = HideFlags.HideAndDontSave };
            }
            var child = new GameObject(_name + "_" + part) { hideFlags = HideFlags.HideAndDontSave };
            child.transform.SetParent(_root.transform, false);
            return child;
        }
    }
}
