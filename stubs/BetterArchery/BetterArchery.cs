// Stand-in for the Better Archery mod: the plug-in, its quiver and the quiver's hotkey bar. The
// quiver's three slots are places in the player's inventory outside its grid: slot i (0, 1, 2) is
// at x = i, y = the inventory's height + 1 (a host or test puts arrows there by setting their
// m_gridPos and adding them to the inventory's m_inventory). A slot's key (config section
// "Quiver") readies the ammo in it. The bar, "QuiverHotkeyBar" under the HUD's health panel with
// its QuiverHud, shows the slots in "Slots" (copies of the hotbar's element: "icon", "binding",
// "amount"), made once the HUD exists.
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "Better Archery", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<KeyboardShortcut>[] SlotKeys;

        private static Hud s_hud;
        private static QuiverHud s_bar;

        private void Awake()
        {
            SlotKeys = new[]
            {
                Config.Bind("Quiver", "Slot 1", new KeyboardShortcut(KeyCode.Alpha1, KeyCode.LeftShift), "Readies the ammo in quiver slot 1."),
                Config.Bind("Quiver", "Slot 2", new KeyboardShortcut(KeyCode.Alpha2, KeyCode.LeftShift), "Readies the ammo in quiver slot 2."),
                Config.Bind("Quiver", "Slot 3", new KeyboardShortcut(KeyCode.Alpha3, KeyCode.LeftShift), "Readies the ammo in quiver slot 3."),
            };
        }

        private void Update()
        {
            Hud hud = Hud.instance;
            Player player = Player.m_localPlayer;
            if (hud == null || player == null)
            {
                return;
            }
            if (s_hud != hud || s_bar == null)
            {
                s_hud = hud;
                s_bar = QuiverHud.Make(hud);
            }
            for (int i = 0; i < SlotKeys.Length; i++)
            {
                KeyboardShortcut key = SlotKeys[i].Value;
                bool pressed = key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey);
                foreach (KeyCode modifier in key.Modifiers)
                {
                    pressed &= ZInput.GetKey(modifier);
                }
                ItemDrop.ItemData ammo = QuiverSlot(player, i);
                if (pressed && ammo != null && ammo.IsEquipable())
                {
                    player.EquipItem(ammo);
                }
            }
        }

        internal static ItemDrop.ItemData QuiverSlot(Player player, int index)
        {
            Inventory inventory = player.GetInventory();
            return inventory.GetItemAt(index, inventory.GetHeight() + 1);
        }
    }

    /// <summary>The quiver's bar: it writes a slot's texts only when they change (the keys with the input device, the count with the stack).</summary>
    public class QuiverHud : MonoBehaviour
    {
        public class Slot
        {
            /// <summary>The stack the count text was last written for.</summary>
            public int StackText = -1;
            internal Image Icon;
            internal TMP_Text Binding;
            internal TMP_Text Amount;
        }

        private bool _lastGamepad;
        private Slot[] _slots;

        internal static QuiverHud Make(Hud hud)
        {
            var go = new GameObject("QuiverHotkeyBar", typeof(RectTransform));
            go.transform.SetParent(hud.m_healthPanel, false);
            var bar = (RectTransform)go.transform;
            bar.anchorMin = bar.anchorMax = bar.pivot = Vector2.zero;
            bar.anchoredPosition = new Vector2(210f, 0f);
            bar.sizeDelta = new Vector2(210f, 70f);
            var slots = new GameObject("Slots", typeof(RectTransform));
            slots.transform.SetParent(bar, false);
            GameObject element = hud.GetComponentInChildren<HotkeyBar>(true).m_elementPrefab;
            var quiver = go.AddComponent<QuiverHud>();
            quiver._slots = new Slot[Plugin.SlotKeys.Length];
            for (int i = 0; i < quiver._slots.Length; i++)
            {
                GameObject copy = Object.Instantiate(element, slots.transform, false);
                copy.name = "Slot" + (i + 1);
                ((RectTransform)copy.transform).anchoredPosition = new Vector2(i * 70f, 0f);
                quiver._slots[i] = new Slot
                {
                    Icon = copy.transform.Find("icon").GetComponent<Image>(),
                    Binding = copy.transform.Find("binding").GetComponent<TMP_Text>(),
                    Amount = copy.transform.Find("amount").GetComponent<TMP_Text>(),
                };
            }
            quiver.WriteKeys();
            return quiver;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            bool gamepad = ZInput.IsGamepadActive();
            if (gamepad != _lastGamepad)
            {
                _lastGamepad = gamepad;
                WriteKeys();
            }
            for (int i = 0; i < _slots.Length; i++)
            {
                Slot slot = _slots[i];
                ItemDrop.ItemData ammo = Plugin.QuiverSlot(player, i);
                slot.Icon.enabled = ammo != null;
                slot.Icon.sprite = ammo != null && ammo.m_shared.m_icons.Length > 0 ? ammo.m_shared.m_icons[0] : null;
                int stack = ammo != null ? ammo.m_stack : 0;
                if (stack != slot.StackText)
                {
                    slot.StackText = stack;
                    slot.Amount.text = ammo != null ? stack + " / " + ammo.m_shared.m_maxStackSize : "";
                }
            }
        }

        // The keys as a player reads them, "LeftShift + 1"; a gamepad has none.
        private void WriteKeys()
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                KeyboardShortcut key = Plugin.SlotKeys[i].Value;
                string main = key.MainKey >= KeyCode.Alpha0 && key.MainKey <= KeyCode.Alpha9
                    ? ((int)(key.MainKey - KeyCode.Alpha0)).ToString() : key.MainKey.ToString();
                string text = main;
                foreach (KeyCode modifier in key.Modifiers)
                {
                    text = modifier + " + " + text;
                }
                _slots[i].Binding.text = _lastGamepad || key.MainKey == KeyCode.None ? "" : text;
            }
        }
    }
}
