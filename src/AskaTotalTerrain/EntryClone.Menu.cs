namespace AskaTotalTerrain
{
    using System;
    using SandSailorStudio.Inventory;
    using SandSailorStudio.UI;
    using SSSGame;

    // The build menu's side of an entry: which template is its clone, where the clone is listed, and the
    // other entries stacked under the head while the head is set up.
    internal sealed partial class EntryClone
    {
        /// <summary>
        /// True only for this entry's own injected clone, matched by its native pointer; false for null.
        /// </summary>
        internal bool Is(StructureTemplate? template)
        {
            return template != null && template.Pointer == _clonePointer;
        }

        // Lists the clone right after the head's source, once per world and only once the clone exists. A
        // tab without that item is left as it is and tried again on its next opening.
        private void AppendToTab(TabButton button)
        {
            if (_tabListed || _clone == null) { return; }
            Il2CppSystem.Collections.Generic.List<ItemInfo> items = button.items;
            int beside = IndexOfId(items, ListedBesideId);
            if (beside < 0) { return; }

            items.Insert(beside + 1, _clone);
            _tabListed = true;
        }

        /// <summary>
        /// While the head's clone is set up, the other entries' clones are its upgrades, so the menu shows
        /// them stacked under it. AfterSetupNode takes them off again.
        /// </summary>
        public static void BeforeSetupNode(NodeTemplate nodeTemplate)
        {
            try
            {
                EntryClone head = _entries[0];
                if (!head.Is(nodeTemplate.TryCast<StructureTemplate>())) { return; }

                // Noted before the first add, so the finalizer takes off whatever was added even if an
                // add throws.
                _stackedOn = head;
                Il2CppSystem.Collections.Generic.List<NodeTemplate> upgrades = ((StructureTemplate)head._clone!).structureUpgrades;
                for (int i = 1; i < _entries.Length; i++)
                {
                    if (_entries[i]._clone != null) { upgrades.Add(_entries[i]._clone); }
                }
            }
            catch (Exception exception)
            {
                LogError($"stack threw={exception.GetType().Name} msg={exception.Message}");
            }
        }
    }
}
