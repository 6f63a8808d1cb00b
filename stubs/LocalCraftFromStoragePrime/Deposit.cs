// Stand-in for the Local Craft From Storage Prime mod: Store Nearby. The deposit button ("Store
// Nearby", a copy of the Take all button below the player's panel, named "DepositButton") shows
// while the inventory window is open without a container; a click runs DepositAction.Run, which
// starts a DepositOperation: the eligible items of its source (the player's inventory unless set)
// go into the usable chests in range that already hold that item, nearest first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LocalCraftFromStoragePrime
{
    public static class DepositButton
    {
        private const string Label = "Store Nearby";

        private static Button _button;
        private static InventoryGui _gui;

        /// <summary>Makes the button for this window when there is none yet, and shows it while it may be used.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RefreshVisibility(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }
            if (_button == null || _gui != gui)
            {
                Create(gui);
            }
            RuntimeSettings settings = Plugin.Settings;
            bool show = InventoryGui.IsVisible() && settings.Enabled && settings.DepositEnabled && !gui.IsContainerOpen();
            if (_button.gameObject.activeSelf != show)
            {
                _button.gameObject.SetActive(show);
            }
            if (show)
            {
                RefreshAvailability(gui);
            }
        }

        /// <summary>The button can be pressed while no operation is under way, Store Nearby is on and the player lives.</summary>
        public static void RefreshAvailability(InventoryGui gui)
        {
            if (_button == null)
            {
                return;
            }
            RuntimeSettings settings = Plugin.Settings;
            Player player = Player.m_localPlayer;
            _button.interactable = !ContainerAccessService.Busy && settings.Enabled && settings.DepositEnabled
                && player != null && !player.IsDead();
        }

        /// <summary>While an operation is under way the button says so and cannot be pressed.</summary>
        public static void RefreshOperationState()
        {
            if (_button == null)
            {
                return;
            }
            bool busy = ContainerAccessService.Busy;
            TMP_Text label = _button.GetComponentInChildren<TMP_Text>(true);
            string text = busy ? "Storing..." : Label;
            if (label.text != text)
            {
                label.text = text;
            }
            if (busy)
            {
                _button.interactable = false;
            }
        }

        private static void Create(InventoryGui gui)
        {
            if (_button != null)
            {
                Object.Destroy(_button.gameObject);
            }
            _gui = gui;
            GameObject go = Object.Instantiate(gui.m_takeAllButton.gameObject, gui.m_player, false);
            go.name = "DepositButton";
            // The label is the button's own, not the copied button's localized one.
            foreach (Localize localize in go.GetComponentsInChildren<Localize>(true))
            {
                localize.enabled = false;
            }
            go.GetComponentInChildren<TMP_Text>(true).text = Label;
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(0f, -10f);
            _button = go.GetComponent<Button>();
            _button.onClick = new Button.ButtonClickedEvent();
            _button.onClick.AddListener(() => DepositAction.Run());
            go.SetActive(false);
        }
    }

    public static class DepositAction
    {
        /// <summary>Starts a deposit of the local player's inventory, unless one is under way.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run()
        {
            RuntimeSettings settings = Plugin.Settings;
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (ContainerAccessService.Busy || !settings.Enabled || !settings.DepositEnabled || player == null || gui == null || player.IsDead())
            {
                return;
            }
            ContainerAccessService.Start(new DepositOperation(player, gui));
            DepositButton.RefreshOperationState();
        }
    }

    public enum DepositChoice
    {
        Store,
        Keep,
    }

    /// <summary>What the policy knows of an item: its name key, prefab name and kind.</summary>
    public class ItemIdentity
    {
        internal readonly string Name;
        internal readonly string Prefab;
        internal readonly ItemDrop.ItemData.ItemType Type;
        internal readonly int MaxStack;

        internal ItemIdentity(ItemDrop.ItemData item)
        {
            Name = item.m_shared.m_name;
            Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            Type = item.m_shared.m_itemType;
            MaxStack = item.m_shared.m_maxStackSize;
        }
    }

    /// <summary>Which items go: materials, trophies, fish and stacking misc items (coins aside), as the lists and kept rows allow.</summary>
    public class DepositPolicy
    {
        private readonly RuntimeSettings m_settings;

        internal DepositPolicy(RuntimeSettings settings)
        {
            m_settings = settings;
        }

        /// <summary>
        /// Store or keep the item, and why. keptRow: it lies in the hotbar or a kept row;
        /// heldNearby: the names of the items the chests in range hold (null: not asked).
        /// </summary>
        public (DepositChoice, string) Decide(ItemIdentity identity, bool keptRow, ICollection<string> heldNearby)
        {
            if (Listed(m_settings.AlwaysKeep.Value, identity))
            {
                return (DepositChoice.Keep, "always keep");
            }
            if (keptRow)
            {
                return (DepositChoice.Keep, "kept row");
            }
            if (heldNearby != null && !heldNearby.Contains(identity.Name))
            {
                return (DepositChoice.Keep, "no chest holds it");
            }
            if (Listed(m_settings.AlwaysSend.Value, identity))
            {
                return (DepositChoice.Store, "always send");
            }
            switch (identity.Type)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Trophy:
                case ItemDrop.ItemData.ItemType.Fish:
                    return (DepositChoice.Store, "kind");
                case ItemDrop.ItemData.ItemType.Misc when identity.MaxStack > 1 && identity.Prefab != "Coins":
                    return (DepositChoice.Store, "kind");
                default:
                    return (DepositChoice.Keep, "kind");
            }
        }

        // A comma-separated list naming the item by prefab name or name key, with or without "$item_", in any case.
        private static bool Listed(string list, ItemIdentity identity)
        {
            foreach (string entry in list.Split(','))
            {
                string name = entry.Trim();
                if (name.Length > 0 && (name.Equals(identity.Prefab, StringComparison.OrdinalIgnoreCase)
                    || name.Equals(identity.Name, StringComparison.OrdinalIgnoreCase)
                    || ("$item_" + name).Equals(identity.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class DepositOperation : StorageOperation
    {
        private readonly Player _player;
        private readonly InventoryGui _gui;
        private Inventory _source;
        private readonly DepositPolicy _policy;
        private readonly Dictionary<ItemDrop.ItemData, ItemIdentity> _identities = new Dictionary<ItemDrop.ItemData, ItemIdentity>();
        // The names of the items the held chests hold.
        private readonly HashSet<string> _held = new HashSet<string>();

        internal DepositOperation(Player player, InventoryGui gui)
            : base(StorageOperationKind.Deposit)
        {
            _player = player;
            _gui = gui;
            _source = player.GetInventory();
            _policy = new DepositPolicy(Plugin.Settings);
        }

        /// <summary>Not worn, no quest item, and the policy stores it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Eligible(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_equipped || item.m_shared.m_questItem || _player.IsItemEquiped(item))
            {
                return false;
            }
            if (!_identities.TryGetValue(item, out ItemIdentity identity))
            {
                identity = new ItemIdentity(item);
            }
            bool keptRow = item.m_gridPos.y <= Plugin.Settings.KeepInventoryRows.Value;
            return _policy.Decide(identity, keptRow, _held).Item1 == DepositChoice.Store;
        }

        /// <summary>A container in the world (not one the player carries) with a network view, which no one has open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanUse(Container chest)
        {
            if (chest == null || chest.GetInventory() == null)
            {
                return false;
            }
            for (Transform t = chest.transform; t != null; t = t.parent)
            {
                if (t == _player.transform)
                {
                    return false;
                }
            }
            ZNetView nview = chest.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() && !chest.IsInUse();
        }

        /// <summary>"player" when the player is gone, dead or teleporting; "cancelled" when the window closed or shows a container.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string InvalidReason()
        {
            if (_player == null || _player != Player.m_localPlayer || _player.IsDead() || _player.IsTeleporting())
            {
                return "player";
            }
            if (!InventoryGui.IsVisible() || _gui.IsContainerOpen())
            {
                return "cancelled";
            }
            return null;
        }

        internal override void Begin()
        {
            Vector3 here = _player.transform.position;
            float range = Plugin.Settings.Distance.Value;
            foreach (Container chest in Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => (c.transform.position - here).magnitude <= range)
                .OrderBy(c => (c.transform.position - here).magnitude))
            {
                if (CanUse(chest))
                {
                    Hold(chest);
                }
            }
        }

        internal override void Run()
        {
            _held.Clear();
            foreach (ContainerHold hold in Holds)
            {
                foreach (ItemDrop.ItemData item in hold.Chest.GetInventory().GetAllItems())
                {
                    _held.Add(item.m_shared.m_name);
                }
            }
            _identities.Clear();
            foreach (ItemDrop.ItemData item in _source.GetAllItems())
            {
                _identities[item] = new ItemIdentity(item);
            }

            int moved = 0;
            var used = new HashSet<Container>();
            foreach (ItemDrop.ItemData item in _source.GetAllItems().ToList())
            {
                if (!Eligible(item))
                {
                    continue;
                }
                foreach (ContainerHold hold in Holds)
                {
                    Inventory target = hold.Chest.GetInventory();
                    if (!_source.ContainsItem(item))
                    {
                        break;
                    }
                    if (target == _source || !target.ContainsItemByName(item.m_shared.m_name))
                    {
                        continue;
                    }
                    int done = MoveInto(target, item);
                    if (done > 0)
                    {
                        moved += done;
                        used.Add(hold.Chest);
                    }
                }
            }
            _player.Message(MessageHud.MessageType.Center, moved > 0
                ? $"Stored {moved} items in {used.Count} chests"
                : "Nothing to store");
        }

        // As much of the item as the target takes (its stacks of the item topped up first); returns how many went.
        private int MoveInto(Inventory target, ItemDrop.ItemData item)
        {
            int before = item.m_stack;
            if (target.AddItem(item))
            {
                _source.RemoveItem(item);
                return before;
            }
            int done = before - item.m_stack;
            if (done > 0)
            {
                _source.Changed();
            }
            return done;
        }
    }
}
