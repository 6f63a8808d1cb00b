/*
 * Adds a "To Backpacks" button beside Store Nearby's button that moves items from the player's
 * inventory into the backpacks they carry, and an "Auto:" button on an open backpack's panel that
 * picks what each backpack takes. Start finds the backpack, Store Nearby and Epic Loot members by
 * reflection and turns the module off if a required one is missing. Update rescans at most every
 * quarter second to decide which buttons show. The chosen mode lives in each backpack item's
 * custom data, so Targets, TooltipLine and the mode button all read the same setting. A click runs
 * Store, which moves items in two passes through Put, then saves every backpack that changed and
 * recomputes the carried weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StoreInBackpacks
{
    /// <summary>
    /// Static fields hold the UI and reflection state, because the Harmony postfixes and button
    /// callbacks are static and reach it without an instance.
    /// </summary>
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.storeinbackpacks";
        public const string Name = "Fentetor's Store In Backpacks";
        public const string Version = "1.0.0";

        /// <summary>
        /// Used both as the button text and as the tooltip prefix, so the two always match.
        /// </summary>
        private const string Label = "To Backpacks";
        /// <summary>
        /// Custom-data key on a backpack item. The stored value is "materials" or "loot"; with no
        /// entry the backpack is Off.
        /// </summary>
        private const string ModeKey = "fentetor.storeinbackpacks.mode";
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Looked up by name. Start turns the module off when it is null, and Store calls it after
        /// moving items so the carried weight drops.
        /// </summary>
        private static readonly MethodInfo UpdateTotalWeight =
            AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");

        /// <summary>
        /// Reads InventoryGui's open container. It is null when only the player's own inventory is
        /// shown, and Update uses that to tell the two views apart.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        private static ConfigEntry<bool> _worn;
        private static ManualLogSource _log;

        /// <summary>
        /// Backpack-mod handles, filled in Start. Each stays null when its type or member is not
        /// found, and Start checks all of these before anything is patched.
        /// </summary>
        private static MethodInfo _isBackpack;
        private static MethodInfo _isThisEquipped;
        private static MethodInfo _data;
        private static MethodInfo _getOrCreate;
        private static MethodInfo _getInventory;
        private static MethodInfo _save;
        private static FieldInfo _loading;
        private static FieldInfo _backpackIsOpen;
        /// <summary>
        /// Store Nearby handles. Start requires Button, while Running, Sendable and KeepsRow may be
        /// missing and then have fallbacks.
        /// </summary>
        private static FieldInfo _storeNearbyButton;
        private static FieldInfo _storeNearbyRunning;
        private static MethodInfo _sendable;
        private static MethodInfo _keepsRow;
        /// <summary>
        /// Loot handles are all optional. Without IsMagic, IsLoot never matches, so the Loot pass
        /// moves nothing.
        /// </summary>
        private static MethodInfo _isMagic;
        private static MethodInfo _isUnidentified;
        private static MethodInfo _isFavourite;

        /// <summary>
        /// Created on first need by copying Store Nearby's button, and destroyed in OnDestroy.
        /// </summary>
        private static Button _button;

        private void Awake()
        {
            // Kept in a static field so static helpers and patches can log.
            _log = Logger;

            _worn = Config.Bind("General", "Fill the worn backpack", true,
                "The backpack you wear also gets items (after the backpacks you carry), as its Auto mode says. " +
                "Off: only the backpacks you carry in your inventory are filled.");
        }

        private void Start()
        {
            Type items = AccessTools.TypeByName("AdventureBackpacks.Extensions.ItemDataExtensions");
            Type players = AccessTools.TypeByName("AdventureBackpacks.Extensions.PlayerExtensions");
            Type component = AccessTools.TypeByName("AdventureBackpacks.Components.BackpackComponent");
            Type itemInfo = AccessTools.TypeByName("Vapok.Common.Managers.ItemInfo");

            _isBackpack = AccessTools.Method(items, "IsBackpack", new[] { typeof(ItemDrop.ItemData) });
            _isThisEquipped = AccessTools.Method(players, "IsThisBackpackEquipped", new[] { typeof(Player), typeof(ItemDrop.ItemData) });
            _data = AccessTools.Method(AccessTools.TypeByName("Vapok.Common.Managers.ItemExtensions"), "Data", new[] { typeof(ItemDrop.ItemData) });
            // GetOrCreate is generic, so it is closed over the component type. Invoking it on an
            // item's data then yields that backpack's component, from which ComponentOf reads the
            // inventory.
            _getOrCreate = itemInfo != null && component != null
                ? AccessTools.Method(itemInfo, "GetOrCreate")?.MakeGenericMethod(component)
                : null;
            _getInventory = AccessTools.Method(component, "GetInventory");
            _save = AccessTools.Method(component, "Save", new[] { typeof(Inventory) });
            _loading = AccessTools.Field(component, "IsLoadingInventory");
            _backpackIsOpen = AccessTools.Field(
                AccessTools.TypeByName("AdventureBackpacks.Patches.InventoryGuiPatches"), "BackpackIsOpen");

            Type storeNearby = AccessTools.TypeByName("StoreNearby.Plugin");
            if (storeNearby != null)
            {
                _storeNearbyButton = AccessTools.Field(storeNearby, "Button");
                _storeNearbyRunning = AccessTools.Field(storeNearby, "Running");

                _sendable = AccessTools.Method(storeNearby, "Sendable", new[] { typeof(ItemDrop.ItemData), typeof(Inventory) });
                _keepsRow = AccessTools.Method(storeNearby, "KeepsRow", new[] { typeof(int) });
            }

            Type epicLoot = AccessTools.TypeByName("EpicLoot.ItemDataExtensions");
            _isMagic = AccessTools.Method(epicLoot, "IsMagic", new[] { typeof(ItemDrop.ItemData) });
            _isUnidentified = AccessTools.Method(epicLoot, "IsUnidentified", new[] { typeof(ItemDrop.ItemData) });
            _isFavourite = AccessTools.Method(
                AccessTools.TypeByName("EpicLoot.Compatibility.ItemFavorites"), "IsProtected", new[] { typeof(ItemDrop.ItemData) });

            // Store Nearby's button is required because the new button is copied from it and
            // placed against it. Returning here skips PatchModule and the tooltip patch as well,
            // so nothing of the module runs.
            if (_isBackpack == null || _isThisEquipped == null || _data == null ||
                _getOrCreate == null || _getInventory == null || _save == null ||
                _loading == null || _storeNearbyButton == null || UpdateTotalWeight == null)
            {
                Logger.LogWarning("Store In Backpacks is off: this Adventure Backpacks version has no code we know, or Store Nearby is missing.");
                enabled = false;
                return;
            }

            // Without Sendable, the fallback rule in Sendable decides which stacks may leave the
            // inventory.
            if (_sendable == null)
            {
                Logger.LogWarning("Store Nearby's rules were not found: the hotbar, worn gear and quest items stay, everything else is stored.");
            }

            // Picks the public static GetTooltip overload that returns a string and takes the item
            // first, preferring the one with the most parameters. TooltipLine binds the item by
            // position (__0), so it works with any of these overloads.
            MethodInfo tooltip = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string) &&
                            m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
                .OrderByDescending(m => m.GetParameters().Length)
                .FirstOrDefault();
            if (tooltip != null)
            {
                ModuleHarmony.Patch(tooltip, postfix: new HarmonyMethod(typeof(Plugin), nameof(TooltipLine)));
            }

            PatchModule(typeof(Plugin));
        }

        private void OnDestroy()
        {
            // The buttons are cloned scene objects that would outlive the module, so they are
            // destroyed here.
            if (_button != null)
            {
                Destroy(_button.gameObject);
            }

            // Called before the mode button is destroyed so the container name it hid is shown
            // again.
            HideModeButton();
            if (_modeButton != null)
            {
                Destroy(_modeButton.gameObject);
            }
            // Every field is static, so all cached references are cleared here and a later
            // instance starts from a clean state.
            _modeButton = null;
            _button = null;
            _openBackpack = null;
            _seenContainer = null;
            _seenInventory = null;
        }

        // Keep the heading in step with our buttons, in the same frame the panel changes.
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPostfix]
        private static void AfterContainerUpdate(InventoryGui __instance)
        {
            Player player = Player.m_localPlayer;
            Container container = CurrentContainer(__instance);
            if (player == null || container == null)
            {
                return;
            }

            // The ContainsItem check drops a backpack that is no longer carried. The else branch
            // only acts when a name was hidden, so nothing is undone when the mode button never
            // showed.
            ItemDrop.ItemData backpack = CurrentBackpack(player, container);
            if (backpack != null && player.GetInventory().ContainsItem(backpack))
            {
                ShowModeButton(__instance);
            }
            else if (_hiddenName != null)
            {
                HideModeButton();
            }
        }

        // OpenBackpack walks the whole inventory, so it runs again only when the open container changes.
        private static ItemDrop.ItemData CurrentBackpack(Player player, Container container)
        {
            Inventory inventory = container.GetInventory();
            // Checks both the container and its inventory by reference, so a new inventory behind
            // the same container also triggers a rescan.
            if (container != _seenContainer || !ReferenceEquals(inventory, _seenInventory))
            {
                _seenContainer = container;
                _seenInventory = inventory;
                _openBackpack = OpenBackpack(player, container);
            }

            return _openBackpack;
        }

        /// <summary>
        /// A Harmony postfix that returns a string replaces the tooltip. For a backpack set to
        /// Materials it appends "\n&lt;color=orange&gt;To Backpacks:&lt;/color&gt; takes new
        /// materials". An item with no mode entry keeps its tooltip unchanged.
        /// </summary>
        private static string TooltipLine(string __result, ItemDrop.ItemData __0)
        {
            Mode mode = ModeOf(__0);
            if (mode == Mode.Off)
            {
                return __result;
            }

            string filter = mode == Mode.Materials ? "takes new materials" : "takes Epic Loot gear";
            return __result + "\n<color=orange>" + Label + ":</color> " + filter;
        }

        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // When the inventory is closed, everything is hidden and _nextCheck is reset to 0, so
            // the first frame after reopening rescans at once.
            if (gui == null || player == null || !InventoryGui.IsVisible())
            {
                Hide(_button);
                HideModeButton();
                _openBackpack = null;
                _nextCheck = 0f;
                return;
            }

            if (FentetorStorage.ChestCheckbox.Closing(gui))
            {
                return;
            }

            Container container = CurrentContainer(gui);
            // Whole-inventory scans run at most every 0.25 s of unscaled time, so they keep
            // working when the game's time scale changes. A check at 10.10 s sets the next one to
            // 10.35 s.
            bool check = Time.unscaledTime >= _nextCheck;
            if (check)
            {
                _nextCheck = Time.unscaledTime + 0.25f;
            }

            // The mode button names the backpack whose contents are shown, or the worn one.
            if (container != null)
            {
                // Refreshes at once when the container changes. The periodic check below also
                // catches changes inside the same container, such as the backpack being moved.
                CurrentBackpack(player, container);
                if (check)
                {
                    _openBackpack = OpenBackpack(player, container);
                }

                if (_openBackpack != null && player.GetInventory().ContainsItem(_openBackpack))
                {
                    ShowModeButton(gui);
                }
                else
                {
                    HideModeButton();
                }
            }
            else
            {
                // With no container open, the cache keys are cleared so reopening the same
                // container is scanned again.
                _openBackpack = null;
                _seenContainer = null;
                _seenInventory = null;
                HideModeButton();
            }

            // Read every frame from the other plugin's static field, since that object is what the
            // new button copies and follows.
            Button storeNearby = _storeNearbyButton.GetValue(null) as Button;
            // The button shows only on the plain inventory view: no container and no crafting
            // station open, and Store Nearby's own button visible.
            bool nearbyActive = storeNearby != null && storeNearby.gameObject.activeInHierarchy
                && container == null && player.GetCurrentCraftingStation() == null;

            if (nearbyActive && check)
            {
                // Between checks, the last result is used, so a backpack added or removed shows up
                // within a quarter second.
                _hasTarget = Targets(player).Count > 0;
            }

            if (!nearbyActive || !_hasTarget)
            {
                Hide(_button);
                return;
            }

            // When Copy fails it returns null and logs, and the copy is tried again on the next
            // frame.
            if (_button == null)
            {
                _button = Copy(storeNearby, "FentetorStoreInBackpacks", Label, StoreClicked);
            }

            if (_button == null)
            {
                return;
            }

            if (!_button.gameObject.activeSelf)
            {
                _button.gameObject.SetActive(true);
            }

            // Three quarters of Store Nearby's width, placed just to its left.
            PlaceLeftOf(_button.transform as RectTransform, storeNearby.transform as RectTransform, 0.75f);
        }

        private static void Hide(Button button)
        {
            if (button != null && button.gameObject.activeSelf)
            {
                button.gameObject.SetActive(false);
            }
        }

        private static void ShowModeButton(InventoryGui gui)
        {
            // The mode button is placed against Stack All, so it shows only while that button is
            // visible.
            Button stackAll = gui.m_stackAllButton != null && gui.m_stackAllButton.gameObject.activeInHierarchy
                ? gui.m_stackAllButton
                : null;
            if (stackAll == null)
            {
                HideModeButton();
                return;
            }

            if (_modeButton == null)
            {
                _modeButton = Copy(stackAll, "FentetorBackpackAutoMode", "", CycleMode);
            }

            if (_modeButton == null)
            {
                return;
            }

            // The enum name forms the label, for example "Auto: Loot". It is set every frame, so
            // it follows the backpack now open.
            SetLabel(_modeButton, "Auto: " + ModeOf(_openBackpack));
            if (!_modeButton.gameObject.activeSelf)
            {
                _modeButton.gameObject.SetActive(true);
            }

            PlaceLeftOf(_modeButton.transform as RectTransform, stackAll.transform as RectTransform, 1.25f);

            // The panel name is hidden to make room and remembered. Because only a name that was
            // enabled is recorded, a name hidden by other code is not turned back on later.
            if (gui.m_containerName != null && gui.m_containerName.enabled)
            {
                gui.m_containerName.enabled = false;
                _hiddenName = gui.m_containerName;
            }
        }

        private static void HideModeButton()
        {
            // Hides the mode button and restores the panel name that ShowModeButton hid, if it hid
            // one.
            Hide(_modeButton);
            if (_hiddenName != null)
            {
                _hiddenName.enabled = true;
            }
            _hiddenName = null;
        }

        private static Button Copy(Button source, string name, string label, UnityEngine.Events.UnityAction click)
        {
            try
            {
                // The clone is placed under the source's parent with local layout kept, so it
                // inherits the source's look and canvas.
                GameObject copy = Instantiate(source.gameObject, source.transform.parent, false);
                copy.name = name;

                foreach (TMP_Text text in copy.GetComponentsInChildren<TMP_Text>(true))
                {
                    // Auto-sizing lets a longer label fit the narrower copy. With a source size of
                    // 20, the maximum is 17; with a size of 12, the maximum stays at 12.
                    text.enableAutoSizing = true;
                    text.fontSizeMin = 10f;
                    text.fontSizeMax = Mathf.Max(12f, text.fontSize * 0.85f);
                }

                foreach (Text text in copy.GetComponentsInChildren<Text>(true))
                {
                    text.resizeTextForBestFit = true;
                    text.resizeTextMinSize = 10;
                }

                Button button = copy.GetComponent<Button>();
                // A fresh event drops every listener that came with the clone, so a click runs
                // only the given action.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(click);
                button.interactable = true;
                SetLabel(button, label);
                return button;
            }
            catch (Exception e)
            {
                // Returns null instead of throwing, so the caller just skips the button this
                // frame.
                _log?.LogWarning("Could not make the " + name + " button: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets every TextMeshPro and legacy Text child, so the label changes whichever kind the
        /// source button uses.
        /// </summary>
        private static void SetLabel(Button button, string label)
        {
            foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
            {
                // Writes only on change, because ShowModeButton calls this every frame.
                if (text.text != label)
                {
                    text.text = label;
                }
            }

            foreach (Text text in button.GetComponentsInChildren<Text>(true))
            {
                if (text.text != label)
                {
                    text.text = label;
                }
            }
        }

        private static void PlaceLeftOf(RectTransform rect, RectTransform other, float scale)
        {
            // Both rects must share a parent for anchoredPosition to use the same frame.
            if (rect.parent != other.parent)
            {
                rect.SetParent(other.parent, false);
            }

            rect.anchorMin = other.anchorMin;
            rect.anchorMax = other.anchorMax;
            rect.pivot = other.pivot;

            Vector2 size = other.rect.size;
            float width = size.x * scale;
            rect.sizeDelta = new Vector2(width, size.y);

            // Moves left by the part of the other button left of its pivot, plus the part of this
            // one right of its own pivot, plus a 6-unit gap. With pivot 0.5, width 100 and scale
            // 0.75, the offset is 50 + 37.5 + 6 = 93.5, so this button's right edge ends 6 units
            // left of the other's left edge.
            float offset = size.x * other.pivot.x + width * (1f - other.pivot.x) + 6f;
            rect.anchoredPosition = other.anchoredPosition - new Vector2(offset, 0f);
        }

        private static Button _modeButton;
        /// <summary>
        /// Unscaled time of the next allowed scan. Setting it to 0 forces a scan on the next
        /// Update.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Cached result of the last Targets scan, which decides whether the To Backpacks button
        /// shows.
        /// </summary>
        private static bool _hasTarget;
        private static ItemDrop.ItemData _openBackpack;   // the backpack the Auto mode button belongs to
        private static TMP_Text _hiddenName;              // the panel name, hidden while the button shows the choice
        /// <summary>
        /// Cache keys for CurrentBackpack. When either changes, OpenBackpack runs again.
        /// </summary>
        private static Container _seenContainer;
        private static Inventory _seenInventory;

        /// <summary>
        /// CycleMode steps through these values in declaration order, and their names form the
        /// button label.
        /// </summary>
        private enum Mode
        {
            Off,
            Materials,
            Loot
        }

        private sealed class Target
        {
            public ItemDrop.ItemData Item;
            /// <summary>
            /// The backpack component: needed to call Save and to read its loading flag after items
            /// are moved.
            /// </summary>
            public object Component;
            public Inventory Inventory;
            public Mode Mode;
            /// <summary>
            /// Set by Put when anything arrives. Only backpacks with this set are saved.
            /// </summary>
            public bool Changed;
        }

        // One setting per backpack, kept in the item's custom data. Off is no entry.
        private static Mode ModeOf(ItemDrop.ItemData backpack)
        {
            string name;
            if (backpack?.m_customData == null || !backpack.m_customData.TryGetValue(ModeKey, out name))
            {
                return Mode.Off;
            }

            // Any value other than these two strings counts as Off.
            switch (name)
            {
                case "materials":
                    return Mode.Materials;
                case "loot":
                    return Mode.Loot;
                default:
                    return Mode.Off;
            }
        }

        private static void CycleMode()
        {
            ItemDrop.ItemData backpack = _openBackpack;
            if (backpack == null)
            {
                return;
            }

            // Cycles Off → Materials → Loot → Off. Off removes the entry instead of storing a
            // value.
            Mode mode = ModeOf(backpack) == Mode.Off ? Mode.Materials
                : ModeOf(backpack) == Mode.Materials ? Mode.Loot : Mode.Off;
            if (mode == Mode.Off)
            {
                backpack.m_customData.Remove(ModeKey);
            }
            else
            {
                backpack.m_customData[ModeKey] = mode == Mode.Materials ? "materials" : "loot";
            }

            if (_modeButton != null)
            {
                // Updated at once, so the new choice shows before the next Update.
                SetLabel(_modeButton, "Auto: " + mode);
            }

            // Forces the next Update to rescan, because whether any target exists can depend on
            // the new mode.
            _hasTarget = false;
            _nextCheck = 0f;
        }

        // The carried backpack whose contents the container shows. When it shows none of them
        // and the backpack panel is open, the one you wear counts.
        private static ItemDrop.ItemData OpenBackpack(Player player, Container container)
        {
            Inventory shown = container.GetInventory();
            ItemDrop.ItemData worn = null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!IsBackpack(item))
                {
                    continue;
                }

                // Matches the backpack whose inventory object is the one the open container shows;
                // the first match wins.
                if (shown != null && ReferenceEquals(InventoryOf(item), shown))
                {
                    return item;
                }

                // If several carried backpacks report being equipped, the last one found is kept.
                if ((bool)_isThisEquipped.Invoke(null, new object[] { player, item }))
                {
                    worn = item;
                }
            }

            // The worn backpack counts only while the backpack panel is open. With no match, null
            // hides the mode button.
            bool panelOpen = _backpackIsOpen != null && (bool)_backpackIsOpen.GetValue(null);
            return panelOpen ? worn : null;
        }

        private static bool IsBackpack(ItemDrop.ItemData item)
        {
            try
            {
                // A lookup that throws counts as not a backpack, so one bad item does not break
                // the scan.
                return item != null && (bool)_isBackpack.Invoke(null, new object[] { item });
            }
            catch
            {
                return false;
            }
        }

        private static object ComponentOf(ItemDrop.ItemData backpack)
        {
            // Exceptions are not caught here: InventoryOf and Targets catch them.
            object data = _data.Invoke(null, new object[] { backpack });
            return data == null ? null : _getOrCreate.Invoke(data, new object[] { "" });
        }

        private static Inventory InventoryOf(ItemDrop.ItemData backpack)
        {
            try
            {
                object component = ComponentOf(backpack);
                return component != null ? _getInventory.Invoke(component, null) as Inventory : null;
            }
            catch
            {
                return null;
            }
        }

        // The carried backpacks first, the worn one last.
        private static List<Target> Targets(Player player)
        {
            List<Target> targets = new List<Target>();
            Target worn = null;

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!IsBackpack(item))
                {
                    continue;
                }

                bool isWorn = (bool)_isThisEquipped.Invoke(null, new object[] { player, item });
                // With the config off, the worn backpack is skipped, and only backpacks carried in
                // the inventory are filled.
                if (isWorn && !_worn.Value)
                {
                    continue;
                }

                try
                {
                    object component = ComponentOf(item);
                    Inventory inventory = component != null ? _getInventory.Invoke(component, null) as Inventory : null;
                    // A backpack whose inventory cannot be read is skipped, not treated as empty.
                    if (inventory == null)
                    {
                        continue;
                    }

                    Target target = new Target { Item = item, Component = component, Inventory = inventory, Mode = ModeOf(item) };
                    if (isWorn)
                    {
                        worn = target;
                    }
                    else
                    {
                        targets.Add(target);
                    }
                }
                catch (Exception e)
                {
                    _log?.LogWarning("Could not read a backpack: " + e.Message);
                }
            }

            // The worn one goes last, so Store fills carried backpacks before it.
            if (worn != null)
            {
                targets.Add(worn);
            }

            return targets;
        }

        private static void StoreClicked()
        {
            Player player = Player.m_localPlayer;
            // Nothing is stored for a dead or missing player.
            if (player == null || player.IsDead())
            {
                return;
            }

            try
            {
                Store(player);
            }
            catch (Exception e)
            {
                // Any failure is logged with its stack trace instead of escaping into the button's
                // click event.
                _log?.LogError("To Backpacks failed: " + e);
            }
        }

        private static void Store(Player player)
        {
            Inventory from = player.GetInventory();
            List<Target> targets = Targets(player);
            // With no backpack to fill, Store returns without showing a message.
            if (targets.Count == 0)
            {
                return;
            }

            // moved counts units across stacks, for example 20 wood plus 3 stone gives 23. looted
            // counts the Puts that moved Loot-pass gear.
            int moved = 0;
            int looted = 0;

            // First pass: items a backpack already holds go into it, the rest into backpacks set to Materials.
            foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
            {
                // Backpacks are never moved into other backpacks.
                if (item == null || item.m_shared == null || item.m_stack <= 0 || IsBackpack(item))
                {
                    continue;
                }

                // This is either the whole stack or 0, set by Store Nearby's rule or by the
                // fallback.
                int left = Sendable(from, item);
                if (left <= 0)
                {
                    continue;
                }

                foreach (Target target in targets)
                {
                    if (left <= 0)
                    {
                        break;
                    }

                    // A backpack that holds an item with the same name takes it first, in target
                    // order. With 50 wood, a backpack holding wood with room for 30 takes 30, and
                    // the other 20 go on to a Materials backpack below.
                    if (Holds(target.Inventory, item))
                    {
                        left -= Put(from, target, item, left, ref moved);
                    }
                }

                foreach (Target target in targets)
                {
                    if (left <= 0)
                    {
                        break;
                    }

                    // A Materials backpack takes whatever is left. A backpack already tried above
                    // has no room left, so Put returns 0 for it.
                    if (target.Mode == Mode.Materials)
                    {
                        left -= Put(from, target, item, left, ref moved);
                    }
                }
            }

            // Second pass, for backpacks set to Loot: Epic Loot gear.
            if (targets.Any(t => t.Mode == Mode.Loot))
            {
                foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
                {
                    if (!IsLoot(player, from, item))
                    {
                        continue;
                    }

                    foreach (Target target in targets)
                    {
                        // ContainsItem stops further tries once the item is gone. Each Put offers
                        // the item's current stack.
                        if (target.Mode == Mode.Loot && from.ContainsItem(item))
                        {
                            int before = moved;
                            Put(from, target, item, item.m_stack, ref moved);
                            // The item's stack can shrink during a partial move, so success is
                            // judged by the change in moved, not by Put's result.
                            if (moved > before)
                            {
                                looted++;
                                if (!from.ContainsItem(item))
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            foreach (Target target in targets.Where(t => t.Changed))
            {
                // Save is skipped while the component reports it is loading its inventory.
                if (!(bool)_loading.GetValue(target.Component))
                {
                    _save.Invoke(target.Component, new object[] { target.Inventory });
                }
            }

            UpdateTotalWeight.Invoke(from, null);

            string message;
            // Zero moved units gives the "Nothing to store" message. One gives "Stored 1 item",
            // more give the plural, and a note on Epic Loot pieces is added when any Loot Put
            // succeeded.
            if (moved == 0)
            {
                message = "Nothing to store: no backpack holds or takes any of these items";
            }
            else
            {
                message = string.Format("Stored {0} item{1} in your backpacks", moved, moved == 1 ? "" : "s");
                if (looted > 0)
                {
                    message += string.Format(" ({0} Epic Loot piece{1})", looted, looted == 1 ? "" : "s");
                }
            }
            player.Message(MessageHud.MessageType.Center, message);
        }

        private static int Put(Inventory from, Target target, ItemDrop.ItemData item, int amount, ref int moved)
        {
            // At most the asked amount and at most what Room says fits. With nothing to fit, Put
            // moves nothing and returns 0.
            int fit = Mathf.Min(amount, Room(target.Inventory, item));
            if (fit <= 0)
            {
                return 0;
            }

            int done;
            // When the whole stack fits, it moves as one item. If part is left behind, done is how
            // much the stack shrank.
            if (fit >= item.m_stack)
            {
                int stack = item.m_stack;
                target.Inventory.MoveItemToThis(from, item);
                done = from.ContainsItem(item) ? stack - item.m_stack : stack;
            }
            else
            {
                // When only part fits, a clone holding that part is added. A failed AddItem leaves
                // the unadded count on the clone, and only what was added is removed from the
                // source. With a stack of 50 and room for 30, 30 go in and 20 stay.
                ItemDrop.ItemData share = item.Clone();
                share.m_stack = fit;
                done = target.Inventory.AddItem(share) ? fit : fit - share.m_stack;
                if (done > 0)
                {
                    from.RemoveItem(item, done);
                }
            }

            if (done <= 0)
            {
                return 0;
            }

            moved += done;
            target.Changed = true;
            // Returns the units moved. It also adds them to moved and marks the backpack for
            // saving.
            return done;
        }

        private static bool Holds(Inventory inventory, ItemDrop.ItemData item)
        {
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
            {
                // Items match by shared name only, so any quality or world level counts.
                if (held != null && held.m_shared != null && held.m_shared.m_name == item.m_shared.m_name)
                {
                    return true;
                }
            }

            return false;
        }

        private static int Room(Inventory inventory, ItemDrop.ItemData item)
        {
            int empty = inventory.GetEmptySlots();
            if (item.m_shared.m_maxStackSize <= 1)
            {
                // A non-stacking item needs one empty slot. Then its whole stack fits; otherwise
                // nothing does.
                return empty > 0 ? item.m_stack : 0;
            }

            // Free space in existing stacks with the same name and world level, plus every empty
            // slot filled to max. With a max of 50, one stack of 40 and 2 empty slots, the room is
            // 10 + 100 = 110.
            return inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + empty * item.m_shared.m_maxStackSize;
        }

        // Epic Loot gear: magic or unidentified items that are not worn, not in a kept row and not protected.
        private static bool IsLoot(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            // Backpacks and anything equipped are never loot.
            if (item == null || item.m_shared == null || _isMagic == null ||
                IsBackpack(item) || item.m_equipped || player.IsItemEquiped(item))
            {
                return false;
            }

            if (KeptRow(item.m_gridPos.y, inventory.GetHeight()))
            {
                return false;
            }

            try
            {
                // Magic counts only for equipable items. Unidentified counts whenever its handle
                // exists.
                bool magic = item.IsEquipable() && (bool)_isMagic.Invoke(null, new object[] { item });
                bool unidentified = _isUnidentified != null && (bool)_isUnidentified.Invoke(null, new object[] { item });
                if (!magic && !unidentified)
                {
                    return false;
                }

                // An item flagged by IsProtected stays. Without that handle, no item counts as
                // protected.
                return _isFavourite == null || !(bool)_isFavourite.Invoke(null, new object[] { item });
            }
            catch
            {
                // A failing lookup makes the item not loot.
                return false;
            }
        }

        private static bool StoreNearbyRuns
        {
            // Store Nearby's rules are used only while its Running flag is set.
            get { return _storeNearbyRunning != null && (bool)_storeNearbyRunning.GetValue(null); }
        }

        private static bool KeptRow(int row, int height)
        {
            try
            {
                // Defers to Store Nearby's kept rows when available and running. If that fails or
                // is absent, only the top row is kept.
                if (_keepsRow != null && StoreNearbyRuns)
                {
                    return (bool)_keepsRow.Invoke(null, new object[] { row });
                }
            }
            catch
            {
                // Fall through to the top row.
            }

            return row == 0;
        }

        // Store Nearby's own rule, so the hotbar, worn gear and quest items are left alone.
        private static int Sendable(Inventory inventory, ItemDrop.ItemData item)
        {
            // Store Nearby's rule decides the whole stack: all of it or none.
            if (_sendable != null && StoreNearbyRuns)
            {
                try
                {
                    bool ok = (bool)_sendable.Invoke(null, new object[] { item, inventory });
                    return ok ? item.m_stack : 0;
                }
                catch (Exception e)
                {
                    _log?.LogWarning("Store Nearby's rules failed for an item: " + e.Message);
                }
            }

            // Fallback: equipped items, quest items and the top inventory row stay. Everything
            // else may go with its whole stack.
            return item.m_equipped || item.m_shared.m_questItem || item.m_gridPos.y == 0 ? 0 : item.m_stack;
        }
    }
}
