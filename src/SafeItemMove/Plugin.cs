using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace SafeItemMove
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.safeitemmove";
        public const string Name = "Fentetor's Safe Item Move";
        public const string Version = "1.0.3";

        static ManualLogSource _log;

        // What the game puts on the cursor when you pick an item up -- the piece being moved.
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        // The container the open window is showing right now (field of InventoryGui).
        static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        // Hotbar items set aside during a stack-all, newest last.
        static readonly Stack<List<ItemDrop.ItemData>> SetAside = new Stack<List<ItemDrop.ItemData>>();

        static ConfigEntry<bool> _holdToStack;
        static ConfigEntry<bool> _keepHotbar;

        /// <summary>
        /// Does nothing when this module's own file already exists or no file under the older
        /// prefix exists, so a config that is already there is never overwritten.
        /// </summary>
        void MigrateConfig()
        {
            string old = System.IO.Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(old))
                return;

            // Copied, not moved.
            System.IO.File.Copy(old, Config.ConfigFilePath);
            // Reload makes Config read the copied values before the Bind calls in Awake.
            Config.Reload();
        }

        void Awake()
        {
            // Runs before the Bind calls below, so they pick up the copied values instead of the
            // defaults.
            MigrateConfig();

            _holdToStack = Config.Bind("General", "Hold E to stack", false,
                "Holding E on a chest puts every stack you carry of an item the chest already holds into it, and closes the chest again (the game's own hold). " +
                "Off: holding E just opens the chest. The Place stacks button still works.");

            _keepHotbar = Config.Bind("General", "Place stacks keeps the hotbar", true,
                "Place stacks in a chest window never takes what lies on your hotbar (the top row of your inventory).");

            _log = Logger;
            PatchModule(typeof(Plugin));
            Logger.LogInfo("Watching inventory drag and drop for vanished items.");
        }

        // Everything the move could touch.
        sealed class Snapshot
        {
            public Inventory From;
            public Inventory To;
            public bool Container;
            public string Description;

            // Count per item name, before the move. The vanish can land on another slot (a merge
            // or a swap keeps it relative to a slot, not an item), so it is checked per name.
            public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
            /// <summary>
            /// One clone per name, taken before the move. A give-back copies it, so returned items
            /// carry the data of an item that existed before the drop.
            /// </summary>
            public readonly Dictionary<string, ItemDrop.ItemData> Samples = new Dictionary<string, ItemDrop.ItemData>();
        }

        // When the window is shown, the container grid is drawn again from the current container,
        // or hidden when there is none the player owns.
        [HarmonyPatch(typeof(InventoryGui), "Show"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Shown(InventoryGui __instance)
        {
            // A failure here is logged and never thrown out of the game's Show.
            try
            {
                RectTransform panel = __instance.m_container;
                InventoryGrid grid = __instance.ContainerGrid;
                if (panel == null || grid == null)
                    return;

                Container current = CurrentContainer(__instance);
                // A container this client does not own counts as none, and the panel is hidden.
                Inventory inventory = current != null && current.IsOwner() ? current.GetInventory() : null;
                if (inventory == null)
                {
                    panel.gameObject.SetActive(false);
                    return;
                }

                // Draw the window grid from the game's own copy of the chest, with this one's
                // cursor item, instead of the stale drawing that is still on the panel.
                grid.UpdateInventory(inventory, null, DragItem(__instance));
                if (__instance.m_containerName != null && Localization.instance != null)
                    __instance.m_containerName.text = Localization.instance.Localize(inventory.GetName());
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Could not refresh the container panel: " + ex.Message);
            }
        }

        /// <summary>
        /// The prefix runs first, so the counts are taken before any other prefix changes the
        /// inventories. A null state means the finalizer does nothing.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Before(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, out Snapshot __state)
        {
            __state = null;
            Inventory to = __instance?.GetInventory();
            if (to == null || fromInventory == null || item?.m_shared == null) return;

            try
            {
                // The item already on the target slot is counted too, because a merge or swap
                // changes its stack as well.
                ItemDrop.ItemData onTarget = to.GetItemAt(pos.x, pos.y);

                Snapshot state = new Snapshot { From = fromInventory, To = to };
                foreach (ItemDrop.ItemData held in new[] { item, onTarget })
                {
                    // When the dragged item and the target item share a name, only one entry is
                    // made; it covers both of them.
                    if (held?.m_shared == null || state.Counts.ContainsKey(held.m_shared.m_name)) continue;
                    // The count spans both inventories, so items that only change sides do not
                    // read as a loss. With 10 wood in one and 5 in the other, it is 15 before and
                    // after.
                    state.Counts[held.m_shared.m_name] = Count(state, held.m_shared.m_name);
                    state.Samples[held.m_shared.m_name] = held.Clone();
                }

                Container container = InventoryGui.instance != null ? CurrentContainer(InventoryGui.instance) : null;
                Inventory chest = container != null ? container.GetInventory() : null;
                // Between a chest and your own inventory a shortfall is only reported, not given back.
                state.Container = chest != null && (fromInventory == chest || to == chest);
                state.Description = $"{item.m_shared.m_name} x{amount} from ({item.m_gridPos.x},{item.m_gridPos.y}) " +
                                    $"to ({pos.x},{pos.y})" + (onTarget != null ? $" holding {onTarget.m_shared.m_name} x{onTarget.m_stack}" : "");
                __state = state;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not snapshot a drop: " + ex.Message);
            }
        }

        /// <summary>
        /// The finalizer runs even when DropItem throws. It returns that exception unchanged. Last
        /// priority means the counts are compared after other patches on DropItem have run.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem"), HarmonyFinalizer, HarmonyPriority(Priority.Last)]
        static Exception After(Exception __exception, Snapshot __state)
        {
            if (__state == null) return __exception;

            try
            {
                foreach (KeyValuePair<string, int> was in __state.Counts)
                {
                    // With 20 before and 17 after, 3 are given back. Zero or a gain is ignored.
                    int missing = was.Value - Count(__state, was.Key);
                    if (missing <= 0) continue;

                    string name = was.Key;
                    if (__state.Container)
                    {
                        // A container is involved: only logged, left alone.
                        _log.LogWarning($"{name} x{missing} not back yet after moving {__state.Description} (container, left alone)");
                        continue;
                    }

                    _log.LogWarning($"{name} x{missing} vanished while moving {__state.Description}; giving it back.");
                    // Samples always has this key, because it is filled together with Counts.
                    GiveBack(__state, __state.Samples[was.Key], missing);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not check a drop: " + ex.Message);
            }
            return __exception;
        }

        // How much there is in the two inventories of the move.
        static int Count(Snapshot s, string name)
        {
            int n = Sum(s.From, name);
            // A move within one grid has the same inventory on both sides, so it is summed only
            // once.
            if (s.To != s.From) n += Sum(s.To, name);
            return n;
        }

        static int Sum(Inventory inventory, string name)
        {
            int n = 0;
            foreach (ItemDrop.ItemData d in inventory.GetAllItems())
            {
                if (d?.m_shared == null) continue;
                // Items are matched by shared name only, so stacks of one name with different data
                // count together.
                if (d.m_shared.m_name == name) n += d.m_stack;
            }
            return n;
        }

        static void GiveBack(Snapshot s, ItemDrop.ItemData sample, int missing)
        {
            // The cap is at least 1, so a max stack size of 0 cannot loop forever. With 130
            // missing and a max stack of 50, the stacks are 50, 50 and 30.
            int cap = Math.Max(1, sample.m_shared.m_maxStackSize);
            while (missing > 0)
            {
                ItemDrop.ItemData back = sample.Clone();
                back.m_stack = Math.Min(cap, missing);
                // missing shrinks before placement, so the loop ends even when no placement
                // succeeds.
                missing -= back.m_stack;

                // The source inventory comes first, then the target, then the ground.
                if (s.From.AddItem(back)) continue;
                if (s.To != s.From && s.To.AddItem(back)) continue;

                Player p = Player.m_localPlayer;
                if (p == null) continue;

                // Nowhere left to put it: drop it at your feet rather than lose it.
                Vector3 at = p.transform.position + p.transform.forward + Vector3.up;
                ItemDrop.DropItem(back, back.m_stack, at, Quaternion.identity);
                _log.LogWarning($"No room for {back.m_shared.m_name} x{back.m_stack}; dropped it at your feet.");
            }
        }

        // ----- Chest operations -----------------------------------------------

        // Hold E on a chest stacks everything your inventory has of what the chest already holds,
        // and closes the chest again: that is the game's own hold (UpdateContainer, m_containerHoldState).
        // With the setting off the chest only opens, and stacking moves to the Place stacks button alone.
        // Checked every frame after UpdateContainer.
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer"), HarmonyPostfix]
        static void NoHoldToStack(InventoryGui __instance)
        {
            // Only state 0 is rewritten, on every frame, so any other hold state the game sets is
            // left as it is.
            if (_holdToStack != null && !_holdToStack.Value && __instance.m_containerHoldState == 0)
                __instance.m_containerHoldState = 2;
        }

        // Optional: the top row of the player inventory stays out of reach of a stack-all.
        [HarmonyPatch(typeof(Inventory), "StackAll"), HarmonyPrefix]
        static void HotbarAside(Inventory fromInventory)
        {
            List<ItemDrop.ItemData> set = null;
            Player player = Player.m_localPlayer;
            // The setting, and only the player's own inventory.
            if (_keepHotbar != null && _keepHotbar.Value && player != null && fromInventory != null && fromInventory == player.m_inventory)
            {
                List<ItemDrop.ItemData> items = fromInventory.m_inventory;
                // The loop runs backwards, so RemoveAt does not skip the item that follows.
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    // Row 0 of the grid is the hotbar.
                    if (items[i] == null || items[i].m_gridPos.y != 0) continue;
                    (set ?? (set = new List<ItemDrop.ItemData>())).Add(items[i]);
                    items.RemoveAt(i);
                }
            }

            // An entry is pushed even when nothing is set aside (null). That way each finalizer
            // pops exactly its own prefix's entry, even with nested calls.
            SetAside.Push(set);
        }

        [HarmonyPatch(typeof(Inventory), "StackAll"), HarmonyFinalizer]
        static void HotbarBack(Inventory fromInventory)
        {
            // The finalizer runs even if StackAll throws, so the hotbar items come back either
            // way.
            List<ItemDrop.ItemData> set = SetAside.Count > 0 ? SetAside.Pop() : null;
            if (set == null || fromInventory == null) return;

            // No resort: AddItem would fold these back into the stacks StackAll just made.
            fromInventory.m_inventory.AddRange(set);
            // The list was edited directly, so Changed is raised by hand for anything watching the
            // inventory.
            fromInventory.Changed();
        }

        // The container's own hover says plainly that holding E stacks everything; with E-hold
        // off that is not what happens, so the line leaves.
        [HarmonyPatch(typeof(Container), "GetHoverText"), HarmonyPostfix]
        static void NoHoldHint(ref string __result)
        {
            // Nothing to remove when E-hold is on, or when there is no text or no localization.
            if (_holdToStack == null || _holdToStack.Value || string.IsNullOrEmpty(__result) || Localization.instance == null) return;

            // Exactly the line GetHoverText adds, not some other line that ends the same way.
            string line = Localization.instance.Localize("$msg_stackall_hover");
            if (!string.IsNullOrEmpty(line))
                __result = __result.Replace(" " + line, "").Replace(line, "");
        }
    }
}
