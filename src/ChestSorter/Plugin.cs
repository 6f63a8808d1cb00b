using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace ChestSorter;

// Sorts a wooden chest's inventory into a tidy grid: every item type becomes its own contiguous block, the blocks
// packed toward the top-left. Partial stacks of the same item are merged on the way (3 items of 20 wood become one of 60).
//
// A chest is only sorted by the owner of its ZDO, and only while its inventory matches the items stored on that ZDO.
public partial class Plugin : FentetorModule
{
    private static ConfigEntry<bool> _onOpen = null!;
    private static ConfigEntry<bool> _onClose = null!;
    private static ConfigEntry<bool> _whileOpen = null!;
    private static ConfigEntry<bool> _afterStore = null!;
    private static ConfigEntry<bool> _merge = null!;
    private static ConfigEntry<Order> _order = null!;
    private static ManualLogSource? _log;

    // A chest that could not be sorted when it was opened is tried again for a moment.
    private static Container? _pending;
    private static float _pendingUntil;

    // Contents changed and a check is still ours to retry. Cleared by the first check that sorts the chest,
    // and by everything that makes re-checking pointless (closing the menu, another chest opened).
    private static Container? _changed;
    private static float _changedAt;

    // True while the sorting itself changes the inventory, so those writes do not count as contents changes
    private static bool _sorting;

    // The chest the player has open, as seen from outside the game's own window handling
    private static Container? _shown;

    // A player puts and takes items in bursts: each one changes the inventory, and sorting it again before that
    // burst is over would move items out from under the hands. The contents only count as changed once this much
    // time has passed with no new change behind them; sorting then covers the whole burst in one pass.
    private const float _settle = 0.15f;

    private void Awake()
    {
        _log = Logger;
        _onOpen = Config.Bind("General", "Sort when opening", true, "A chest is sorted when you open it.");
        _onClose = Config.Bind("General", "Sort when closing", true, "A chest is sorted when you close it (Tab, Esc or " +
            "walking away). While it is open nothing moves: what you put in or take out stays where it is.");
        _whileOpen = Config.Bind("General", "Sort after each change while open", false, "While a chest is open, " +
            "it is sorted again each time its contents change (you put something in, take something out or move it), a " +
            "moment after you let go of the item. Items move while you work in the chest.");
        _afterStore = Config.Bind("General", "Sort after Store Nearby", true,
            "After the Store Nearby button, the chests it put items into are sorted.");
        _order = Config.Bind("General", "Sort order", Order.TypeThenName, "TypeThenName: grouped by kind (materials, " +
            "food, meads and potions, fish, ammo, weapons, shields, tools, armour, trophies, the rest), A-Z within each " +
            "group. Name: A-Z only.");
        _merge = Config.Bind("General", "Merge stacks", true, "Partial stacks of the same item are merged (3 stacks of " +
            "20 wood become one of 60).");

        PatchModule(typeof(Plugin));
    }

    // Soft dependency: a found Store Nearby is hooked after its AfterStore method, so that the chests it stored
    // into are sorted as well. This does nothing when Store Nearby is not installed.
    private void Start()
    {
        // Null when no loaded assembly defines that type, and then the postfix is never added.
        var type = AccessTools.TypeByName("StoreNearby.Plugin");
        var after = type != null
            ? AccessTools.Method(type, "AfterStore", new[] { typeof(List<Container>) })
            : null;
        if (after != null)
        {
            // Harmony hands the argument to the postfix by parameter name, so AfterStoreNearby's
            // parameter must keep the name AfterStore uses for its own.
            ModuleHarmony.Patch(after, postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterStoreNearby)));
        }
        PatchStoreNearby(ModuleHarmony);
    }

    // ---- opening -------------------------------------------------------------------------------------------------

    // The chest a player opens by hand goes through InventoryGui.Show after the checks
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show), new[] { typeof(Container), typeof(int) })]
    [HarmonyPostfix]
    private static void Opened(Container container)
    {
        if (!_onOpen.Value || container == null) return;
        if (TrySort(container)) return;

        _pending = container;
        // Retried from Update each frame for one second of game time, or until this chest is no
        // longer the one open.
        _pendingUntil = Time.time + 1f;
    }

    private static bool TrySort(Container chest)
    {
        if (InventoryGui.instance != null && DragItem(InventoryGui.instance) != null) return false; // never pull an item out from a drag
        if (!Ready(chest, openByMe: true)) return false;
        Sort(chest);
        return true;
    }

    // ---- sorting what changed ------------------------------------------------------------------------------------

    // Container.OnContainerChanged is what the chest calls when its contents change: an item put in or taken out, a move
    // inside the chest, sorting or Store Nearby included (they go through the same calls)
    [HarmonyPatch(typeof(Container), nameof(Container.OnContainerChanged))]
    [HarmonyPostfix]
    private static void ContentsChanged(Container __instance)
    {
        // The sort's own Changed call arrives here too, and _sorting keeps it from restarting the
        // settle timer. Only the chest shown in the inventory window counts.
        if (_sorting || !_whileOpen.Value) return;
        if (InventoryGui.instance == null || OpenChest(InventoryGui.instance) != __instance) return;

        _changed = __instance;
        // Unscaled time, so the settle delay still runs out while the game's time scale is zero.
        _changedAt = Time.unscaledTime;
    }

    private void Update()
    {
        // A change of the open chest means the one shown before has been closed.
        var open = InventoryGui.instance != null ? OpenChest(InventoryGui.instance) : null;
        // Checked every frame, so Tab, Esc, walking away and switching straight to another chest
        // all count as closing.
        if (_shown != open)
        {
            var closed = _shown;
            _shown = open;
            // The closed chest is checked as any other chest, not as one open here: if someone is
            // using it now, it is left alone.
            if (_onClose.Value && closed != null && Ready(closed, openByMe: false)) Sort(closed);
        }

        // A pending check waits this many seconds after the last change, so a burst of puts and takes is sorted once
        // complete. The chest it waits for may have closed or never finished syncing; it is checked again on the next change.
        if (_changed != null && Time.unscaledTime - _changedAt >= _settle)
        {
            var gui = InventoryGui.instance;
            // Nothing left to wait for: the window is hidden, another chest is open, or the option
            // was turned off meanwhile.
            if (gui == null || !InventoryGui.IsVisible() || OpenChest(gui) != _changed || !_whileOpen.Value) _changed = null;
            else if (DragItem(gui) == null && TrySort(_changed)) _changed = null;
        }

        if (_pending == null) return;
        // Game time here, unlike the settle timer, so a game with its time scale at zero holds the
        // retry open.
        if (Time.time > _pendingUntil || InventoryGui.instance == null || OpenChest(InventoryGui.instance) != _pending)
        {
            _pending = null;
            return;
        }
        if (TrySort(_pending)) _pending = null;
    }

    private static void AfterStoreNearby(List<Container> chests)
    {
        if (!_afterStore.Value || chests == null) return;
        foreach (var chest in chests)
        {
            if (chest != null && Ready(chest, openByMe: false)) Sort(chest);
        }
    }

    // A chest is ready when a player built it, this client owns its ZDO, nobody is using it (unless it is the one
    // just opened here) and its inventory matches what is stored
    private static bool Ready(Container chest, bool openByMe)
    {
        if (chest == null || chest.GetInventory() == null) return false;
        // Only pieces placed by a player are sorted: a chest without a Piece, or one the world
        // placed, is left alone.
        var piece = chest.GetComponentInParent<Piece>();
        if (piece == null || !piece.IsPlacedByPlayer()) return false;
        var nview = ChestView(chest);
        // Only the ZDO owner sorts, and other clients leave the chest to it.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return false;
        // The in-use test is skipped for the chest opened here, since this player is the one using
        // it.
        if (!openByMe && chest.IsInUse()) return false;
        return ContentsCurrent(chest, nview.GetZDO());
    }

    // Does the inventory match the items stored on the ZDO? A stored array that was already found to match is
    // trusted without comparing again.
    private static bool ContentsCurrent(Container chest, ZDO zdo)
    {
        var inv = chest.GetInventory();
        var stored = zdo.GetByteArray(ZDOVars.s_items);
        // No stored items yet, so only an empty inventory counts as current.
        if (stored == null) return inv.NrOfItems() == 0;
        // A reference comparison: any new array from the ZDO fails it and is checked in full
        // again.
        if (Checked.TryGetValue(chest, out var last) && last == stored) return true;
        if (!FullCheck(chest, inv, stored)) return false;

        // Chests come and go, so a dead key cannot be rewritten later: the set is shrunk from time to time instead.
        if (Checked.Count >= _checkedPruneAt)
        {
            // Unity's == null is true for a destroyed chest, which is how dead keys are found.
            foreach (var gone in Checked.Keys.Where(c => c == null).ToList()) Checked.Remove(gone);
            // The next prune comes at twice the live count, at least 256: 300 live chests left
            // means the next prune at 600.
            _checkedPruneAt = Math.Max(256, Checked.Count * 2);
        }
        Checked[chest] = stored;
        return true;
    }

    private static bool FullCheck(Container chest, Inventory inv, byte[] stored)
    {
        var pkg = new ZPackage();
        inv.Save(pkg);
        var now = pkg.GetArray();
        // Same length and same bytes is the cheap path, and the item compare below runs only when
        // they differ.
        if (now.Length == stored.Length)
        {
            var same = true;
            for (var i = 0; i < now.Length && same; i++) if (now[i] != stored[i]) same = false;
            if (same) return true;
        }

        // The bytes differ: compare the items instead (name, stack, quality and variant in each slot).
        try
        {
            // Same width and height, so the loaded items keep the grid positions they are matched
            // by.
            var loaded = new Inventory("fentetor_sort_check", null, inv.GetWidth(), inv.GetHeight());
            loaded.Load(new ZPackage(stored));
            var a = Items(inv);
            var b = Items(loaded);
            // A null list or a different number of items counts as not matching.
            if (a == null || b == null || a.Count != b.Count) return false;
            foreach (var item in a)
            {
                // Matched by grid position, so the same items in other slots count as different.
                var other = b.FirstOrDefault(i => i.m_gridPos.x == item.m_gridPos.x && i.m_gridPos.y == item.m_gridPos.y);
                if (other == null || other.m_shared.m_name != item.m_shared.m_name || other.m_stack != item.m_stack
                    || other.m_quality != item.m_quality || other.m_variant != item.m_variant) return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // A stored array that will not load counts as not current, so the chest is left
            // unsorted.
            _log?.LogWarning("Could not compare " + chest.name + " with its saved items: " + ex.Message);
            return false;
        }
    }

    // ---- the sorting itself --------------------------------------------------------------------------------

    internal static bool Sort(Container chest)
    {
        // _sorting covers the Changed call inside SortInventory, and finally clears it even when
        // sorting throws.
        _sorting = true;
        try { return SortInventory(chest.GetInventory()); }
        catch (Exception ex)
        {
            _log?.LogWarning("Could not sort " + chest.name + ": " + ex.Message);
            return false;
        }
        finally { _sorting = false; }
    }

    internal static bool SortInventory(Inventory inv)
    {
        var items = Items(inv);
        if (items == null || items.Count == 0) return false;
        // A null predicate means no slot is protected.
        var protectedSlot = StoreRules.ProtectedSlots(inv);
        int width = inv.GetWidth(), height = inv.GetHeight();

        // Items in protected slots are neither merged nor moved, and their slots are skipped when
        // spots are handed out.
        var free = items.Where(i => i != null && (protectedSlot == null || !protectedSlot(i.m_gridPos.x, i.m_gridPos.y)))
            .ToList();
        var stacks = new Dictionary<ItemDrop.ItemData, int>();
        // Working copies of the counts. The real stacks are written only after the result is known
        // to fit.
        foreach (var item in free) stacks[item] = item.m_stack;

        // Merging only changes copies of the stack counts: nothing is touched until the result is certain.
        // Protected slots are left where they are.
        var gone = new List<ItemDrop.ItemData>();
        if (_merge.Value) Merge(free, stacks, gone);

        var slots = free.Where(i => !gone.Contains(i)).Select(i => new Slot
        {
            Item = i,
            Name = Localization.instance != null ? Localization.instance.Localize(i.m_shared.m_name) : i.m_shared.m_name,
            Group = _order.Value == Order.TypeThenName ? GroupOf(i) : 0,
            Stack = stacks[i],
        }).ToList();
        slots.Sort(Compare);

        // The free slots from the top left, row by row, skipping what is protected
        var spots = new List<Vector2i>();
        // Spots are collected only up to the number of stacks. Example: a protected top-left slot
        // and 3 stacks give (1,0), (2,0), (3,0).
        for (var y = 0; y < height && spots.Count < slots.Count; y++)
            for (var x = 0; x < width && spots.Count < slots.Count; x++)
                if (protectedSlot == null || !protectedSlot(x, y)) spots.Add(new Vector2i(x, y));
        if (spots.Count < slots.Count) return false; // more items than fit; nothing moved yet, so the chest stays as it is

        // Nothing to write when the chest is already sorted
        var moved = gone.Count > 0 || stacks.Any(p => p.Key.m_stack != p.Value);
        for (var i = 0; i < slots.Count && !moved; i++)
            if (slots[i].Item.m_gridPos.x != spots[i].x || slots[i].Item.m_gridPos.y != spots[i].y) moved = true;
        if (!moved) return false;

        // All writes happen together and only after the fit check: counts first, then positions,
        // then emptied stacks leave the live list.
        foreach (var pair in stacks) pair.Key.m_stack = pair.Value;
        for (var i = 0; i < slots.Count; i++) slots[i].Item.m_gridPos = spots[i];
        foreach (var item in gone) items.Remove(item);
        // One change notice for the whole sort, raised while _sorting is still set.
        Changed(inv, false, false);

        return true;
    }

    // Partial stacks are filled up from later stacks of the same item, in list order; stacks emptied that way go
    // into gone. Only the copies of the stack counts are changed.
    private static void Merge(List<ItemDrop.ItemData> items, Dictionary<ItemDrop.ItemData, int> stacks, List<ItemDrop.ItemData> gone)
    {
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var max = item.m_shared.m_maxStackSize;
            // A stack that holds at most 1 cannot take more, and an emptied stack takes nothing
            // back.
            if (max <= 1 || gone.Contains(item)) continue;
            // Example with a max of 50 and stacks of 20, 20, 20: the first takes 20, then 10, and
            // holds 50; the second empties; the third keeps 10.
            for (var j = i + 1; j < items.Count && stacks[item] < max; j++)
            {
                var other = items[j];
                if (gone.Contains(other) || !SameStack(item, other)) continue;
                var move = Mathf.Min(max - stacks[item], stacks[other]);
                stacks[item] += move;
                stacks[other] -= move;
                if (stacks[other] <= 0) gone.Add(other);
            }
        }
    }

    // Two stacks merge when item, quality, world level, variant and custom data are all the same.
    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality || a.m_worldLevel != b.m_worldLevel || a.m_variant != b.m_variant) return false;
        var left = a.m_customData; var right = b.m_customData;
        // A null custom data dictionary and an empty one count as equal.
        if ((left?.Count ?? 0) != (right?.Count ?? 0)) return false;
        if (left == null || left.Count == 0) return true;
        // The counts are already equal, so looking up each left key in the right is enough.
        foreach (var pair in left) if (!right!.TryGetValue(pair.Key, out var value) || value != pair.Value) return false;
        return true;
    }

    // Group, then display name A-Z, then internal name, higher quality first, variant, bigger stacks first
    private static int Compare(Slot a, Slot b)
    {
        var result = a.Group.CompareTo(b.Group);
        if (result != 0) return result;
        result = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
        if (result != 0) return result;
        result = string.CompareOrdinal(a.Item.m_shared.m_name, b.Item.m_shared.m_name);
        if (result != 0) return result;
        // Arguments swapped: higher quality and, in the last step, bigger stacks come first.
        result = b.Item.m_quality.CompareTo(a.Item.m_quality);
        if (result != 0) return result;
        result = a.Item.m_variant.CompareTo(b.Item.m_variant);
        if (result != 0) return result;
        return b.Stack.CompareTo(a.Stack);
    }

    // materials, food, meads and potions, fish, ammo, weapons, shields, tools, armour, trophies, the rest
    private static int GroupOf(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Material:
                return 0;
            case ItemDrop.ItemData.ItemType.Consumable:
                // A consumable with any food, stamina or eitr value is food, and any other
                // consumable goes with meads and potions.
                return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f ? 1 : 2;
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

    private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenChest = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    /// <summary>
    /// A reference to the inventory's own list, so removing from it removes the item from the
    /// chest.
    /// </summary>
    private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
    private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed), new[] { typeof(bool), typeof(bool) }));

    /// <summary>
    /// The last stored array found to match, per chest. Destroyed chests stay as keys until pruned.
    /// </summary>
    private static readonly Dictionary<Container, byte[]> Checked = new();
    private static int _checkedPruneAt = 256;

    private sealed class Slot
    {
        public ItemDrop.ItemData Item = null!;
        public string Name = "";
        public int Group;
        public int Stack;
    }

    public enum Order { TypeThenName, Name }
}
