using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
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

        /// <summary>
        /// Read through Harmony field references because these InventoryGui fields are not public.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static ManualLogSource _log;

        // A drag that vanished an item: how many of each name were around, before and after.
        private sealed class Snapshot
        {
            public Inventory From;
            public Inventory To;
            public bool Container;
            public string Description;
            public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
            public readonly Dictionary<string, ItemDrop.ItemData> Samples =
                new Dictionary<string, ItemDrop.ItemData>();
        }

        // Config files named after the old GUIDs keep their settings.
        private void MigrateConfig()
        {
            string old = Path.Combine(BepInEx.Paths.ConfigPath,
                Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // Copies only when no new config exists yet, so settings already made under the new
            // GUID are never overwritten.
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(old))
                return;
            File.Copy(old, Config.ConfigFilePath);
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();
            _log = Logger;
            PatchModule(typeof(Plugin));
            Logger.LogInfo("Watching inventory drag and drop for vanished items.");
        }

        // After the inventory opens, redraw the open container's grid from its inventory,
        // or hide the container panel when no owned container is open.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Shown(InventoryGui __instance)
        {
            try
            {
                RectTransform panel = __instance.m_container;
                InventoryGrid grid = __instance.ContainerGrid;
                if (panel == null || grid == null)
                    return;

                Container container = CurrentContainer(__instance);
                // A container this client doesn't own is not drawn; its panel is hidden instead.
                Inventory inventory = container != null && container.IsOwner() ? container.GetInventory() : null;
                if (inventory == null)
                {
                    panel.gameObject.SetActive(false);
                    return;
                }

                // Runs last among Show postfixes so the grid shows the inventory after every other
                // patch has touched it.
                grid.UpdateInventory(inventory, null, DragItem(__instance));
                if (__instance.m_containerName != null && Localization.instance != null)
                    __instance.m_containerName.text = Localization.instance.Localize(inventory.GetName());
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Could not refresh the container panel: " + ex.Message);
            }
        }

        // Runs before Valheim and before every other drag-drop tweak, so the count is taken off
        // the inventories exactly as they are in front of the move.
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Before(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, Vector2i pos, out Snapshot __state)
        {
            __state = null;
            Inventory toInventory = __instance?.GetInventory();
            if (toInventory == null || fromInventory == null || item?.m_shared == null)
                return;
            try
            {
                ItemDrop.ItemData target = toInventory.GetItemAt(pos.x, pos.y);
                Snapshot snapshot = new Snapshot {From = fromInventory, To = toInventory};
                // Counts both the dragged item and whatever sits in the target slot, since a swap
                // can lose either. Each name is counted once.
                foreach (ItemDrop.ItemData seen in new[] {item, target})
                {
                    if (seen?.m_shared == null || snapshot.Counts.ContainsKey(seen.m_shared.m_name))
                        continue;
                    snapshot.Counts[seen.m_shared.m_name] = Count(snapshot, seen.m_shared.m_name);
                    // Clones are kept as templates so a lost item is rebuilt with its quality and
                    // other data, even if the original object is gone.
                    snapshot.Samples[seen.m_shared.m_name] = seen.Clone();
                }

                Container container = InventoryGui.instance != null ? CurrentContainer(InventoryGui.instance) : null;
                Inventory containerInventory = container != null ? container.GetInventory() : null;
                // Moves that touch an open container are only logged, never refilled, because the
                // container's contents may still arrive from its owner.
                snapshot.Container = containerInventory != null
                    && (fromInventory == containerInventory || toInventory == containerInventory);
                snapshot.Description = $"{item.m_shared.m_name} x{amount} from ({item.m_gridPos.x},{item.m_gridPos.y}) "
                                       + $"to ({pos.x},{pos.y})"
                                       + (target != null ? $" holding {target.m_shared.m_name} x{target.m_stack}" : "");
                __state = snapshot;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not snapshot a drop: " + ex.Message);
            }
        }

        // Compared with whatever the rest of the drop tweaks left behind, so none of them are
        // blamed for a loss of their own.
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static Exception After(Exception __exception, Snapshot __state)
        {
            // No snapshot means nothing was counted before the drop, so there is nothing to
            // compare.
            if (__state == null)
                return __exception;
            try
            {
                foreach (KeyValuePair<string, int> count in __state.Counts)
                {
                    // Counts before minus after across both inventories; a gain or an equal count
                    // is not a loss.
                    int missing = count.Value - Count(__state, count.Key);
                    if (missing <= 0)
                        continue;
                    string name = count.Key;
                    if (__state.Container)
                    {
                        _log.LogWarning($"{name} x{missing} not back yet after moving {__state.Description} "
                                        + "(container, left alone)");
                        continue;
                    }
                    _log.LogWarning($"{name} x{missing} vanished while moving {__state.Description}; giving it back.");
                    GiveBack(__state, __state.Samples[count.Key], missing);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not check a drop: " + ex.Message);
            }
            // Returning the original exception keeps any error from the drop itself as it was, not
            // hidden by this check.
            return __exception;
        }

        private static int Count(Snapshot s, string name)
        {
            int total = Sum(s.From, name);
            // When the move is within one inventory, it is counted once, not twice.
            if (s.To != s.From)
                total += Sum(s.To, name);
            return total;
        }

        private static int Sum(Inventory inventory, string name)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared != null && item.m_shared.m_name == name)
                    total += item.m_stack;
            }
            return total;
        }

        private static void GiveBack(Snapshot s, ItemDrop.ItemData sample, int missing)
        {
            // Returned in full stacks; a max stack of 0 is treated as 1 so the loop always ends.
            // Example: 120 lost with stacks of 50 gives 50, 50 and 20.
            int stack = Math.Max(1, sample.m_shared.m_maxStackSize);
            while (missing > 0)
            {
                ItemDrop.ItemData copy = sample.Clone();
                copy.m_stack = Math.Min(stack, missing);
                // Taken off before the add is tried, so a stack that fits nowhere and has no
                // player to drop at is not retried forever.
                missing -= copy.m_stack;
                if (s.From.AddItem(copy))
                    continue;
                if (s.To != s.From && s.To.AddItem(copy))
                    continue;
                Player player = Player.m_localPlayer;
                if (player == null)
                    continue;
                // One unit ahead of the player and one up, so the item does not fall into the
                // ground.
                Vector3 ahead = player.transform.position + player.transform.forward + Vector3.up;
                ItemDrop.DropItem(copy, copy.m_stack, ahead, Quaternion.identity);
                _log.LogWarning($"No room for {copy.m_shared.m_name} x{copy.m_stack}; dropped it at your feet.");
            }
        }
    }
}
