using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LighterInventory
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.lighterinventory";
        public const string Name = "Fentetor's Lighter Inventory";
        public const string Version = "1.0.0";

        // What is on the cursor.
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        // What each screen showed when it was last drawn.
        sealed class Drawn { public Inventory Inventory; public ItemDrop.ItemData Drag; public int Changes; public float At; }
        /// <summary>
        /// Keyed by the Unity object doing the drawing: a grid, the craft button, or the gui for
        /// the slots panel. OnDestroy clears it.
        /// </summary>
        static readonly Dictionary<UnityEngine.Object, Drawn> Screens = new Dictionary<UnityEngine.Object, Drawn>();

        static ConfigEntry<int> _interval;

        // An equipment slots mod, when installed: its player preview and its info tab.
        static AccessTools.FieldRef<int> _previewFrame;
        static Func<bool> _infoTab;

        // Raised by every inventory change, of any inventory.
        static int _changes;

        void Awake()
        {
            // Clamped to 0–500 ms.
            _interval = Config.Bind("General", "Redraw at least every (ms)", 100,
                new ConfigDescription("How often items are redrawn when nothing changed. Anything that changes is redrawn at once. " +
                                      "0 = every frame, like normal.",
                    new AcceptableValueRange<int>(0, 500)));

            PatchModule(typeof(Plugin));

            MethodInfo slotPanel = AccessTools.Method(AccessTools.TypeByName("CDEV.EquipmentSlots.SlotPanel"), "Refresh");
            FieldInfo slotLast = AccessTools.Field(AccessTools.TypeByName("CDEV.EquipmentSlots.PlayerPreview"), "s_lastFrame");
            // Without both equipment-slot members, that mod is left unpatched and the rest of this
            // module still works.
            if (slotPanel == null || slotLast == null) return;

            _previewFrame = AccessTools.StaticFieldRefAccess<int>(slotLast);
            MethodInfo tabGetter = AccessTools.PropertyGetter(AccessTools.TypeByName("CDEV.EquipmentSlots.SlotPanel"), "InfoMode");
            // The delegate is bound with no target, so this needs a static getter. It stays null
            // when the getter is absent, and then the preview is always marked drawn on a skip.
            _infoTab = (Func<bool>)(tabGetter != null ? Delegate.CreateDelegate(typeof(Func<bool>), tabGetter) : null);
            // Patched by hand, because the type is only found at run time.
            ModuleHarmony.Patch(slotPanel, prefix: new HarmonyMethod(typeof(Plugin), nameof(Panel)));
        }

        /// <summary>
        /// Shows every row this module hid and drops the scroll listener, so the recipe list is
        /// left whole.
        /// </summary>
        void OnDestroy()
        {
            Screens.Clear();
            ShowAllRows();
            Unhook();
        }

        // ----- Crafting: only the rows in view are redrawn ------------------

        static readonly Dictionary<Recipe, bool> Listed = new Dictionary<Recipe, bool>();
        static readonly Vector3[] Corners = new Vector3[4];
        static InventoryGui _listGui;
        static ScrollRect _listScroll;
        static string _listOrder;

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool KeepList(InventoryGui __instance, List<Recipe> recipes)
        {
            // Returning false skips the game's UpdateRecipeList, so the rows and separators it
            // built stay as they are.
            if (Unchanged(__instance, recipes)) return false;

            // Pooled rows that a shorter list left behind carry the previous recipe until they are scrolled off.
            foreach (InventoryGui.RecipeDataPair pair in __instance.m_availableRecipes)
            {
                // Only rows the new pass lists come back, through ShowRowsInView after
                // UpdateCraftingPanel.
                if (pair.InterfaceElement != null) pair.InterfaceElement.SetActive(false);
            }
            return true;
        }

        // The same list, laid out the same way, with the same rows in it and the same can-craft state:
        // nothing it draws has changed, so the game's pass, its separators and their layout, can stay.
        static bool Unchanged(InventoryGui gui, List<Recipe> recipes)
        {
            Player player = Player.m_localPlayer;
            var rows = gui.m_availableRecipes;
            // With no rows yet, or outside the craft tab, a full pass always runs.
            if (player == null || recipes == null || rows.Count == 0 || !gui.InCraftTab()) return false;

            // The same recipes again is not the same list unless they come out in the same order.
            player.TryGetUniqueKeyValue("sortcraft", out string order);
            // A change of sort order or language forces one full pass. The first call always
            // rebuilds, because _listOrder starts null.
            string key = order + "|" + (Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "");
            if (key != _listOrder) { _listOrder = key; return false; }

            Listed.Clear();
            try
            {
                foreach (InventoryGui.RecipeDataPair pair in rows)
                {
                    // Rows for an item, duplicate recipes, or rows without an element cannot be
                    // checked this way, so the list is rebuilt.
                    if (pair.InterfaceElement == null || pair.ItemData != null || pair.Recipe == null || Listed.ContainsKey(pair.Recipe)) return false;
                    Listed[pair.Recipe] = pair.CanCraft;
                }

                // Only recipes the pass actually lists; the separators above such a recipe can be the thing that is stale.
                bool freeCrafting = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
                int count = 0;
                foreach (Recipe recipe in recipes)
                {
                    if (recipe == null || recipe.m_noCraftOnlyUpgrade) continue;
                    // Can-craft is recomputed the way the row shows it: requirements met, or free
                    // crafting on.
                    if (!Listed.TryGetValue(recipe, out bool canCraft) || canCraft != (player.HaveRequirements(recipe, false, 1, 1) || freeCrafting)) return false;
                    count++;
                }
                // Example: four listed recipes against five rows means a row is stale, so the list
                // is rebuilt.
                return count == Listed.Count; // Every listed row has to be a recipe still in the list.
            }
            finally { Listed.Clear(); }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void ListDone(InventoryGui __instance)
        {
            // The scroll listener is hooked once per gui, and again if the ScrollRect was not
            // found before.
            if (_listGui != __instance || _listScroll == null) Hook(__instance);
            ShowRowsInView();
        }

        static void Hook(InventoryGui gui)
        {
            Unhook();
            _listGui = gui;
            // Walks up from the list root's parent to the first ScrollRect.
            for (Transform t = gui.m_recipeListRoot != null ? gui.m_recipeListRoot.parent : null; t != null && _listScroll == null; t = t.parent)
                _listScroll = t.GetComponent<ScrollRect>();

            if (_listScroll != null)
                _listScroll.onValueChanged.AddListener(Scrolled);
        }

        static void Unhook()
        {
            if (_listScroll != null) _listScroll.onValueChanged.RemoveListener(Scrolled);
            _listScroll = null;
            _listGui = null;
        }

        static void Scrolled(Vector2 position)
        {
            ShowRowsInView();
        }

        // Only the rows in or near the scroll view stay active.
        static void ShowRowsInView()
        {
            InventoryGui gui = _listGui;
            if (gui == null || _listScroll == null || gui.m_recipeListRoot == null) return;

            RectTransform content = gui.m_recipeListRoot;
            (_listScroll.viewport != null ? _listScroll.viewport : (RectTransform)_listScroll.transform).GetWorldCorners(Corners);
            // Corner 0 is the view's lower-left and corner 1 its upper-left: its lower and upper
            // edges, both in the content's space.
            float lower = content.InverseTransformPoint(Corners[0]).y;
            float upper = content.InverseTransformPoint(Corners[1]).y;
            // A view under one unit tall has not been laid out yet.
            bool unknownView = upper - lower < 1f;
            // With a spacing of 32, rows within 96 units of the view are active.
            float leeway = gui.m_recipeListSpace * 3f; // A row is shown three spacings before it comes in view.

            foreach (InventoryGui.RecipeDataPair pair in gui.m_availableRecipes)
            {
                GameObject row = pair.InterfaceElement;
                // Only rows placed directly under the list root are touched.
                if (row == null || !(row.transform is RectTransform rect) || rect.parent != content) continue;

                float y = rect.localPosition.y;
                Rect box = rect.rect;
                // With no usable view height every row is shown.
                bool shown = unknownView || y + box.yMax >= lower - leeway && y + box.yMin <= upper + leeway;
                // SetActive is called only on a change, so unchanged rows do no work on scroll.
                if (row.activeSelf != shown) row.SetActive(shown);
            }
        }

        static void ShowAllRows()
        {
            if (_listGui == null) return;
            foreach (InventoryGui.RecipeDataPair pair in _listGui.m_availableRecipes)
                if (pair.InterfaceElement != null && !pair.InterfaceElement.activeSelf) pair.InterfaceElement.SetActive(true);
        }

        [HarmonyPatch(typeof(Inventory), "Changed"), HarmonyPostfix]
        static void Changed() => _changes++;


        // ----- Grids: only the ones whose content or cursor item changed -----

        // UpdateInventory runs only when the grid's inventory, its cursor item or any inventory
        // changed, or the interval has passed.
        [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory"), HarmonyPrefix]
        static bool Grid(InventoryGrid __instance, Inventory inventory, ItemDrop.ItemData dragItem)
        {
            // Every is checked first, so gamepad, touch or an interval of 0 always draws.
            return Every() || Due(__instance, inventory, dragItem);
        }

        // ----- Crafting: the recipe panel ------------------------------------

        // UpdateRecipe runs only when the selection changed, any inventory changed, or the
        // interval has passed; a skipped pass keeps the texts drawn last.
        static Recipe _recipe;
        static ItemDrop.ItemData _recipeItem;
        static int _recipeVariant;
        static int _recipeAmount;
        static bool _recipeAlt;
        static bool _recipeSkipped;
        static string _drawnName;
        static string _drawnText;

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe"), HarmonyPrefix, HarmonyPriority(Priority.Last)]
        static bool RecipePanel(InventoryGui __instance)
        {
            // Reset on every call, so the postfix restores texts only after a skip of this same
            // pass.
            _recipeSkipped = false;
            if (Every()) return true;

            // A craft in progress is always drawn.
            if (__instance.m_craftTimer >= 0f) return true;

            InventoryGui.RecipeDataPair pair = __instance.m_selectedRecipe;
            bool alt = ZInput.GetButton("AltPlace");
            Button button = __instance.m_craftButton;

            // What the panel shows: the recipe, the item it is selected for, its variant, how many,
            // and the placement key.
            if (pair.Recipe != _recipe || pair.ItemData != _recipeItem || __instance.m_selectedVariant != _recipeVariant ||
                __instance.m_multiCraftAmount != _recipeAmount || alt != _recipeAlt)
            {
                _recipe = pair.Recipe;
                _recipeItem = pair.ItemData;
                _recipeVariant = __instance.m_selectedVariant;
                _recipeAmount = __instance.m_multiCraftAmount;
                _recipeAlt = alt;
                Screens.Remove(button); // A new selection is drawn at once.
            }

            // With no inventory or cursor item, only the global change count and the interval
            // decide.
            _recipeSkipped = !Due(button, null, null);
            return !_recipeSkipped;
        }

        // After a skipped pass the texts drawn last are put back; after a full pass they are kept.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void RecipeTexts(InventoryGui __instance)
        {
            TMPro.TMP_Text name = __instance.m_recipeName, desc = __instance.m_recipeDecription;
            // Both texts are captured after every full pass, so a skip always writes back the most
            // recent full draw.
            if (_recipeSkipped)
            {
                // Only set when different.
                if (name.text != _drawnName) name.text = _drawnName;
                if (desc.text != _drawnText) desc.text = _drawnText;
            }
            else
            {
                _drawnName = name.text;
                _drawnText = desc.text;
            }
            _recipeSkipped = false;
        }


        // The equipment slots panel is refreshed only when it is due; when skipped, its player
        // preview counts as drawn this frame unless the info tab is showing.
        static bool Panel(InventoryGui gui, Player player)
        {
            // Returning true lets the slots panel's Refresh run.
            if (Every() || player == null || Due(gui, player.GetInventory(), DragItem(gui))) return true;

            if (_infoTab == null || !_infoTab()) _previewFrame() = Time.frameCount;
            return false;
        }

        // Every frame, as the game does, when the interval is 0 or a gamepad or touch is in use.
        static bool Every()
        {
            // The interval is clamped at 0, so "<= 0" means exactly 0.
            return _interval.Value <= 0 || ZInput.IsGamepadActive() || ZInput.IsTouchActive();
        }

        // Whether a screen should be drawn now: its inventory, its cursor item or any inventory
        // changed since it was last drawn, or the interval has passed.
        static bool Due(UnityEngine.Object screen, Inventory inventory, ItemDrop.ItemData drag)
        {
            // The first time a screen is seen it gets an empty record.
            if (!Screens.TryGetValue(screen, out Drawn last)) Screens[screen] = last = new Drawn();

            float now = Time.unscaledTime;
            // unscaledTime keeps the interval unaffected by time scale. 100 ms is 0.1 s.
            if (last.Inventory == inventory && last.Drag == drag && last.Changes == _changes && now - last.At < _interval.Value / 1000f)
                return false;

            last.Inventory = inventory;
            last.Drag = drag;
            last.Changes = _changes;
            last.At = now;
            return true;
        }
    }
}
