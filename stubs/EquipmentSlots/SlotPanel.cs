// Stand-in for the CDEV Equipment Slots mod: the slot panel right of the player's inventory panel
// ("EquipmentSlots"), refreshed each frame while the inventory window shows. It shows the worn
// items by kind and the quick slots (slots copied from the player grid's element), or, with its
// "InfoTab" pressed (InfoMode), the player's carried weight in "InfoText"; and the player preview
// ("Preview"), which draws what the player wears once a frame.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CDEV.EquipmentSlots
{
    /// <summary>
    /// Builds and fills an item panel on the inventory window: Refresh rebuilds it through Build
    /// when the window differs from the one last built for or the panel is gone, then shows either
    /// the weight text or the slots, depending on InfoMode. Slot order matters: indices below
    /// Worn.Length map to the Worn kinds, each found by WornItem as the first equipped inventory
    /// item of that kind, and the rest map to quick-slot index i - Worn.Length in Plugin.QuickSlot
    /// and QuickSlotKeys. Build also hands its Preview text to PlayerPreview.Target, which Draw
    /// fills with equipped item names, and wires the copied tab's click to flip InfoMode.
    /// </summary>
    public static class SlotPanel
    {
        private static readonly ItemDrop.ItemData.ItemType[] Worn =
        {
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility,
        };

        private static InventoryGui s_gui;
        private static RectTransform s_panel;
        // The worn kinds first, then the quick slots.
        private static readonly List<InventoryElement> s_slots = new List<InventoryElement>();
        private static TMP_Text s_info;

        /// <summary>Whether the info tab shows instead of the slots.</summary>
        public static bool InfoMode { get; private set; }

        internal static bool Shown => s_panel != null && s_panel.gameObject.activeInHierarchy;

        /// <summary>Draws the panel for the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Refresh(InventoryGui gui, Player player)
        {
            if (s_gui != gui || s_panel == null)
            {
                Build(gui);
            }
            if (!s_panel.gameObject.activeSelf)
            {
                s_panel.gameObject.SetActive(true);
            }
            s_info.gameObject.SetActive(InfoMode);
            Inventory inventory = player.GetInventory();
            s_info.text = InfoMode ? "Weight: " + inventory.GetTotalWeight().ToString("0.0", CultureInfo.InvariantCulture) : "";
            for (int i = 0; i < s_slots.Count; i++)
            {
                InventoryElement slot = s_slots[i];
                slot.gameObject.SetActive(!InfoMode);
                bool quick = i >= Worn.Length;
                ItemDrop.ItemData item = quick ? Plugin.QuickSlot(player, i - Worn.Length) : WornItem(player, Worn[i]);
                slot.m_icon.enabled = item != null;
                slot.m_icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
                slot.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
                slot.m_binding.text = quick ? Plugin.QuickSlotKeys[i - Worn.Length].Value.ToString() : "";
                slot.m_equiped.enabled = item != null && item.m_equipped;
            }
        }

        internal static void Hide()
        {
            if (Shown)
            {
                s_panel.gameObject.SetActive(false);
            }
        }

        internal static ItemDrop.ItemData WornItem(Player player, ItemDrop.ItemData.ItemType type)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_itemType == type && player.IsItemEquiped(item))
                {
                    return item;
                }
            }
            return null;
        }

        private static void Build(InventoryGui gui)
        {
            s_gui = gui;
            s_slots.Clear();
            var topLeft = new Vector2(0f, 1f);
            s_panel = Ui.Rect("EquipmentSlots", gui.m_player, topLeft, Vector2.zero, new Vector2(300f, 360f));
            s_panel.anchorMin = s_panel.anchorMax = Vector2.one;
            s_panel.anchoredPosition = new Vector2(10f, 0f);
            s_panel.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            for (int i = 0; i < Worn.Length + Plugin.QuickSlotKeys.Length; i++)
            {
                bool quick = i >= Worn.Length;
                GameObject go = Object.Instantiate(gui.m_playerGrid.m_elementPrefab, s_panel, false);
                go.name = quick ? "QuickSlot" + (i - Worn.Length + 1) : Worn[i].ToString();
                ((RectTransform)go.transform).anchoredPosition = quick
                    ? new Vector2(80f, -10f - (i - Worn.Length) * 70f)
                    : new Vector2(10f, -10f - i * 70f);
                s_slots.Add(go.GetComponent<InventoryElement>());
            }
            s_info = Ui.Text("InfoText", s_panel, topLeft, new Vector2(10f, -10f), new Vector2(280f, 300f), 18f);
            PlayerPreview.Target = Ui.Text("Preview", s_panel, topLeft, new Vector2(150f, -10f), new Vector2(140f, 300f), 14f);

            GameObject tab = Object.Instantiate(gui.m_takeAllButton.gameObject, s_panel, false);
            tab.name = "InfoTab";
            foreach (Localize localize in tab.GetComponentsInChildren<Localize>(true))
            {
                localize.enabled = false;
            }
            tab.GetComponentInChildren<TMP_Text>(true).text = "Info";
            var rect = (RectTransform)tab.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-10f, 10f);
            var button = tab.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => InfoMode = !InfoMode);
        }
    }

    /// <summary>The player preview: drawn at most once a frame.</summary>
    public static class PlayerPreview
    {
        // The frame it was last drawn in.
        private static int s_lastFrame = -1;

        internal static TMP_Text Target;

        // What the player wears, as the model would show it.
        internal static void Draw(Player player)
        {
            if (s_lastFrame == Time.frameCount || Target == null)
            {
                return;
            }
            s_lastFrame = Time.frameCount;
            var worn = new List<string>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (player.IsItemEquiped(item))
                {
                    worn.Add(Localization.instance.Localize(item.m_shared.m_name));
                }
            }
            Target.text = string.Join("\n", worn);
        }
    }
}
