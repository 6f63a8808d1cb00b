using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace ChestSorter
{
    /// <summary>
    /// Sorts chests on open and after Store Nearby. A chest is only rearranged when it is a placed
    /// piece, its ZDO is owned locally and its inventory matches the ZDO.
    /// </summary>
    public class Plugin : FentetorModule
    {
        private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenChest =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items =
            AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
        private static readonly Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));

        private static ConfigEntry<bool> _onOpen;
        private static ConfigEntry<bool> _afterStore;
        private static ConfigEntry<bool> _merge;
        private static ConfigEntry<Order> _order;

        /// <summary>TypeThenName groups similar items together; Name keeps it plain A-Z.</summary>
        public enum Order
        {
            TypeThenName,
            Name
        }

        private sealed class Slot
        {
            public ItemDrop.ItemData Item;
            public string Name;
            public int Group;
            public int Stack;
        }

        private static BepInEx.Logging.ManualLogSource _log;

        private static Container _pending;
        private static float _pendingUntil;
        private static readonly List<Container> StoreNearbyChests = new List<Container>();

        // Local Craft From Storage's running store operation and the chests it holds, reached by name so that a rename on
        // their side only turns this off rather than breaking it.
        private static PropertyInfo _current;
        private static PropertyInfo _kind;
        private static FieldInfo _holds;
        private static FieldInfo _holdChest;

        private void Awake()
        {
            _log = Logger;

            _onOpen = Config.Bind("General", "Sort when opening", true,
                "A chest is sorted when you open it.");
            _afterStore = Config.Bind("General", "Sort after Store Nearby", true,
                "After the Store Nearby button (Local Craft From Storage), the chests it put items into are sorted.");
            _order = Config.Bind("General", "Sort order", Order.TypeThenName,
                "TypeThenName: grouped by kind (materials, food, meads and potions, fish, ammo, weapons, " +
                "shields, tools, armour, trophies, the rest), A-Z within each group. Name: A-Z only.");
            _merge = Config.Bind("General", "Merge stacks", true,
                "Partial stacks of the same item are merged (3 stacks of 20 wood become one of 60).");

            Harmony harmony = PatchModule(typeof(Plugin));
            PatchStoreNearby(harmony);
        }

        // If the chest cannot be sorted yet when it is shown, the open is remembered and Update retries for a second.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show), typeof(Container), typeof(int))]
        [HarmonyPostfix]
        private static void Opened(Container container)
        {
            if (!_onOpen.Value || container == null)
            {
                return;
            }
            if (TrySort(container))
            {
                return;
            }
            _pending = container;
            // The retry window starts at the game time of the open and lasts one second.
            _pendingUntil = Time.time + 1f;
        }

        private static bool TrySort(Container chest)
        {
            // Nothing is sorted while an item is being dragged.
            if (InventoryGui.instance != null && DragItem(InventoryGui.instance) != null)
            {
                return false;
            }
            if (!Ready(chest, true))
            {
                return false;
            }
            Sort(chest);
            return true;
        }

        private void Update()
        {
            if (_pending == null)
            {
                return;
            }
            // A pending sort is dropped after its one-second window, when the inventory window is
            // gone, or when a different chest is now open.
            if (Time.time > _pendingUntil || InventoryGui.instance == null || OpenChest(InventoryGui.instance) != _pending)
            {
                _pending = null;
                return;
            }
            if (TrySort(_pending))
            {
                _pending = null;
            }
        }

        // Before Store Nearby finishes, the chests its deposit holds are collected so they can be sorted afterwards.
        private static void BeforeFinish()
        {
            // The list is cleared before anything else, so chests from an earlier run are never
            // sorted by a later Finish.
            StoreNearbyChests.Clear();
            if (!_afterStore.Value)
            {
                return;
            }
            try
            {
                object op = _current.GetValue(null);
                // Only deposit operations are followed. Other kinds leave the list empty, so
                // AfterFinish does nothing.
                if (op == null || _kind.GetValue(op)?.ToString() != "Deposit")
                {
                    return;
                }
                if (!(_holds.GetValue(op) is IEnumerable holds))
                {
                    return;
                }
                foreach (object hold in holds)
                {
                    Container chest = _holdChest.GetValue(hold) as Container;
                    if (chest != null)
                    {
                        StoreNearbyChests.Add(chest);
                    }
                }
            }
            catch (Exception e)
            {
                // A reflection failure only skips the sort after Store Nearby. The exception is
                // not passed on, so Finish itself still runs.
                _log?.LogWarning("Sort after Store Nearby: " + e.Message);
            }
        }

        private static void AfterFinish()
        {
            foreach (Container chest in StoreNearbyChests)
            {
                // Chests gathered before Finish are checked again here, because ownership, use or
                // contents may have changed while it ran.
                if (chest != null && Ready(chest, false))
                {
                    Sort(chest);
                }
            }
            StoreNearbyChests.Clear();
        }

        // A chest is sorted only if it is a placed structure the local player owns, is not open by someone else (when the caller
        // cares), and its contents agree with what its ZDO holds.
        private static bool Ready(Container chest, bool openByMe)
        {
            if (chest == null || chest.GetInventory() == null)
            {
                return false;
            }
            // The Piece is looked up through the parents, so a container on a child object of a
            // built piece still qualifies.
            Piece piece = chest.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }
            ZNetView view = ChestView(chest);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }
            // When the player opens the chest it is in use by that player, so the in-use check
            // applies only to chests sorted after Store Nearby.
            if (!openByMe && chest.IsInUse())
            {
                return false;
            }
            return ContentsCurrent(chest, view.GetZDO());
        }

        private static bool ContentsCurrent(Container chest, ZDO zdo)
        {
            // The inventory is serialised and compared byte for byte with the ZDO's item data. Any
            // difference means the local copy is not yet current, so sorting waits. With no stored
            // data, only an empty inventory counts as current.
            byte[] stored = zdo.GetByteArray(ZDOVars.s_items, null);
            if (stored == null)
            {
                // With no stored item data, only an empty inventory is treated as matching.
                return chest.GetInventory().NrOfItems() == 0;
            }
            var package = new ZPackage();
            chest.GetInventory().Save(package);
            byte[] held = package.GetArray();
            if (held.Length != stored.Length)
            {
                return false;
            }
            for (int i = 0; i < held.Length; i++)
            {
                if (held[i] != stored[i])
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool Sort(Container chest)
        {
            try
            {
                // Any exception while sorting is logged and reported as not sorted, so one chest's
                // failure does not stop the caller.
                return SortInventory(chest.GetInventory());
            }
            catch (Exception e)
            {
                _log?.LogWarning("Could not sort " + chest.name + ": " + e.Message);
                return false;
            }
        }

        internal static bool SortInventory(Inventory inv)
        {
            List<ItemDrop.ItemData> items = Items(inv);
            // An empty or missing item list is reported as unchanged.
            if (items == null || items.Count == 0)
            {
                return false;
            }

            // Slots that StoreRules protects are left where they are and sorted around.
            Func<int, int, bool> isProtected = StoreRules.ProtectedSlots(inv);
            int width = inv.GetWidth();
            int height = inv.GetHeight();

            // Stack sizes are worked on in a copy so a failed pass leaves the chest untouched.
            var copies = items.Where(i => i != null && (isProtected == null || !isProtected(i.m_gridPos.x, i.m_gridPos.y))).ToList();
            var stacks = new Dictionary<ItemDrop.ItemData, int>();
            foreach (ItemDrop.ItemData copy in copies)
            {
                stacks[copy] = copy.m_stack;
            }

            var gone = new List<ItemDrop.ItemData>();
            if (_merge.Value)
            {
                Merge(copies, stacks, gone);
            }

            var working = copies.Where(i => !gone.Contains(i))
                .Select(i => new Slot
                {
                    Item = i,
                    Name = Localization.instance != null ? Localization.instance.Localize(i.m_shared.m_name) : i.m_shared.m_name,
                    Group = _order.Value == Order.TypeThenName ? GroupOf(i) : 0,
                    Stack = stacks[i]
                })
                .ToList();
            working.Sort(Compare);

            // Free cells in reading order, skipping protected ones.
            var positions = new List<Vector2i>();
            // Cells are collected only until there is one per item. For example, 5 items in an
            // 8-wide chest use (0,0) to (4,0).
            for (int y = 0; y < height && positions.Count < working.Count; y++)
            {
                for (int x = 0; x < width && positions.Count < working.Count; x++)
                {
                    if (isProtected == null || !isProtected(x, y))
                    {
                        positions.Add(new Vector2i(x, y));
                    }
                }
            }
            // If the unprotected cells cannot hold every remaining item, the chest is left
            // unsorted rather than partly moved.
            if (positions.Count < working.Count)
            {
                return false;
            }

            // Nothing is written and Changed is not raised when no stack was merged and every item
            // already sits in its target cell. This keeps an already sorted chest from being
            // re-saved on every open.
            bool changed = gone.Count > 0 || stacks.Any(p => p.Key.m_stack != p.Value);
            for (int i = 0; i < working.Count && !changed; i++)
            {
                if (working[i].Item.m_gridPos.x != positions[i].x ||
                    working[i].Item.m_gridPos.y != positions[i].y)
                {
                    changed = true;
                }
            }
            if (!changed)
            {
                return false;
            }

            // Stack sizes are written first, then positions, and only then are emptied stacks
            // removed from the list. Nothing is touched until all checks above have passed, so an
            // early return leaves the chest as it was.
            foreach (var pair in stacks)
            {
                pair.Key.m_stack = pair.Value;
            }
            for (int i = 0; i < working.Count; i++)
            {
                working[i].Item.m_gridPos = positions[i];
            }
            foreach (ItemDrop.ItemData item in gone)
            {
                items.Remove(item);
            }
            Changed(inv, false, false);
            return true;
        }

        // Moves items into earlier compatible stacks till one is full.
        private static void Merge(List<ItemDrop.ItemData> items, Dictionary<ItemDrop.ItemData, int> stacks,
            List<ItemDrop.ItemData> gone)
        {
            for (int a = 0; a < items.Count; a++)
            {
                ItemDrop.ItemData first = items[a];
                int max = first.m_shared.m_maxStackSize;
                // Unstackable items are skipped, and so are stacks already emptied into an earlier
                // one.
                if (max <= 1 || gone.Contains(first))
                {
                    continue;
                }
                // Scanning stops as soon as the earlier stack is full, so later stacks are filled
                // only from items after them.
                for (int b = a + 1; b < items.Count && stacks[first] < max; b++)
                {
                    ItemDrop.ItemData second = items[b];
                    if (gone.Contains(second) || !SameStack(first, second))
                    {
                        continue;
                    }
                    // Only what fits is moved. For example, with a max of 50, a first stack of 30
                    // and a second of 40, 20 are taken, leaving 50 and 20. The second stack
                    // survives and may feed a later stack.
                    int take = Mathf.Min(max - stacks[first], stacks[second]);
                    stacks[first] += take;
                    stacks[second] -= take;
                    // An emptied stack is only marked here and is removed from the inventory list
                    // once the whole pass succeeds.
                    if (stacks[second] <= 0)
                    {
                        gone.Add(second);
                    }
                }
            }
        }

        // Quality, world level, variant and custom data make two otherwise identical items different.
        private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality ||
                a.m_worldLevel != b.m_worldLevel || a.m_variant != b.m_variant)
            {
                return false;
            }
            Dictionary<string, string> da = a.m_customData, db = b.m_customData;
            // A null custom data dictionary counts as empty, so it matches an empty one.
            int countA = da != null ? da.Count : 0, countB = db != null ? db.Count : 0;
            if (countA != countB)
            {
                return false;
            }
            if (countA == 0)
            {
                return true;
            }
            foreach (KeyValuePair<string, string> pair in da)
            {
                if (!db.TryGetValue(pair.Key, out string other) || other != pair.Value)
                {
                    return false;
                }
            }
            return true;
        }

        private static int Compare(Slot a, Slot b)
        {
            int result = a.Group.CompareTo(b.Group);
            if (result != 0)
            {
                return result;
            }
            // Display names are compared case-insensitively in the current culture, so the order
            // follows the player's language.
            result = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            if (result != 0)
            {
                return result;
            }
            // Two items can share the display name, so the rest keeps the order stable.
            result = string.CompareOrdinal(a.Item.m_shared.m_name, b.Item.m_shared.m_name);
            if (result != 0)
            {
                return result;
            }
            // Higher quality comes first. The final tie-break puts larger stacks before smaller
            // ones.
            result = b.Item.m_quality.CompareTo(a.Item.m_quality);
            if (result != 0)
            {
                return result;
            }
            result = a.Item.m_variant.CompareTo(b.Item.m_variant);
            if (result != 0)
            {
                return result;
            }
            return b.Stack.CompareTo(a.Stack);
        }

        private static int GroupOf(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                    return 0;
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Food restores health, stamina or eitr; anything else consumable counts as a mead or potion.
                    return s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f ? 1 : 2;
                case ItemDrop.ItemData.ItemType.Fish:
                    return 3;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 4;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 5;
                case ItemDrop.ItemData.ItemType.Shield:
                    return 6;
                case ItemDrop.ItemData.ItemType.Tool:
                    return 7;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return 8;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return 9;
                default:
                    return 10;
            }
        }

        // Patches Local Craft From Storage's Finish, found by name when that mod is present. If a method or field is missing,
        // a warning is logged and the rest keeps running.
        private void PatchStoreNearby(Harmony harmony)
        {
            Type service = AccessTools.TypeByName("LocalCraftFromStoragePrime.ContainerAccessService");
            Type operation = AccessTools.TypeByName("LocalCraftFromStoragePrime.StorageOperation");
            Type hold = AccessTools.TypeByName("LocalCraftFromStoragePrime.ContainerHold");
            // If the other mod is not loaded, the feature stays off without a warning. The warning
            // below is only for a known mod whose members are missing.
            if (service == null || operation == null || hold == null)
            {
                return;
            }

            _current = AccessTools.Property(service, "Current");
            _kind = AccessTools.Property(operation, "Kind");
            _holds = AccessTools.Field(operation, "Holds");
            _holdChest = AccessTools.Field(hold, "Chest");
            MethodInfo finish = AccessTools.Method(service, "Finish");
            if (_current == null || _kind == null || _holds == null || _holdChest == null || finish == null)
            {
                Logger.LogWarning("Sort after Store Nearby is off: this Local Craft From Storage version is not known (" +
                    $"Current {_current != null}, Kind {_kind != null}, Holds {_holds != null}, Chest {_holdChest != null}, " +
                    $"Finish {finish != null}).");
                return;
            }

            harmony.Patch(finish,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeFinish)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterFinish)));
        }
    }
}
