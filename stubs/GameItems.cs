// Stand-in for the game (SandSailorStudio.Inventory, SandSailorStudio.Localization, SandSailorStudio.UI,
// SSSGame, SSSGame.UI): items and templates, the item database, inventories, the build tab and the text table.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SandSailorStudio.Inventory;
using SSSGame;
using UnityEngine;

namespace SandSailorStudio.Inventory
{
    public class ItemInfo : ScriptableObject
    {
        public int id;
        public ushort databaseIndex;
        public bool Localized = true;
        public string localizedName;
        public bool showUnlockNotification = true;
        public Sprite icon;
        public Sprite previewImage;

        public ItemInfo() { }
        public ItemInfo(IntPtr pointer) : base(pointer) { }
    }

    public sealed class ItemInfoList : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<ItemInfo> itemInfoList = new();

        public bool Check(ItemInfo item) => item != null && itemInfoList.Contains(item);
    }

    public sealed class Item : Il2CppSystem.Object
    {
        public Item(ItemInfo info, int count)
        {
            Info = info;
            Count = count;
        }

        public ItemInfo Info { get; }
        public int Count { get; internal set; }
    }

    public sealed class ItemCollection : Il2CppSystem.Object
    {
        public readonly List<Item> Items = new();

        public Item GetFirstItem(ItemInfo info) => Items.Find(item => item.Info == info);

        public void AddItems(ItemInfo info, int count)
        {
            var item = GetFirstItem(info);
            if (item != null) item.Count += count; else Items.Add(new Item(info, count));
        }
    }

    public class InventoryComponent : MonoBehaviour
    {
        private readonly ItemCollection _collection = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemCollection GetItemCollection() => _collection;
    }

    /// <summary>The game's items by id, built from the complete list when the world loads.</summary>
    public sealed class ItemInfoDatabase : MonoBehaviour
    {
        private readonly Dictionary<int, ItemInfo> _byId = new();

        public ItemInfoList CompleteItemInfoList;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            _byId.Clear();
            var list = CompleteItemInfoList.itemInfoList;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].databaseIndex != i) throw new InvalidOperationException($"{list[i].name} has database index {list[i].databaseIndex}, not {i}");
                _byId.TryAdd(list[i].id, list[i]);
            }
        }

        public ItemInfo GetItem(int id) => _byId.TryGetValue(id, out var item) ? item : null;
    }
}

namespace SandSailorStudio.Localization
{
    public enum Language { English, French, German, Spanish, Russian, Polish }

    public sealed class LocalizationManager : MonoBehaviour
    {
        public readonly Dictionary<string, string> Table = new();

        public static LocalizationManager Instance { get; internal set; }

        public Language SystemLanguage { get; set; } = Language.English;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Loc(string key, bool fromFallbackLanguage) => Table.TryGetValue(key, out var text) ? text : key;

        /// <summary>The key the game names an item's text by: its asset name without "Item_".</summary>
        public static string KeyOf(ItemInfo item, string suffix) =>
            (item.name.StartsWith("Item_", StringComparison.Ordinal) ? item.name[5..] : item.name) + suffix;
    }
}

namespace SandSailorStudio.UI
{
    /// <summary>A tab of the build menu, with the items it lists.</summary>
    public sealed class TabButton : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ItemInfo> items = new();
    }
}

namespace SSSGame
{
    public class NodeTemplate : ItemInfo
    {
        public NodeTemplate() { }
        public NodeTemplate(IntPtr pointer) : base(pointer) { }
    }

    public class StructureTemplate : NodeTemplate
    {
        /// <summary>The templates the build menu stacks under this one.</summary>
        public Il2CppSystem.Collections.Generic.List<NodeTemplate> structureUpgrades = new();

        public StructureTemplate() { }
        public StructureTemplate(IntPtr pointer) : base(pointer) { }

        public sealed class Options : Il2CppSystem.Object { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdatePreview(StructurePreviewData data, Placement placement) { }
    }

    public sealed class SplineStructureTemplate : StructureTemplate
    {
        public float maxControlPoints = 8f;
        public float maxSegmentLength = 16f;

        public SplineStructureTemplate() { }
        public SplineStructureTemplate(IntPtr pointer) : base(pointer) { }

        /// <summary>Sets the preview's layout to the markers laid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdatePreview(StructurePreviewData data, Placement placement)
        {
            var preview = data.TryCast<SplineStructurePreviewData>();
            var markers = placement.TryCast<PolyLinePlacement>();
            if (preview?.splineLayoutState == null || markers == null) return;
            preview.splineLayoutState.Points.Clear();
            for (int i = 0; i < markers.points.Count; i++) preview.splineLayoutState.Points.Add(markers.GetPosition(i));
        }
    }

    public sealed class DynamicDimensionTemplate : StructureTemplate
    {
        public int maxNumberOfTiles;

        public DynamicDimensionTemplate() { }
        public DynamicDimensionTemplate(IntPtr pointer) : base(pointer) { }
    }

    public sealed class PlayerInventory : SandSailorStudio.Inventory.InventoryComponent { }
}

namespace SSSGame.UI
{
    /// <summary>The build menu's page: opening a tab sets up each node it lists.</summary>
    public sealed class BuildItemsTabPage : MonoBehaviour
    {
        public PlayerInventory _pi;

        /// <summary>What the page shows for each node set up: the node and the stack under it.</summary>
        public readonly List<(NodeTemplate Node, NodeTemplate[] Stack)> Shown = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(SandSailorStudio.UI.TabButton button) => Shown.Clear();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(bool value, SandSailorStudio.UI.TabButton button)
        {
            if (!value) return;
            for (int i = 0; i < button.items.Count; i++)
            {
                var node = button.items[i].TryCast<NodeTemplate>();
                if (node != null) _SetupNodeTemplate(node);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _SetupNodeTemplate(NodeTemplate nodeTemplate)
        {
            var stack = new List<NodeTemplate>();
            var upgrades = nodeTemplate.TryCast<StructureTemplate>()?.structureUpgrades;
            for (int i = 0; upgrades != null && i < upgrades.Count; i++) stack.Add(upgrades[i]);
            Shown.Add((nodeTemplate, stack.ToArray()));
        }

        /// <summary>Opens the tab as the game does: Init, then Show.</summary>
        public void Open(SandSailorStudio.UI.TabButton button)
        {
            Init(button);
            Show(true, button);
        }
    }
}
