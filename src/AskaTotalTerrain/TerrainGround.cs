using System.Collections.Generic;
using AskaShared.Game;
using AskaTotalTerrain.Core;
using SSSGame;
using UnityEngine;

namespace AskaTotalTerrain;

/// <summary>
/// Ground height from the active terrain tiles under (x, z); a query is answered by the first tile
/// whose bounds contain the point.
/// </summary>
internal sealed class TerrainGround : IGroundHeightReader
{
    internal static readonly TerrainGround Instance = new();
    internal static readonly GroundHeightSource Height = new(Instance.TryGroundHeight);

    private static readonly List<Tile> Tiles = new(16);
    private static readonly Il2CppSystem.Collections.Generic.List<Terrain> Active = new();
    /// <summary>
    /// This starts far in the past, so the first Refresh reads the terrains at once.
    /// </summary>
    private static float _acquiredAt = -999f;
    private const float ReacquireSeconds = 1f;

    private struct Tile
    {
        internal Terrain Terrain;
        internal Vector3 Origin;
        internal Vector3 Size;
    }

    /// <summary>Reads the active terrains at most once a second and keeps their bounds.</summary>
    internal void Refresh()
    {
        // The tiles are read again only when more than a second has passed since the last read.
        if (Time.unscaledTime - _acquiredAt <= ReacquireSeconds) return;
        _acquiredAt = Time.unscaledTime;
        Tiles.Clear();
        // The reused list is cleared before GetActiveTerrains fills it, so no terrain from an
        // earlier read lingers.
        Active.Clear();
        Terrain.GetActiveTerrains(Active);
        for (var i = 0; i < Active.Count; i++)
        {
            var terrain = Active[i];
            if (terrain == null || terrain.terrainData == null) continue;
            Tiles.Add(new Tile { Terrain = terrain, Origin = terrain.transform.position, Size = terrain.terrainData.size });
        }
    }

    public bool TryGroundHeight(float x, float z, out float height)
    {
        height = 0f;
        // Until Refresh has run the list is empty, and every query returns false.
        for (var i = 0; i < Tiles.Count; i++)
        {
            var tile = Tiles[i];
            // The bounds include both edges, so a point on a shared edge is answered by whichever
            // tile comes first.
            if (tile.Terrain == null || x < tile.Origin.x || x > tile.Origin.x + tile.Size.x) continue;
            if (z < tile.Origin.z || z > tile.Origin.z + tile.Size.z) continue;
            // SampleHeight returns height relative to the terrain, so the tile's y is added. For
            // example, a tile at y = -50 that samples 62 gives 12.
            height = tile.Terrain.SampleHeight(new Vector3(x, tile.Origin.y, z)) + tile.Origin.y;
            return true;
        }
        // A point outside every tile returns false, with height 0.
        return false;
    }
}
