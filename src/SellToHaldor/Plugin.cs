/*
 * Extends the trader store's Sell button for Haldor only. A postfix on GetSellableItem offers an
 * extra bag item when the game finds none. A prefix on SellItem sells that item itself once no
 * non-coin valuables remain: it removes the stack, adds coins and refreshes the lists. Prices come
 * from Price, which reads the settings bound in Awake and the HidePrices table rebuilt by
 * ReadPrices. Show builds two checkboxes once and hides them at other traders, and SyncToggles
 * keeps them matching settings changed elsewhere, guarded by the shared _updating flag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SellToHaldor
{
    // At Haldor's store, the Sell button also sells hides, food and feasts from the bag once
    // no valuables are left. Hotbar, extra slots and equipped gear are left alone.
    // A "Food" box and a "Hides" box next to the Sell button switch the two settings.
    // Food is worth what it restores: health + stamina + eitr.
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// Bound in Awake and static, because the Harmony patches and the price methods that read
        /// them are static.
        /// </summary>
        private static ConfigEntry<bool> _sellFood;
        private static ConfigEntry<bool> _sellHides;
        private static ConfigEntry<float> _foodPrice;
        private static ConfigEntry<string> _hidePrices;
        private static ConfigEntry<int> _otherHide;

        /// <summary>
        /// Prefab name to coins, filled by ReadPrices from the "Hide prices" text; lookups use the
        /// dictionary's default case-sensitive comparer.
        /// </summary>
        private static readonly Dictionary<string, int> HidePrices = new Dictionary<string, int>();
        /// <summary>
        /// Reads StoreGui's non-public m_trader field, the trader whose window is open.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoreGui, Trader> CurrentTrader =
            AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
        /// <summary>
        /// StoreGui's non-public FillList, invoked after a sale made here so the store lists show
        /// the changed inventory.
        /// </summary>
        private static readonly MethodInfo FillList = AccessTools.Method(typeof(StoreGui), "FillList");
        /// <summary>
        /// Reused buffer for GetValuableItems; HasValuables clears it before each fill.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Valuables = new List<ItemDrop.ItemData>();
        /// <summary>
        /// The checkboxes made by Create; Shown drops entries whose objects were destroyed, which
        /// lets a new pair be built.
        /// </summary>
        private static readonly List<Box> Boxes = new List<Box>();

        /// <summary>
        /// Pairs a checkbox's object and Toggle with the setting it switches, so SyncToggles can
        /// push setting changes into the UI.
        /// </summary>
        private sealed class Box
        {
            public RectTransform Rect;
            public Toggle Toggle;
            public ConfigEntry<bool> Setting;
        }

        /// <summary>
        /// Prices are parsed once here before any sale; later edits re-parse through
        /// SettingChanged.
        /// </summary>
        private void Awake()
        {
            _sellFood = Config.Bind("General", "Sell food", true,
                "Haldor buys the food and feasts in your bag (not the hotbar, not extra slots, "
                + "nothing equipped). The \"Food\" box in his window switches this too.");
            // Range 0.1 to 10, used by FoodPrice: cooked meat gives 65 / 10 * 1 = 6.5, and
            // Mathf.RoundToInt rounds halves to even, giving the 6 coins the description states.
            _foodPrice = Config.Bind("General", "Food price", 1f,
                new ConfigDescription("Coins per 10 points of food (health + stamina + eitr): 1 = a cooked meat "
                                     + "(50 health, 15 stamina) sells for 6 coins. A feast counts all its "
                                     + "servings: 10 of them. At least 1 coin each.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            _sellHides = Config.Bind("General", "Sell hides", true,
                "Haldor buys every kind of hide, pelt and leather (from your bag). The \"Hides\" "
                + "box in his window switches this too.");
            _hidePrices = Config.Bind("General", "Hide prices",
                "LeatherScraps:1, DeerHide:2, BjornHide:5, TrollHide:5, WolfPelt:5, LoxPelt:10, "
                + "ScaleHide:8, AskHide:12",
                "Coins each, as Prefab:coins, separated by commas.");
            _otherHide = Config.Bind("General", "Other hides", 3,
                new ConfigDescription("Coins each for hides, pelts and leather the list does not know "
                                     + "(from other mods).",
                    new AcceptableValueRange<int>(1, 100)));
            // Editing the price text re-parses it at once; switching either bool updates any
            // checkboxes that exist.
            _hidePrices.SettingChanged += (_, __) => ReadPrices();
            _sellFood.SettingChanged += (_, __) => SyncToggles();
            _sellHides.SettingChanged += (_, __) => SyncToggles();
            ReadPrices();

            PatchModule(typeof(Plugin));
        }

        /// <summary>
        /// The null check skips boxes Unity already destroyed along with the store window.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Box box in Boxes)
            {
                if (box.Rect != null)
                    Object.Destroy(box.Rect.gameObject);
            }
            Boxes.Clear();
        }

        /// <summary>
        /// Entries lacking exactly one colon, with a non-integer, or with 0 or fewer coins are
        /// skipped, and a repeated prefab keeps its last price. Example: " DeerHide:2" trims to key
        /// "DeerHide" and 2 coins; an empty setting yields one empty entry, which is skipped.
        /// </summary>
        private static void ReadPrices()
        {
            // Cleared first so prefabs removed from the text lose their old price.
            HidePrices.Clear();
            foreach (string entry in _hidePrices.Value.Split(','))
            {
                string[] parts = entry.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int coins) && coins > 0)
                    HidePrices[parts[0].Trim()] = coins;
            }
        }

        private static bool AtHaldor(StoreGui gui)
        {
            // The null check spares the field read when there is no store window.
            Trader trader = gui != null ? CurrentTrader(gui) : null;
            // Matched by the unlocalised name token, so every other trader keeps the game's normal
            // selling.
            return trader != null && trader.m_name == "$npc_haldor";
        }

        // What Haldor pays for one of an item: hides at the listed prices, any other hide, pelt
        // or leather (by its prefab name) at the "Other hides" price, food and feasts by what
        // they restore.
        private static int Price(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            // The hide test applies only to Materials with a drop prefab. With hides off, or with
            // no name match, a Material falls through to the food checks, which is where feasts
            // are priced.
            if (_sellHides.Value && shared.m_itemType == ItemDrop.ItemData.ItemType.Material
                                 && item.m_dropPrefab != null)
            {
                string prefab = item.m_dropPrefab.name;
                if (HidePrices.TryGetValue(prefab, out int price))
                    return price;
                // Lower-cased first, so "WolfPelt" would match "pelt" even without a listed price.
                string word = prefab.ToLowerInvariant();
                if (word.Contains("hide") || word.Contains("pelt") || word.Contains("leather"))
                    return _otherHide.Value;
            }
            if (!_sellFood.Value)
                return 0;
            // A consumable is priced as one serving; one restoring nothing gets 0 and is never
            // picked.
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                return FoodPrice(shared, 1);
            Feast feast = FeastOf(shared);
            // A feast is priced from the item its tooltip names, multiplied by the Feast's
            // m_eatStacks servings.
            return feast != null ? FoodPrice(shared.m_appendToolTip.m_itemData.m_shared, feast.m_eatStacks) : 0;
        }

        private static int FoodPrice(ItemDrop.ItemData.SharedData food, int servings)
        {
            float restored = food.m_food + food.m_foodStamina + food.m_foodEitr;
            if (restored <= 0f)
                return 0;
            // With price 1, a feast of 65 restored and 10 servings gives 65 coins. At 0.1, a
            // 5-point item gives 0.05, which rounds to 0 and is raised to the 1-coin minimum.
            return Mathf.Max(1, Mathf.RoundToInt(restored / 10f * _foodPrice.Value * servings));
        }

        private static Feast FeastOf(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Material && shared.m_appendToolTip != null
                ? shared.m_appendToolTip.GetComponent<Feast>()
                : null;
        }

        private static bool InBag(Inventory inventory, ItemDrop.ItemData item)
        {
            // Row 0 fails the y >= 1 test, so the hotbar row is kept. Positions outside the grid
            // width or height fail the bounds checks, and equipped and quest items are kept too.
            return item.m_gridPos.x >= 0 && item.m_gridPos.x < inventory.GetWidth()
                   && item.m_gridPos.y >= 1 && item.m_gridPos.y < inventory.GetHeight()
                   && !item.m_equipped && !item.m_shared.m_questItem;
        }

        // The next item in the bag that Haldor does not already buy but this mod prices:
        // a hide first, else the first food or feast. Extra slots and gear never qualify.
        private static ItemDrop.ItemData FindExtra(Inventory inventory)
        {
            ItemDrop.ItemData food = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Items with m_value above 0 are skipped because the game's own selling handles
                // those; nulls, items outside the bag and items priced 0 are skipped as well.
                if (item?.m_shared == null || item.m_shared.m_value > 0
                    || !InBag(inventory, item) || Price(item) <= 0)
                    continue;
                // A non-feast Material priced above 0 can only have been priced as a hide, so it
                // returns at once. Food only records the first match and is returned if no hide
                // turns up.
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material
                    && FeastOf(item.m_shared) == null)
                    return item;
                food = food ?? item;
            }
            return food;
        }

        private static bool HasValuables(StoreGui gui, Inventory inventory)
        {
            // Cleared first because GetValuableItems appends to the list it is given.
            Valuables.Clear();
            inventory.GetValuableItems(Valuables);
            foreach (ItemDrop.ItemData item in Valuables)
            {
                // Coins are matched by name token and ignored, so a bag holding only coins still
                // allows extra sales.
                if (item.m_shared.m_name != gui.m_coinPrefab.m_itemData.m_shared.m_name)
                    return true;
            }
            return false;
        }

        [HarmonyPatch(typeof(StoreGui), "GetSellableItem")]
        [HarmonyPostfix]
        private static void Sellable(StoreGui __instance, ref ItemDrop.ItemData __result)
        {
            // Acts only when the game found nothing, so its own choice of valuable always comes
            // first.
            if (__result != null || Player.m_localPlayer == null || !AtHaldor(__instance))
                return;
            __result = FindExtra(Player.m_localPlayer.GetInventory());
        }

        // With no valuables left, the Sell button sells the next extra item instead.
        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        [HarmonyPrefix]
        private static bool Sell(StoreGui __instance)
        {
            Player player = Player.m_localPlayer;
            // Returning true runs the game's SellItem unchanged: no player, another trader,
            // valuables left or no extra item.
            if (player == null || !AtHaldor(__instance))
                return true;
            Inventory inventory = player.GetInventory();
            if (HasValuables(__instance, inventory))
                return true;
            ItemDrop.ItemData item = FindExtra(inventory);
            if (item == null)
                return true;

            // The whole stack sells at once: 20 DeerHide at 2 each gives 40 coins.
            int coins = Price(item) * item.m_stack;
            // Read before the item is removed; the result goes to AddItem with the coins.
            bool cheated = inventory.ItemCheated(item.m_shared.m_name, -1, true);
            inventory.RemoveItem(item);
            ItemDrop coin = __instance.m_coinPrefab;
            inventory.AddItem(coin.gameObject.name, coins, coin.m_itemData.m_quality,
                              coin.m_itemData.m_variant, 0L, "", cheated, false);

            // A stack shows as, for example, "20x" plus the name token, and a single item as the
            // bare token; Localize fills $msg_sold with that name and the coin count.
            string name = item.m_stack <= 1 ? item.m_shared.m_name : item.m_stack + "x" + item.m_shared.m_name;
            __instance.m_sellEffects.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$msg_sold", name, coins.ToString()), 0,
                item.m_shared.m_icons.Length != 0 ? item.m_shared.m_icons[0] : null, false);
            // Tells the trader a sale happened and rebuilds the lists. Returning false stops the
            // game's SellItem from running as well.
            CurrentTrader(__instance).OnSold();
            FillList.Invoke(__instance, null);
            return false;
        }

        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
        [HarmonyPostfix]
        private static void Shown(StoreGui __instance)
        {
            // Dropping destroyed boxes lets a rebuilt store get a fresh pair. Boxes are made only
            // at Haldor, then reused, and hidden at other traders.
            Boxes.RemoveAll(b => b.Rect == null);
            bool atHaldor = AtHaldor(__instance);
            if (atHaldor && Boxes.Count == 0)
                Create(__instance);
            foreach (Box box in Boxes)
                box.Rect.gameObject.SetActive(atHaldor);
            SyncToggles();
        }

        /// <summary>
        /// Set while SyncToggles writes isOn, so the toggles' listeners do not write the same value
        /// back into the settings.
        /// </summary>
        private static bool _updating;

        // Settings changed elsewhere (F1, the config file): show it in the boxes too.
        private static void SyncToggles()
        {
            _updating = true;
            foreach (Box box in Boxes)
            {
                // A toggle whose store was destroyed is skipped here and pruned by the next Shown.
                if (box.Toggle != null)
                    box.Toggle.isOn = box.Setting.Value;
            }
            _updating = false;
        }

        private static void Create(StoreGui gui)
        {
            // Without a sell button no boxes are made and Boxes stays empty, so the next Shown
            // tries again.
            if (gui.m_sellButton == null)
                return;

            // Left of the Sell button, each with its name beside it and a dark background.
            AddBox(gui, "Food", 168f, _sellFood, "Sell food",
                "Ticked: the Sell button also sells the food and feasts in your bag (after "
                + "valuables and hides). Your hotbar, extra slots and equipped items are never sold.");
            // Food's right edge sits 168 units left of the button and its label spans 162 to 102.
            // The 26-wide Hides box then spans 102 to 76, so the two pairs just meet.
            AddBox(gui, "Hides", 76f, _sellHides, "Sell hides",
                "Ticked: the Sell button also sells the hides, pelts and leather in your bag "
                + "(after valuables). Your hotbar, extra slots and equipped items are never sold.");
        }

        // One checkbox with its label, its right edge leftOfButton from the Sell button's,
        // and one hover tip for both.
        private static void AddBox(StoreGui gui, string label, float leftOfButton,
            ConfigEntry<bool> setting, string title, string tip)
        {
            RectTransform button = (RectTransform)gui.m_sellButton.transform;

            GameObject root = new GameObject("FentetorSell" + label + "Checkbox", typeof(RectTransform));
            // The box is placed under the button's parent with the button's anchors, so it moves
            // with the button.
            root.transform.SetParent(button.parent, false);
            RectTransform rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = button.anchorMin;
            // A right-middle pivot makes the position set below the box's right edge.
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(26f, 26f);

            Vector3[] corners = new Vector3[4];
            button.GetWorldCorners(corners);
            // Corners 0 and 1 are the button's bottom-left and top-left, so their average is the
            // middle of its left edge, converted to the parent's local space.
            Vector3 middle = button.parent.InverseTransformPoint((corners[0] + corners[1]) * 0.5f);
            rect.localPosition = new Vector3(middle.x - leftOfButton, middle.y, 0f);

            GameObject backGo = new GameObject("Background", typeof(RectTransform));
            backGo.transform.SetParent(rect, false);
            RectTransform back = (RectTransform)backGo.transform;
            back.anchorMin = Vector2.zero;
            back.anchorMax = Vector2.one;
            // Stretched to fill the 26 by 26 box.
            back.offsetMin = back.offsetMax = Vector2.zero;
            Image backdrop = backGo.AddComponent<Image>();
            Sprite slot = SlotSprite();
            if (slot != null)
            {
                backdrop.sprite = slot;
                // Sliced keeps the sprite's borders at any size. Without the sprite, the Image
                // stays a plain half-transparent black square.
                backdrop.type = Image.Type.Sliced;
            }
            backdrop.color = new Color(0f, 0f, 0f, 0.5f);

            // The store's own colour, taken from its sell button's label, so the tick
            // reads like its text.
            TMP_Text storeText = gui.m_sellButton.GetComponentInChildren<TMP_Text>(true);
            Color orange = storeText != null ? storeText.color : new Color(1f, 0.63f, 0.24f);

            GameObject tickGo = new GameObject("Checkmark", typeof(RectTransform));
            tickGo.transform.SetParent(back, false);
            RectTransform tick = (RectTransform)tickGo.transform;
            tick.anchorMin = Vector2.zero;
            tick.anchorMax = Vector2.one;
            // Offsets of 4 make the mark 34 by 34, overhanging the 26-unit box by 4 on each side.
            tick.offsetMin = new Vector2(-4f, -4f);
            tick.offsetMax = new Vector2(4f, 4f);
            Image mark = tickGo.AddComponent<Image>();
            mark.sprite = TickSprite();
            mark.color = orange;
            // The mark takes no pointer hits; the backdrop is the toggle's target graphic.
            mark.raycastTarget = false;

            if (storeText != null)
            {
                // Beside the box, not over it, in the store's font and colour.
                GameObject labelGo = new GameObject("Label", typeof(RectTransform));
                labelGo.transform.SetParent(rect, false);
                RectTransform text = (RectTransform)labelGo.transform;
                // A right-edge anchor with a left pivot starts the label 6 units right of the box,
                // 60 wide and as tall as the box.
                text.anchorMin = new Vector2(1f, 0f);
                text.anchorMax = new Vector2(1f, 1f);
                text.pivot = new Vector2(0f, 0.5f);
                text.anchoredPosition = new Vector2(6f, 0f);
                text.sizeDelta = new Vector2(60f, 0f);
                TextMeshProUGUI labelText = labelGo.AddComponent<TextMeshProUGUI>();
                labelText.font = storeText.font;
                labelText.fontSize = 18f;
                labelText.color = orange;
                labelText.alignment = TextAlignmentOptions.MidlineLeft;
                labelText.text = label;
                labelText.raycastTarget = false;
            }

            Toggle toggle = root.AddComponent<Toggle>();
            toggle.targetGraphic = backdrop;
            toggle.graphic = mark;
            // isOn is set before the listener is added, so the starting value is not written back
            // to the setting.
            toggle.isOn = setting.Value;
            toggle.onValueChanged.AddListener(on =>
            {
                if (!_updating)
                    setting.Value = on;
            });

            // The hover tip uses the inventory's own tooltip prefab; without it, none is shown.
            UITooltip tooltip = root.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = InventoryGui.instance?.m_playerGrid?.m_elementPrefab?
                .GetComponent<UITooltip>()?.m_tooltipPrefab;
            tooltip.Set(title, tip, null, new Vector2());
            // Registered so SyncToggles, Shown and OnDestroy can reach it.
            Boxes.Add(new Box {Rect = rect, Toggle = toggle, Setting = setting});
        }

        // The slot background behind a checkbox is the inventory grid's own item background.
        private static Sprite SlotSprite()
        {
            GameObject element = InventoryGui.instance?.m_playerGrid?.m_elementPrefab;
            if (element == null)
                return null;
            // Inactive children are searched too, and the sprite is matched by its asset name;
            // null if no image uses it.
            foreach (Image image in element.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite != null && image.sprite.name == "item_background")
                    return image.sprite;
            }
            return null;
        }

        private static Sprite _tick;

        // A check mark drawn once: two distance-to-segment strokes, antialiased into the
        // alpha, tinted by the image that shows it.
        private static Sprite TickSprite()
        {
            // Built once and shared by both boxes for as long as the static lives.
            if (_tick != null)
                return _tick;
            const int size = 32;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "FentetorSellTick", filterMode = FilterMode.Bilinear
            };
            // Pixel coordinates with y up: a short stroke from the left down to the bend, then a
            // long one up to the top right.
            Vector2 left = new Vector2(6f, 16f);
            Vector2 bend = new Vector2(13f, 8.5f);
            Vector2 right = new Vector2(26.5f, 25f);
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distances are measured from pixel centres.
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float distance = Mathf.Min(SegmentDistance(p, left, bend), SegmentDistance(p, bend, right));
                    // Alpha is full within 1.6 of a stroke and fades to zero at 2.6; a pixel 2.0
                    // away gets 0.6, stored as 153.
                    float alpha = Mathf.Clamp01(2.6f - distance);
                    // White, so the mark's Image colour sets the tick's final colour.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            _tick = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            return _tick;
        }

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // t is the projection of p onto ab, clamped to 0..1 so points past an end measure to
            // that endpoint. Example: a=(0,0), b=(10,0), p=(12,3) gives t=1.2, clamped to 1, so
            // the distance to (10,0) is about 3.6.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
