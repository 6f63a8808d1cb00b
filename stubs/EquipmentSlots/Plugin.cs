// Stand-in for the CDEV Equipment Slots mod: the plug-in, its quick slots and their keys. The three
// quick slots are places in the player's inventory outside its grid: quick slot i (0, 1, 2) is at
// x = i, y = the inventory's height (a host or test puts an item there by setting its m_gridPos and
// adding it to the inventory's m_inventory). Each slot's key (config section "QuickSlots") uses the
// item in it: worn items are put on or taken off, consumables eaten or drunk. The quick bar on the
// HUD shows the slots (QuickBar.cs); the slot panel beside the player's inventory shows what is worn
// and the quick slots, with the player preview (SlotPanel.cs).
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CDEV.EquipmentSlots
{
    [BepInPlugin("cdev.equipmentslots", "Equipment Slots", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<KeyboardShortcut>[] QuickSlotKeys;

        private void Awake()
        {
            QuickSlotKeys = new[]
            {
                Config.Bind("QuickSlots", "Quick slot 1", new KeyboardShortcut(KeyCode.Z), "Uses the item in quick slot 1."),
                Config.Bind("QuickSlots", "Quick slot 2", new KeyboardShortcut(KeyCode.V), "Uses the item in quick slot 2."),
                Config.Bind("QuickSlots", "Quick slot 3", new KeyboardShortcut(KeyCode.B), "Uses the item in quick slot 3."),
            };
        }

        // The HUD and the inventory window are made after the plug-ins load: the bar and the panel
        // are built once they exist.
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            for (int i = 0; i < QuickSlotKeys.Length; i++)
            {
                KeyboardShortcut key = QuickSlotKeys[i].Value;
                if (key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey) && key.Modifiers.All(ZInput.GetKey))
                {
                    Use(player, QuickSlot(player, i));
                }
            }
            QuickBar.Update(player);
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && InventoryGui.IsVisible())
            {
                SlotPanel.Refresh(gui, player);
            }
            else
            {
                SlotPanel.Hide();
            }
        }

        // The preview is drawn once a frame while the panel shows, unless it already was this frame.
        private void LateUpdate()
        {
            if (SlotPanel.Shown && Player.m_localPlayer != null)
            {
                PlayerPreview.Draw(Player.m_localPlayer);
            }
        }

        internal static ItemDrop.ItemData QuickSlot(Player player, int index)
        {
            Inventory inventory = player.GetInventory();
            return inventory.GetItemAt(index, inventory.GetHeight());
        }

        private static void Use(Player player, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }
            if (item.IsEquipable())
            {
                if (player.IsItemEquiped(item))
                {
                    player.UnequipItem(item);
                }
                else
                {
                    player.EquipItem(item);
                }
            }
            else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                if (item.m_shared.m_consumeStatusEffect != null)
                {
                    player.GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
                }
                player.GetInventory().RemoveItem(item, 1);
            }
        }
    }

    // The plain UI pieces the bar and the panel are made of.
    internal static class Ui
    {
        internal static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }

        internal static TMP_Text Text(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, float fontSize)
        {
            var text = Rect(name, parent, anchor, position, size).gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = fontSize;
            return text;
        }

        internal static Image Image(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            return Rect(name, parent, anchor, position, size).gameObject.AddComponent<Image>();
        }
    }
}
