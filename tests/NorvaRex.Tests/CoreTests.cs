/*
 * Checks the plug-in's module lifecycle through Loader.Start. Each test starts it, then looks at
 * the module components under Loader.Plugin, the lines in Loader.Log, the Harmony patch owners and
 * the config file. A switch change only shows after StandIn.Frame.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using FentetorCore;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NorvaRex.Tests
{
    /// <summary>The plug-in as the loader starts it: its modules, their switches and their settings.</summary>
    public class CoreTests
    {
        /// <summary>
        /// Reads the plug-in's non-public Modules list by reflection, so the first test walks every
        /// entry the plug-in itself declares.
        /// </summary>
        private static ModuleInfo[] Modules() =>
            (ModuleInfo[])typeof(Plugin).GetProperty("Modules", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Loader.Plugin);

        /// <summary>
        /// The true argument takes in inactive children too, so a stopped module only counts as not
        /// running once its component is gone.
        /// </summary>
        private static bool Running<T>() => Loader.Plugin.GetComponentsInChildren<FentetorModule>(true).OfType<T>().Any();

        [Fact]
        public void EveryListedModuleStartsWhenItsModsArePresent()
        {
            Loader.Start();

            var running = Loader.Plugin.GetComponentsInChildren<FentetorModule>(true).Select(m => m.GetType()).ToList();
            foreach (ModuleInfo module in Modules())
            {
                Assert.Contains(module.Type, running);
                Assert.Contains($"{module.Name} started.", Loader.Log);
            }
            Assert.DoesNotContain(" is off", Loader.Log);
        }

        [Fact]
        public void AModuleWhoseModIsMissingStaysOffWithALogLine()
        {
            // Leaving out one mod must stop just the module that needs it and log the missing
            // mod's id, while Chest Sorter still starts.
            Loader.Start(leftOut: new[] { "AdventureBackpacks" });

            Assert.False(Running<BackpackQuickOpen.Plugin>());
            Assert.Contains("Backpack Quick Open is off: it needs vapok.mods.adventurebackpacks, which is not loaded.", Loader.Log);
            Assert.True(Running<ChestSorter.Plugin>());
        }

        [Fact]
        public void ASwitchTurnedOffStopsItsModuleAndItsPatchesAndTurnedOnStartsIt()
        {
            Loader.Start();
            var topFirst = AccessTools.Method(typeof(Inventory), nameof(Inventory.TopFirst));
            Assert.True(StoreNearby.Plugin.Running);

            Loader.Setting("Modules", "Chest Fill Order").BoxedValue = false;
            Loader.Setting("Modules", "Store Nearby").BoxedValue = false;
            StandIn.Frame();
            Assert.False(Running<ChestFillOrder.Plugin>());
            // Store Nearby's OnDestroy clears its Running flag.
            Assert.False(StoreNearby.Plugin.Running);
            // GetPatchInfo gives null for a method with no patches, hence the empty-array
            // fallback.
            Assert.DoesNotContain("fentetor.valheim.chestfillorder", Harmony.GetPatchInfo(topFirst)?.Owners.ToArray() ?? new string[0]);
            Container chest = StandInGame.Chest(new Vector3(2f, 0f, 0f), 5, 2);
            chest.GetInventory().AddItem("Coins", 5, 1, 0, 0L, "", false, false);
            // In a 5 by 2 chest the coins land in row 1 while the module is off, and in row 0 once
            // it runs again.
            Assert.Equal(1, chest.GetInventory().GetAllItems().Single().m_gridPos.y);

            Loader.Setting("Modules", "Chest Fill Order").BoxedValue = true;
            StandIn.Frame();
            Assert.True(Running<ChestFillOrder.Plugin>());
            Container other = StandInGame.Chest(new Vector3(3f, 0f, 0f), 5, 2);
            other.GetInventory().AddItem("Coins", 5, 1, 0, 0L, "", false, false);
            Assert.Equal(0, other.GetInventory().GetAllItems().Single().m_gridPos.y);
        }

        [Fact]
        public void TheConfigFileHoldsEachModulesSettingsUnderItsPrefixedSections()
        {
            Loader.Start();

            string text = File.ReadAllText(Loader.Plugin.Config.ConfigFilePath);
            // A single shared file holds the switches under Modules. Each module's own sections
            // are named as module, " - ", section.
            Assert.EndsWith("fentetor.valheim.qol.cfg", Loader.Plugin.Config.ConfigFilePath);
            Assert.Contains("[Modules]", text);
            Assert.Contains("Chest Sorter = true", text);
            Assert.Contains("[Chest Sorter - General]", text);
            Assert.Contains("Sort when opening = true", text);
            Assert.Contains("[Store Nearby - 1 - Store Nearby]", text);
            Assert.Contains("[Store Nearby Plus - 2 - Chest checkbox]", text);
            Assert.Contains("Show checkbox = true", text);
        }
    }
}
