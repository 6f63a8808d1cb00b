using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FentetorCore;
using HarmonyLib;

namespace ChestSorter
{
    /// <summary>
    /// Sorts chests on open and after Store Nearby. A chest is only rearranged when it is a placed
    /// piece, its ZDO is owned locally and its inventory matches the ZDO.
    /// </summary>
    public partial class Plugin : FentetorModule
    {
        private static readonly List<Container> StoreNearbyChests = new List<Container>();

        // Local Craft From Storage's running store operation and the chests it holds, reached by name so that a rename on
        // their side only turns this off rather than breaking it.
        private static PropertyInfo _current;
        private static PropertyInfo _kind;
        private static FieldInfo _holds;
        private static FieldInfo _holdChest;

        // Before Store Nearby finishes, the chests its deposit holds are collected so they can be sorted afterwards.
        private static void BeforeFinish()
        {
            // The list is cleared before anything else, so chests from an earlier run are never
            // sorted by a later Finish.
            StoreNearbyChests.Clear();
            if (!_afterStore.Value)
            {
                return;
            }
            try
            {
                object op = _current.GetValue(null);
                // Only deposit operations are followed. Other kinds leave the list empty, so
                // AfterFinish does nothing.
                if (op == null || _kind.GetValue(op)?.ToString() != "Deposit")
                {
                    return;
                }
                if (!(_holds.GetValue(op) is IEnumerable holds))
                {
                    return;
                }
                foreach (object hold in holds)
                {
                    Container chest = _holdChest.GetValue(hold) as Container;
                    if (chest != null)
                    {
                        StoreNearbyChests.Add(chest);
                    }
                }
            }
            catch (Exception e)
            {
                // A reflection failure only skips the sort after Store Nearby. The exception is
                // not passed on, so Finish itself still runs.
                _log?.LogWarning("Sort after Store Nearby: " + e.Message);
            }
        }

        private static void AfterFinish()
        {
            foreach (Container chest in StoreNearbyChests)
            {
                // Chests gathered before Finish are checked again here, because ownership, use or
                // contents may have changed while it ran.
                if (chest != null && Ready(chest, false))
                {
                    Sort(chest);
                }
            }
            StoreNearbyChests.Clear();
        }

        // Patches Local Craft From Storage's Finish, found by name when that mod is present. If a method or field is missing,
        // a warning is logged and the rest keeps running.
        private void PatchStoreNearby(Harmony harmony)
        {
            Type service = AccessTools.TypeByName("LocalCraftFromStoragePrime.ContainerAccessService");
            Type operation = AccessTools.TypeByName("LocalCraftFromStoragePrime.StorageOperation");
            Type hold = AccessTools.TypeByName("LocalCraftFromStoragePrime.ContainerHold");
            // If the other mod is not loaded, the feature stays off without a warning. The warning
            // below is only for a known mod whose members are missing.
            if (service == null || operation == null || hold == null)
            {
                return;
            }

            _current = AccessTools.Property(service, "Current");
            _kind = AccessTools.Property(operation, "Kind");
            _holds = AccessTools.Field(operation, "Holds");
            _holdChest = AccessTools.Field(hold, "Chest");
            MethodInfo finish = AccessTools.Method(service, "Finish");
            if (_current == null || _kind == null || _holds == null || _holdChest == null || finish == null)
            {
                Logger.LogWarning("Sort after Store Nearby is off: this Local Craft From Storage version is not known (" +
                    $"Current {_current != null}, Kind {_kind != null}, Holds {_holds != null}, Chest {_holdChest != null}, " +
                    $"Finish {finish != null}).");
                return;
            }

            harmony.Patch(finish,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeFinish)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterFinish)));
        }
    }
}
