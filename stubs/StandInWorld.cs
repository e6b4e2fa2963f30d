// Stand-in for the game's world as a save loads it: the "StreamingWorld" scene with a terrain from a height
// function, the item database, the text table, the managers, the local player with its tools, a settlement;
// a save of its structures, and the same structures coming back when that save is loaded again.
using System;
using System.Collections.Generic;
using System.Linq;
using SandSailorStudio;
using SandSailorStudio.Inventory;
using SandSailorStudio.Localization;
using SandSailorStudio.Storage;
using SandSailorStudio.TerrainTools;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.Controllers;
using SSSGame.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    /// <summary>A structure as a save holds it: the id it was saved under and how it stood.</summary>
    public sealed record SavedStructure(int Id, Vector3 Position, float Yaw, Vector3Int GridSize, float TileSize, Vector3[] Points);

    public sealed class GameWorld
    {
        public const int LevelFieldId = 12664862;
        public const int PathMakerId = 12664876;
        public const float TerrainSide = 200f;

        /// <summary>Seconds after the world shows before a save's structures are back in the settlement.</summary>
        public const float SettlementFillSeconds = 2f;

        /// <summary>Seconds the clock moves on while a world loads.</summary>
        public const float LoadingSeconds = 3f;

        public ItemInfoDatabase Database;
        public LocalizationManager Localization;
        public StorageManager Storage;
        public Settlement Settlement;
        public StructureSerializableFactory Serializer;
        public PlayerManager Players;
        public PlayerCharacter Player;
        public PlayerBuilder Builder;
        public PlayerInventory Inventory;
        public BuildItemsTabPage BuildPage;
        public TabButton BuildTab;
        public InteractionWidget Prompts;
        public Terrain Terrain;

        /// <summary>Unloads any world, then loads a save: its scene, its items, its session and its structures,
        /// and spawns the local player.</summary>
        public static GameWorld Load(string session, Func<float, float, float> height, IReadOnlyList<SavedStructure> save = null,
            Language language = Language.English)
        {
            // A single-mode scene load in Unity unloads the old scene's objects by itself, but
            // here every root GameObject is destroyed by hand before the new world is built.
            foreach (var root in UnityEngine.Object.All.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
                UnityEngine.Object.Destroy(root);
            GameManagers.Managers.Clear();
            InputManager.controls = null;

            // Unity's Time.time is read-only and advances only as frames run, but here the load
            // pushes the clock forward by LoadingSeconds by hand; SettlementFill.Begin is called
            // after this step, so its due time counts from the advanced value.
            Time.time += LoadingSeconds;
            var world = new GameWorld();
            world.MakeTerrain(height);
            var managers = new GameObject("Managers");
            world.Database = managers.AddComponent<ItemInfoDatabase>();
            world.Database.CompleteItemInfoList = Items();
            world.Localization = managers.AddComponent<LocalizationManager>();
            world.Localization.SystemLanguage = language;
            LocalizationManager.Instance = world.Localization;
            foreach (var (key, text) in Texts) world.Localization.Table[key] = text;
            world.Storage = managers.AddComponent<StorageManager>();
            world.Storage.ActiveSessionID = session;
            managers.AddComponent<TerrainSurfaceManager>();
            world.Serializer = managers.AddComponent<StructureSerializableFactory>();
            world.Players = managers.AddComponent<PlayerManager>();
            GameManagers.Managers.Add(world.Players);
            world.Settlement = new GameObject("Settlement").AddComponent<Settlement>();

            world.Database.Initialize();
            if (save != null) managers.AddComponent<SettlementFill>().Begin(world, save);
            // Unity raises sceneLoaded by itself when a scene finishes loading, but here it is
            // raised by hand. It comes after the managers and settlement exist and before Spawn
            // adds the player, so any listener runs with no local player yet.
            SceneManager.RaiseSceneLoaded("StreamingWorld", LoadSceneMode.Single);
            world.Spawn();
            return world;
        }

        private static readonly (string, string)[] Texts =
        {
            ("Structures_TerrainLevelField_name", "Level Field"),
            ("Structures_TerrainLevelField_lore", "Flattens the ground to one height."),
            ("Structures_TerrainSplineLevel_name", "Path Maker"),
            ("Structures_TerrainSplineLevel_lore", "Lays a path along its markers."),
            ("Structures_House_name", "House"),
        };

        private static ItemInfoList Items()
        {
            var list = ScriptableObject.CreateInstance<ItemInfoList>();
            Add(list, new ItemInfo { name = "Item_Wood", id = 1001 });
            Add(list, new StructureTemplate { name = "Item_Structures_House", id = 2001 });
            Add(list, new DynamicDimensionTemplate { name = "Item_Structures_TerrainLevelField", id = LevelFieldId, maxNumberOfTiles = 64 });
            Add(list, new SplineStructureTemplate { name = "Item_Structures_TerrainSplineLevel", id = PathMakerId });
            return list;
        }

        private static void Add(ItemInfoList list, ItemInfo item)
        {
            item.databaseIndex = (ushort)list.itemInfoList.Count;
            item.icon = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            list.itemInfoList.Add(item);
        }

        private void MakeTerrain(Func<float, float, float> height)
        {
            var go = new GameObject("Terrain");
            Terrain = go.AddComponent<Terrain>();
            int nodes = (int)(TerrainSide / HeightmapTool.NodeSpacing) + 1;
            var data = new TerrainData(nodes, nodes, HeightmapTool.NodeSpacing, 100f);
            for (int i = 0; i < nodes; i++)
                for (int j = 0; j < nodes; j++)
                    data.Heights[i, j] = height(i * data.Spacing, j * data.Spacing);
            Terrain.terrainData = data;
            Terrain.Activate();
            go.AddComponent<TerrainCollider>();
        }

        private void Spawn()
        {
            InputManager.controls = new Controls();
            var body = new GameObject("Player");
            body.transform.position = new Vector3(TerrainSide / 2f, TerrainSampler.SampleHeight(new Vector3(TerrainSide / 2f, 0f, TerrainSide / 2f)), TerrainSide / 2f);
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.radius = 0.4f;
            capsule.height = 1.8f;
            Player = body.AddComponent<PlayerCharacter>();
            Player._pd = body.AddComponent<PlayerDrive>();
            body.AddComponent<PlayerSurvival>();
            Inventory = body.AddComponent<PlayerInventory>();
            Builder = body.AddComponent<PlayerBuilder>();
            Builder.knownBlueprints = ScriptableObject.CreateInstance<ItemInfoList>();
            foreach (int id in new[] { 2001, LevelFieldId, PathMakerId }) Builder.knownBlueprints.itemInfoList.Add(Database.GetItem(id));
            Builder.splineTool = body.AddComponent<SplinePlacementTool>();
            Builder.splineTool.Builder = Builder;
            Builder.dimensionsTool = body.AddComponent<DynamicDimensionsPlacementTool>();
            Builder.dimensionsTool.Builder = Builder;

            var hud = new GameObject("Hud", true);
            hud.transform.position = new Vector3(960f, 120f, 0f);
            Prompts = hud.AddComponent<InteractionWidget>();
            Builder.Widget = Prompts;
            var menu = new GameObject("BuildMenu", true);
            BuildPage = menu.AddComponent<BuildItemsTabPage>();
            BuildPage._pi = Inventory;
            BuildTab = new GameObject("TerrainTab", true).AddComponent<TabButton>();
            foreach (int id in new[] { 2001, LevelFieldId, PathMakerId }) BuildTab.items.Add(Database.GetItem(id));

            var local = new GameObject("LocalPlayer").AddComponent<Player>();
            local.playerCharacter = Player;
            Players.LocalPlayer = local;
            Players.OnPlayerSpawned.Invoke();
        }

        /// <summary>Each structure of the settlement under the id the game's save asks for.</summary>
        public List<SavedStructure> Save()
        {
            var saved = new List<SavedStructure>();
            var structures = Settlement.GetStructures();
            for (int i = 0; i < structures.Count; i++)
            {
                var structure = structures[i];
                var building = structure.GetComponent<DynamicDimensionBuilding>();
                var layout = structure.GetComponentInChildren<StructureSplineLayout>(true);
                saved.Add(new SavedStructure(Serializer._GetType(structure), structure.transform.position, structure.transform.eulerAngles.y,
                    building != null ? building.GridSize : default, building != null ? building.TileSize : 0f,
                    layout != null ? layout._SplineState_k__BackingField.GetPoints() : null));
            }
            return saved;
        }

        /// <summary>Takes a structure down.</summary>
        public void Remove(Structure structure) => Settlement.Remove(structure);

        public static float GroundAt(float x, float z) => TerrainSampler.SampleHeight(new Vector3(x, 0f, z));

        /// <summary>Brings a save's structures back into the settlement a little after the world shows.</summary>
        private sealed class SettlementFill : MonoBehaviour
        {
            private GameWorld _world;
            private IReadOnlyList<SavedStructure> _save;
            private float _due;

            internal void Begin(GameWorld world, IReadOnlyList<SavedStructure> save)
            {
                _world = world;
                _save = save;
                _due = Time.time + SettlementFillSeconds;
            }

            private void Update()
            {
                if (_save == null || Time.time < _due) return;
                foreach (var saved in _save)
                {
                    var template = _world.Database.GetItem(saved.Id).TryCast<StructureTemplate>();
                    var structure = _world.Settlement.Make(template, saved.Position, saved.Yaw);
                    if (saved.Points != null)
                    {
                        var state = Settlement.AddSpline(structure);
                        foreach (var point in saved.Points) state.AddPoint(point);
                        state.Rebuild();
                    }
                    else if (saved.TileSize > 0f)
                    {
                        Settlement.AddGrid(structure, saved.GridSize, saved.TileSize).OnDynamicBuildingDimensionsChanged(false);
                    }
                }
                _save = null;
            }
        }
    }
}
