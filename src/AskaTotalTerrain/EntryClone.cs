/*
 * Adds copies of existing items to the game's item database under new ids and makes them usable in
 * a running world. Patch stores the entries and installs Harmony hooks. The database hook injects
 * one clone per entry before the database initializes. The build-tab and inventory hooks give the
 * player one of each clone and its blueprint. The localization hook answers the clones' text keys
 * from mod strings or from the source item's keys. The serialization hook reports each clone's id
 * as its source id. The static page, builder, inventory and per-entry flags belong to one world,
 * and ResetForWorld clears them when that world ends.
 */
namespace AskaTotalTerrain
{
    using System;
    using System.Collections.Generic;
    using HarmonyLib;
    using SandSailorStudio.Inventory;
    using SandSailorStudio.Localization;
    using SandSailorStudio.UI;
    using SSSGame;
    using SSSGame.UI;
    using UnityEngine;
    using Il2CppInterop.Runtime.InteropTypes;

    // Adds a cloned item (a copy of an existing terrain finish with its own id) to the item
    // database, grants it to the player and maps its localization and serialization back to
    // the source item.
    internal sealed partial class EntryClone
    {
        /// <summary>
        /// Prefix written before every log line from this class.
        /// </summary>
        private const string Tag = "[TotalTerrain][entry]";
        internal const string AssetPrefix = "TotalTerrain_";
        /// <summary>
        /// Guards against re-entry, because Grant reads the item collection through
        /// GetItemCollection, whose patched postfix would otherwise call Grant again.
        /// </summary>
        private static bool _granting;
        /// <summary>
        /// Real-time deadline set by BeforeTabInit. It starts at zero, so AfterGetItemCollection
        /// grants nothing until a build tab has been initialised, and only for five seconds after
        /// each initialisation.
        /// </summary>
        private static float _grantWindowUntil;
        private static BuildItemsTabPage? _lastPage;
        private static PlayerBuilder? _builder;
        private static PlayerInventory? _inventory;

        /// <summary>
        /// The fields from here to _instantiate are fixed at construction and describe one clone:
        /// its source item, its new name and id, its text keys, and optional embedded picture
        /// files.
        /// </summary>
        private readonly string _sourceAssetName;
        private readonly int _sourceId;
        private readonly string _sourceKeyName;
        private readonly string _cloneAssetName;
        private readonly int _cloneId;
        private readonly string _nameKey;
        private readonly string _descriptionKey;
        private readonly string? _iconFile;
        private readonly string? _previewFile;
        private readonly Func<ItemInfo, NodeTemplate> _instantiate;

        /// <summary>
        /// Set by Inject once the clone is in the database; it stays null if injection fails.
        /// </summary>
        private NodeTemplate? _clone;
        private nint _clonePointer;
        private bool _granted;
        private bool _tabListed;
        /// <summary>
        /// The first entry passed to Patch, set for every later entry; it stays null for the first
        /// entry itself.
        /// </summary>
        private EntryClone? _head;
        private const float GrantWindowSeconds = 5f;
        /// <summary>
        /// The entry whose clone has the later entries' clones in its structureUpgrades during a
        /// _SetupNodeTemplate call. AfterSetupNode removes them and clears this field.
        /// </summary>
        private static EntryClone? _stackedOn;

        private static EntryClone[] _entries = Array.Empty<EntryClone>();
        private static readonly HashSet<string> LoggedErrors = new();

        /// <summary>
        /// Later entries report the first entry's source id and the first entry reports its own, so
        /// all clones share one id.
        /// </summary>
        private int ListedBesideId => _head == null ? _sourceId : _head._sourceId;

        internal EntryClone(
            string sourceAssetName, int sourceId, string cloneAssetName, int cloneId,
            string nameKey, string descriptionKey,
            string? iconFile, string? previewFile,
            Func<ItemInfo, NodeTemplate> instantiate)
        {
            _sourceAssetName = sourceAssetName;
            _sourceId = sourceId;
            // For example, a source named "Item_Wall" gives the key name "Wall". A source name
            // shorter than "Item_" makes Substring throw.
            _sourceKeyName = sourceAssetName.Substring("Item_".Length);
            _cloneAssetName = cloneAssetName;
            _cloneId = cloneId;
            _nameKey = nameKey;
            _descriptionKey = descriptionKey;
            _iconFile = iconFile;
            _previewFile = previewFile;
            _instantiate = instantiate;
        }

        /// <summary>
        /// Linear search over the entries. It returns null for an unknown id or for a clone not yet
        /// injected.
        /// </summary>
        internal static StructureTemplate? CloneWithId(int id)
        {
            foreach (var entry in _entries)
            {
                if (entry._cloneId == id) { return (StructureTemplate?)entry._clone; }
            }

            return null;
        }

        // The session objects die with the world.
        internal static void ResetForWorld()
        {
            _builder = null;
            _inventory = null;
            _lastPage = null;
            foreach (var entry in _entries)
            {
                entry._granted = false;
                entry._tabListed = false;
            }
        }

        internal static void Patch(Harmony harmony, params EntryClone[] entries)
        {
            _entries = entries;
            // Entry order matters, because the first entry becomes the head of all the others.
            for (int i = 1; i < entries.Length; i++) { entries[i]._head = entries[0]; }
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(ItemInfoDatabase), "Initialize", Type.EmptyTypes),
                prefix: Hook(nameof(BeforeDatabaseInitialize)));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(BuildItemsTabPage), "Init", [typeof(TabButton)]),
                prefix: Hook(nameof(BeforeTabInit)));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(BuildItemsTabPage), "Show", [typeof(bool), typeof(TabButton)]),
                postfix: Hook(nameof(AfterTabShow)));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(BuildItemsTabPage), "_SetupNodeTemplate", [typeof(NodeTemplate)]),
                prefix: Hook(nameof(BeforeSetupNode)),
                finalizer: Hook(nameof(AfterSetupNode)));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(InventoryComponent), "GetItemCollection", Type.EmptyTypes),
                postfix: Hook(nameof(AfterGetItemCollection)));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(LocalizationManager), "Loc", [typeof(string), typeof(bool)]),
                postfix: Hook(nameof(AfterLoc)));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(StructureSerializableFactory), "_GetType", [typeof(Structure)]),
                postfix: Hook(nameof(AfterGetType)));
        }

        /// <summary>
        /// Runs before the game initializes its database, so the clones are already in the list. A
        /// failure in one entry is logged and does not stop the remaining entries.
        /// </summary>
        public static void BeforeDatabaseInitialize(ItemInfoDatabase __instance)
        {
            foreach (var entry in _entries)
            {
                try { entry.Inject(__instance.CompleteItemInfoList.itemInfoList); }
                catch (Exception exception) { LogError($"database entry={entry._cloneAssetName} threw={exception.GetType().Name} msg={exception.Message}"); }
            }
        }

        private void Inject(Il2CppSystem.Collections.Generic.List<ItemInfo> list)
        {
            // An id that is already present means the clone was injected earlier, or another item
            // holds that id. Either way nothing is added, so repeated initialisation cannot
            // duplicate the clone.
            int cloneIndex = IndexOfId(list, _cloneId);
            if (cloneIndex >= 0)
            {
                ItemInfo? present = list[cloneIndex];
                if (present.name != _cloneAssetName)
                {
                    LogError($"id {_cloneId} is taken by {present.name}; {_cloneAssetName} is not added");
                }
                return;
            }

            NodeTemplate clone = _instantiate(FindSource(list));
            clone.name = _cloneAssetName;
            clone.id = _cloneId;
            // The count taken before Add is the position the clone ends up at. A list of 300 items
            // puts the clone at index 300.
            clone.databaseIndex = (ushort)list.Count;
            // The name comes straight from the mod's strings instead of through the game's
            // localization lookup.
            clone.Localized = false;
            clone.localizedName = AskaShared.Game.ModStrings.Get(_nameKey);
            clone.showUnlockNotification = false;
            SetPictures(clone);

            list.Add(clone);
            _clone = clone;
            _clonePointer = clone.Pointer;
            Log($"injected entry={_cloneAssetName} id={_cloneId} sourceId={_sourceId}");
        }

        /// <summary>
        /// A null file name keeps the picture copied from the source. A load failure is logged and
        /// leaves the source's pictures in place.
        /// </summary>
        private void SetPictures(NodeTemplate clone)
        {
            try
            {
                Sprite? icon = _iconFile is null ? clone.icon : EmbeddedSprite.Load(_iconFile);
                Sprite? preview = _previewFile is null ? clone.previewImage : EmbeddedSprite.Load(_previewFile);
                clone.icon = icon;
                clone.previewImage = preview;
            }
            catch (Exception exception)
            {
                LogError($"pictures entry={_cloneAssetName} icon={_iconFile} preview={_previewFile} threw={exception.GetType().Name} msg={exception.Message}");
            }
        }

        /// <summary>
        /// Opens the grant window, then gives each entry its item if not yet granted and adds it to
        /// the tab.
        /// </summary>
        public static void BeforeTabInit(BuildItemsTabPage __instance, TabButton button)
        {
            try
            {
                _lastPage = __instance;
                _grantWindowUntil = Time.realtimeSinceStartup + GrantWindowSeconds;
                foreach (var entry in _entries)
                {
                    // Failed grants leave _granted false, so this hook, AfterTabShow and
                    // AfterGetItemCollection keep retrying.
                    if (!entry._granted) { entry.Grant(ResolveItemCollection()); }
                    entry.AppendToTab(button);
                }
            }
            catch (Exception exception)
            {
                LogError($"tab-init threw={exception.GetType().Name} msg={exception.Message}");
            }
        }

        /// <summary>
        /// The page is recorded even when it is being hidden, but entries are added and granted
        /// only when it is shown.
        /// </summary>
        public static void AfterTabShow(BuildItemsTabPage __instance, bool value, TabButton button)
        {
            try
            {
                _lastPage = __instance;
                if (!value) { return; }
                foreach (var entry in _entries)
                {
                    entry.AppendToTab(button);
                    if (!entry._granted) { entry.Grant(ResolveItemCollection()); }
                }
            }
            catch (Exception exception)
            {
                LogError($"tab-show threw={exception.GetType().Name} msg={exception.Message}");
            }
        }

        public static void AfterGetItemCollection(ItemCollection? __result)
        {
            if (__result is null || Time.realtimeSinceStartup > _grantWindowUntil) { return; }
            foreach (var entry in _entries)
            {
                if (!entry._granted) { entry.Grant(__result); }
            }
        }

        /// <summary>
        /// As a finalizer it runs even when _SetupNodeTemplate throws. Passing __exception back
        /// unchanged leaves the game's error handling as it was, while the later entries' clones
        /// are still removed from the head's upgrade list.
        /// </summary>
        public static Exception? AfterSetupNode(Exception? __exception)
        {
            if (_stackedOn == null) { return __exception; }
            try
            {
                for (int i = 1; i < _entries.Length; i++)
                {
                    if (_entries[i]._clone != null)
                    {
                        ((StructureTemplate)_stackedOn._clone!).structureUpgrades.Remove(_entries[i]._clone);
                    }
                }
            }
            catch (Exception exception)
            {
                LogError($"unstack threw={exception.GetType().Name} msg={exception.Message}");
            }
            finally
            {
                // Cleared in finally, so a failed removal does not make the next call repeat it.
                _stackedOn = null;
            }

            return __exception;
        }

        /// <summary>
        /// Adds one clone item if the collection has none and adds the blueprint if it is not
        /// known. _granted becomes true only when a fresh read of the inventory confirms both, so a
        /// partial grant is retried later.
        /// </summary>
        private void Grant(ItemCollection? collection)
        {
            if (_granted || _granting || collection is null || _clone == null) { return; }
            _granting = true;
            try
            {
                if (_builder == null) { _builder = UnityEngine.Object.FindObjectOfType<PlayerBuilder>(); }
                ItemInfoList? blueprints = _builder != null ? _builder.knownBlueprints : null;
                Il2CppSystem.Collections.Generic.List<ItemInfo>? known = blueprints != null ? blueprints.itemInfoList : null;
                // With no player builder or blueprint list yet, it returns without granting and
                // leaves the next hook to retry.
                if (known is null) { return; }

                if (collection.GetFirstItem(_clone) is null) { collection.AddItems(_clone, 1); }
                if (!blueprints!.Check(_clone)) { known.Add(_clone); }

                ItemCollection? resolved = ResolveItemCollection();
                _granted = resolved is not null && resolved.GetFirstItem(_clone) is not null && blueprints.Check(_clone);
                if (_granted) { Log("granted entry=" + _cloneAssetName); }
            }
            catch (Exception exception)
            {
                LogError($"grant threw={exception.GetType().Name} msg={exception.Message}");
            }
            finally
            {
                _granting = false;
            }
        }

        /// <summary>
        /// Keys without the mod prefix leave quickly. Only the first entry whose clone name appears
        /// in the key handles it. With a clone named "TotalTerrain_Wall" whose source key name is
        /// "Wall", the key "TotalTerrain_Wall_lore" is looked up as "Wall_lore", then a space and
        /// the mod description are added.
        /// </summary>
        public static void AfterLoc(LocalizationManager __instance, string? key, bool fromFallbackLanguage, ref string __result)
        {
            if (key == null || key.IndexOf(AssetPrefix, StringComparison.Ordinal) < 0) { return; }
            foreach (var entry in _entries)
            {
                if (key.IndexOf(entry._cloneAssetName, StringComparison.Ordinal) < 0) { continue; }
                if (key.EndsWith("_name", StringComparison.OrdinalIgnoreCase))
                {
                    __result = AskaShared.Game.ModStrings.Get(entry._nameKey);
                    return;
                }

                // The rewritten key no longer contains the clone name, so the nested Loc call
                // returns before this postfix changes anything.
                __result = __instance.Loc(key.Replace(entry._cloneAssetName, entry._sourceKeyName), fromFallbackLanguage);
                if (key.EndsWith("_lore", StringComparison.OrdinalIgnoreCase))
                {
                    __result = __result + " " + AskaShared.Game.ModStrings.Get(entry._descriptionKey);
                }
                return;
            }
        }

        /// <summary>
        /// The serializer type of a clone structure is reported as its source's, so saves record
        /// and restore clones through the source item's serializer.
        /// </summary>
        public static void AfterGetType(ref int __result)
        {
            foreach (var entry in _entries)
            {
                if (__result == entry._cloneId)
                {
                    __result = entry._sourceId;
                    return;
                }
            }
        }

        /// <summary>
        /// Prefers the inventory of the last build page seen, and falls back to a scene search
        /// whose result is cached until ResetForWorld.
        /// </summary>
        private static ItemCollection? ResolveItemCollection()
        {
            PlayerInventory? inventory = _lastPage != null ? _lastPage._pi : null;
            if (inventory == null)
            {
                if (_inventory == null) { _inventory = UnityEngine.Object.FindObjectOfType<PlayerInventory>(); }
                inventory = _inventory;
            }

            return inventory != null ? inventory.GetItemCollection() : null;
        }

        /// <summary>
        /// Matches by asset name, then checks the id. A wrong id or a missing item throws, and
        /// BeforeDatabaseInitialize catches and logs it.
        /// </summary>
        private ItemInfo FindSource(Il2CppSystem.Collections.Generic.List<ItemInfo> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                ItemInfo item = list[i];
                if (item == null || item.name != _sourceAssetName) { continue; }
                if (item.id != _sourceId)
                {
                    throw new InvalidOperationException($"{_sourceAssetName} has id {item.id}, expected {_sourceId}.");
                }
                return item;
            }

            throw new InvalidOperationException(_sourceAssetName + " is not in the item database.");
        }

        /// <summary>
        /// Null entries are skipped, and -1 means no item has the id.
        /// </summary>
        private static int IndexOfId(Il2CppSystem.Collections.Generic.List<ItemInfo> list, int id)
        {
            for (int i = 0; i < list.Count; i++)
            {
                ItemInfo item = list[i];
                if (item != null && item.id == id) { return i; }
            }

            return -1;
        }

        /// <summary>
        /// Resolves one of this class's own hook methods by name for Harmony.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(AccessTools.DeclaredMethod(typeof(EntryClone), name));
        }

        private static void Log(string message)
        {
            Plugin.Log.LogInfo($"{Tag} {message}");
        }

        /// <summary>
        /// Each distinct message is logged once, so hooks that fail on every call do not flood the
        /// log. The set grows by one for each new message.
        /// </summary>
        private static void LogError(string message)
        {
            if (LoggedErrors.Add(message))
            {
                Plugin.Log.LogError($"{Tag} {message}");
            }
        }
    }
}
