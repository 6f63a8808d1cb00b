// Stand-in for the Adventure Backpacks mod: backpacks worn or carried, each with its own inventory
// kept with its item (BackpackComponent), the worn one shown in the inventory window's container
// panel (OpenBackpack, on a view container under the player), the flag that says a backpack is
// shown (InventoryGuiPatches.BackpackIsOpen), and the Chest / Backpack tabs over an open chest.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Vapok.Common.Managers;
using Object = UnityEngine.Object;

namespace AdventureBackpacks.Extensions
{
    public static class ItemDataExtensions
    {
        public static bool IsBackpack(this ItemDrop.ItemData item)
        {
            return StandInBackpacks.IsBackpack(item);
        }
    }

    public static class PlayerExtensions
    {
        internal const string ViewName = "AdventureBackpack";

        public static bool IsBackpackEquipped(this Player player)
        {
            return Worn(player) != null;
        }

        public static bool IsThisBackpackEquipped(this Player player, ItemDrop.ItemData item)
        {
            return player != null && item.IsBackpack() && player.IsItemEquiped(item);
        }

        /// <summary>Shows the worn backpack's inventory in the container panel (the window opens too); nothing without one.</summary>
        public static void OpenBackpack(this Player player, InventoryGui gui)
        {
            ItemDrop.ItemData worn = Worn(player);
            if (worn == null || gui == null)
            {
                return;
            }
            Container view = View(player);
            worn.Data().GetOrCreate<Components.BackpackComponent>().UpdateContainerSizing(view);
            Patches.InventoryGuiPatches.BackpackIsOpen = true;
            gui.Show(view, 1);
        }

        internal static ItemDrop.ItemData Worn(Player player)
        {
            if (player == null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.IsBackpack() && player.IsItemEquiped(item))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>The container the worn backpack is shown in: carried under the player, made once per player.</summary>
        internal static Container View(Player player)
        {
            Transform found = player.transform.Find(ViewName);
            if (found != null)
            {
                return found.GetComponent<Container>();
            }
            var go = new GameObject(ViewName);
            go.transform.SetParent(player.transform, false);
            go.AddComponent<ZNetView>();
            var view = go.AddComponent<Container>();
            view.m_name = "$vapok_mod_backpack";
            return view;
        }
    }
}

namespace AdventureBackpacks.Components
{
    /// <summary>A backpack's own inventory, kept (as Inventory.Save's bytes) in its item's custom data.</summary>
    public class BackpackComponent : ItemData
    {
        // Every backpack inventory handed out, so a container showing one is known to show a backpack.
        private static readonly ConditionalWeakTable<Inventory, BackpackComponent> Inventories = new ConditionalWeakTable<Inventory, BackpackComponent>();
        private static readonly FieldInfo ContainerInventory = typeof(Container).GetField("m_inventory", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>True while the inventory is read from the item: what changes then needs no saving.</summary>
        public bool IsLoadingInventory;

        private Inventory m_inventory;

        /// <summary>The backpack's inventory, read from its item the first time; the same object after that.</summary>
        public Inventory GetInventory()
        {
            if (m_inventory != null)
            {
                return m_inventory;
            }
            Vector2i size = StandInBackpacks.SizeOf(Item);
            m_inventory = new Inventory("$vapok_mod_backpack", null, size.x, size.y);
            Inventories.Add(m_inventory, this);
            string saved = Value;
            if (!string.IsNullOrEmpty(saved))
            {
                IsLoadingInventory = true;
                try
                {
                    m_inventory.Load(new ZPackage(Convert.FromBase64String(saved)));
                }
                finally
                {
                    IsLoadingInventory = false;
                }
            }
            m_inventory.m_onChanged = OnChanged;
            return m_inventory;
        }

        /// <summary>Writes the inventory into the item's custom data.</summary>
        public void Save(Inventory inventory)
        {
            var pkg = new ZPackage();
            inventory.Save(pkg);
            Value = Convert.ToBase64String(pkg.GetArray());
        }

        /// <summary>Makes the container the view of this backpack: its size, and its inventory this backpack's.</summary>
        public void UpdateContainerSizing(Container container)
        {
            Inventory inventory = GetInventory();
            container.m_width = inventory.GetWidth();
            container.m_height = inventory.GetHeight();
            ContainerInventory.SetValue(container, inventory);
        }

        // Postfix on ItemData.GetWeight: a backpack's contents count toward whoever carries it.
        internal static void AddContentsWeight(ItemDrop.ItemData __instance, ref float __result)
        {
            if (StandInBackpacks.IsBackpack(__instance))
            {
                __result += __instance.Data().GetOrCreate<BackpackComponent>().GetInventory().GetTotalWeight();
            }
        }

        internal static bool IsBackpackInventory(Inventory inventory)
        {
            return inventory != null && Inventories.TryGetValue(inventory, out _);
        }

        // The mod keeps the backpack the player wears saved as it changes; a carried one is saved by
        // whoever changes it.
        private void OnChanged()
        {
            if (!IsLoadingInventory && Extensions.PlayerExtensions.Worn(Player.m_localPlayer) == Item)
            {
                Save(m_inventory);
            }
        }
    }
}

namespace AdventureBackpacks.Patches
{
    public static class InventoryGuiPatches
    {
        private static readonly MethodInfo CloseContainer = typeof(InventoryGui).GetMethod("CloseContainer", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Whether the container panel shows a backpack.</summary>
        public static bool BackpackIsOpen;

        // The worn backpack's view closes when it no longer shows the worn backpack (taken off or
        // swapped); the flag follows what the panel shows.
        internal static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            Container shown = gui != null && InventoryGui.IsVisible() ? gui.m_currentContainer : null;
            Player player = Player.m_localPlayer;
            if (shown != null && player != null && shown.transform.parent == player.transform && shown.name == Extensions.PlayerExtensions.ViewName)
            {
                ItemDrop.ItemData worn = Extensions.PlayerExtensions.Worn(player);
                if (worn == null || worn.Data().GetOrCreate<Components.BackpackComponent>().GetInventory() != shown.GetInventory())
                {
                    CloseContainer.Invoke(gui, null);
                    shown = null;
                }
            }
            BackpackIsOpen = shown != null && Components.BackpackComponent.IsBackpackInventory(shown.GetInventory());
        }
    }
}

namespace AdventureBackpacks.Features
{
    using Extensions;

    /// <summary>
    /// While a chest is open and a backpack is worn, two tabs over the container panel ("ChestTab",
    /// "BackpackTab") switch the panel between the chest and the backpack; the chest stays open
    /// (in use) behind the backpack's tab.
    /// </summary>
    public static class ContainerTabs
    {
        private static Button s_chestTab;
        private static Button s_backpackTab;
        private static Container s_chest;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SwitchToBackpack(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData worn = PlayerExtensions.Worn(player);
            Container chest = gui != null ? gui.m_currentContainer : null;
            if (chest == null || worn == null || Components.BackpackComponent.IsBackpackInventory(chest.GetInventory()))
            {
                return;
            }
            Container view = PlayerExtensions.View(player);
            worn.Data().GetOrCreate<Components.BackpackComponent>().UpdateContainerSizing(view);
            s_chest = chest;
            gui.m_currentContainer = view;
            Patches.InventoryGuiPatches.BackpackIsOpen = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SwitchToChest(InventoryGui gui)
        {
            if (gui == null || s_chest == null || gui.m_currentContainer == s_chest)
            {
                return;
            }
            gui.m_currentContainer = s_chest;
            s_chest = null;
            Patches.InventoryGuiPatches.BackpackIsOpen = false;
        }

        // The tabs show over a chest while a backpack is worn; a chest left behind the backpack tab
        // is let go once the panel shows something else.
        internal static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            Container shown = gui != null && InventoryGui.IsVisible() ? gui.m_currentContainer : null;
            bool backpack = shown != null && Components.BackpackComponent.IsBackpackInventory(shown.GetInventory());
            if (s_chest != null && (shown == null || !backpack))
            {
                if (shown != s_chest)
                {
                    s_chest.SetInUse(false);
                }
                s_chest = null;
            }
            bool tabs = shown != null && player.IsBackpackEquipped() && (s_chest != null || !backpack);
            if (gui == null || (!tabs && s_chestTab == null))
            {
                return;
            }
            if (s_chestTab == null || s_chestTab.transform.parent != gui.m_container)
            {
                s_chestTab = Tab(gui, "ChestTab", "$piece_chest", 0f, () => SwitchToChest(InventoryGui.instance));
                s_backpackTab = Tab(gui, "BackpackTab", "$vapok_mod_backpack", 170f, () => SwitchToBackpack(InventoryGui.instance));
            }
            s_chestTab.gameObject.SetActive(tabs);
            s_backpackTab.gameObject.SetActive(tabs);
            s_chestTab.interactable = backpack;
            s_backpackTab.interactable = !backpack;
        }

        // A copy of the Take all button above the container panel's top left.
        private static Button Tab(InventoryGui gui, string name, string label, float x, UnityAction click)
        {
            GameObject go = Object.Instantiate(gui.m_takeAllButton.gameObject, gui.m_container, false);
            go.name = name;
            foreach (Localize localize in go.GetComponentsInChildren<Localize>(true))
            {
                localize.enabled = false;
            }
            go.GetComponentInChildren<TMP_Text>(true).text = Localization.instance.Localize(label);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0f);
            rect.anchoredPosition = new Vector2(x, 4f);
            var button = go.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(click);
            return button;
        }
    }
}
