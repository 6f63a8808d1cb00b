/*
 * Extends another mod's deposit button so it also works while the open container is a backpack.
 * Awake migrates an old config file, then resolves members through Require, which throws on the
 * first missing one, so the whole mod disables with one error and no patches are applied. The
 * visibility postfix moves the button between the container and player panels. The Run prefix
 * replaces the button's action while a backpack is open with a coroutine that starts two deposit
 * operations in turn, first the player's inventory and then the bag. A weak table marks the bag
 * operation so the Eligible postfix loosens item rules only for it, while the other postfixes drop
 * a "cancelled" result and exclude the open bag as a target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BackpackStoreNearby
{
    // Adds the Local Craft From Storage Prime deposit button's behaviour
    // whenever an open container is an Adventure Backpack. The primary port
    // provides the single fixed deposit button, request lifecycle, item
    // eligibility and configuration mode. This layer changes only its button
    // parent and availability, and starts the primary's existing store
    // operation against the bag being viewed.

    [BepInDependency("LuminairPrime.valheim.localcraftfromstorageprime")]
    [BepInDependency("vapok.mods.adventurebackpacks")]
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.backpackstorenearby";
        public const string Name = "Fentetor's Backpack Store Nearby";
        public const string Version = "1.0.3";

        // Configuration files are keyed by Guid; a config stored under the
        // welravan.valheim.* name is copied across when none exists yet.
        private void MigrateConfig()
        {
            // The old file name swaps only the prefix, so "fentetor.valheim.backpackstorenearby" is
            // looked for as "welravan.valheim.backpackstorenearby.cfg" in the same folder.
            var old = System.IO.Path.Combine(global::BepInEx.Paths.ConfigPath,
                Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // Copies only when the new file does not exist yet and the old one does; Reload makes
            // Config read the copied values.
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(old)) return;
            System.IO.File.Copy(old, Config.ConfigFilePath);
            Config.Reload();
        }

        private const string LcfspGuid = "LuminairPrime.valheim.localcraftfromstorageprime";
        private const string AdventureBackpacksGuid = "vapok.mods.adventurebackpacks";
        /// <summary>
        /// Used for GetMethod in Hook and for CreateInstance so that private and static members are
        /// found.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Keys are operations created with the bag as their source; values are unused nulls, and
        /// weak keys let finished operations be collected without removal.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> BackpackOperations =
            new ConditionalWeakTable<object, object>();
        private static ManualLogSource _log;
        private static Plugin _instance;

        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainerRef =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        private static FieldInfo _backpackIsOpen;
        /// <summary>
        /// Static field of the deposit mod holding its button; read on every visibility refresh.
        /// </summary>
        private static FieldInfo _depositButton;
        private static MethodInfo _refreshVisibility;
        private static MethodInfo _refreshAvailability;
        private static MethodInfo _refreshOperationState;
        private static PropertyInfo _busy;
        private static MethodInfo _start;
        private static Type _depositOperation;
        private static FieldInfo _source;
        private static FieldInfo _policy;
        private static FieldInfo _identities;
        private static MethodInfo _decide;
        private static PropertyInfo _settings;
        private static PropertyInfo _settingsEnabled;
        private static PropertyInfo _settingsDepositEnabled;

        // AB and LCFSP are un-renamed BepInEx plugins, so their internals are
        // reachable with unrestricted reflection, and the dependency is
        // declared so their assemblies are already loaded when this one runs.
        // Resolved once, up front; a mismatch disables only this mod rather
        // than breaking LCFSP-only play.
        private void Awake()
        {
            // Runs before anything reads Config, so migrated values are the ones used.
            MigrateConfig();
            _instance = this;
            _log = Logger;
            try
            {
                // Every member is resolved before any patch is applied, so a missing member leaves
                // the deposit mod unpatched.
                Resolve();
                Patch(ModuleHarmony);
                _log.LogInfo("Store Nearby button enabled for open backpacks.");
            }
            catch (Exception exception)
            {
                _log.LogError("Disabled, could not hook into Local Craft From Storage Prime / " +
                    "Adventure Backpacks: " + exception);
            }
        }

        private static void Resolve()
        {
            var containerPatches = Require(AccessTools.TypeByName(
                "AdventureBackpacks.Patches.InventoryGuiPatches"));
            _backpackIsOpen = Require(AccessTools.Field(containerPatches, "BackpackIsOpen"));

            var depositButton = Require(AccessTools.TypeByName(
                "LocalCraftFromStoragePrime.DepositButton"));
            _depositButton = Require(AccessTools.Field(depositButton, "_button"));
            _refreshVisibility = Require(AccessTools.Method(depositButton, "RefreshVisibility"));
            _refreshAvailability = Require(AccessTools.Method(depositButton, "RefreshAvailability"));
            _refreshOperationState = Require(AccessTools.Method(
                depositButton, "RefreshOperationState"));

            var service = Require(AccessTools.TypeByName(
                "LocalCraftFromStoragePrime.ContainerAccessService"));
            _busy = Require(AccessTools.Property(service, "Busy"));
            _start = Require(AccessTools.Method(service, "Start"));

            _depositOperation = Require(AccessTools.TypeByName(
                "LocalCraftFromStoragePrime.DepositOperation"));
            _source = Require(AccessTools.Field(_depositOperation, "_source"));
            _policy = Require(AccessTools.Field(_depositOperation, "_policy"));
            _identities = Require(AccessTools.Field(_depositOperation, "_identities"));
            var policy = Require(AccessTools.TypeByName("LocalCraftFromStoragePrime.DepositPolicy"));
            _decide = Require(AccessTools.Method(policy, "Decide"));
            // The methods that Patch hooks after the visibility postfix are checked here as well.
            Require(AccessTools.Method(Require(AccessTools.TypeByName("LocalCraftFromStoragePrime.DepositAction")), "Run"));
            foreach (var name in new[] { "InvalidReason", "CanUse", "Eligible" })
                Require(AccessTools.Method(_depositOperation, name));

            var plugin = Require(AccessTools.TypeByName("LocalCraftFromStoragePrime.Plugin"));
            _settings = Require(AccessTools.Property(plugin, "Settings"));
            var settings = Require(AccessTools.TypeByName("LocalCraftFromStoragePrime.RuntimeSettings"));
            _settingsEnabled = Require(AccessTools.Property(settings, "Enabled"));
            _settingsDepositEnabled = Require(AccessTools.Property(settings, "DepositEnabled"));
        }

        /// <summary>
        /// Returns its argument unchanged, so each lookup can be wrapped inline; the class
        /// constraint lets it serve Type, FieldInfo, MethodInfo and PropertyInfo alike.
        /// </summary>
        private static T Require<T>(T member) where T : class
        {
            if (member == null) throw new MissingMemberException(
                "A member of a dependency was not found (" + typeof(T).Name + ").");
            return member;
        }

        private static void Patch(Harmony harmony)
        {
            var action = AccessTools.TypeByName("LocalCraftFromStoragePrime.DepositAction");

            // Installed first; the tab hooks below only re-run this method, so this postfix is
            // what actually moves the button.
            harmony.Patch(_refreshVisibility, postfix: Hook("RefreshVisibilityPostfix"));

            // Switching between the backpack and chest tabs re-runs the
            // visibility check; either method may be absent.
            var tabs = AccessTools.TypeByName("AdventureBackpacks.Features.ContainerTabs");
            foreach (var name in new[] { "SwitchToBackpack", "SwitchToChest" })
            {
                // Missing tab types or methods are skipped without error, unlike the required
                // members.
                var method = tabs == null ? null : AccessTools.Method(tabs, name);
                if (method != null) harmony.Patch(method, postfix: Hook("TabSwitched"));
            }

            harmony.Patch(AccessTools.Method(action, "Run"), prefix: Hook("RunPrefix"));
            harmony.Patch(AccessTools.Method(_depositOperation, "InvalidReason"), postfix: Hook("InvalidReasonPostfix"));
            harmony.Patch(AccessTools.Method(_depositOperation, "CanUse"), postfix: Hook("CanUsePostfix"));
            harmony.Patch(AccessTools.Method(_depositOperation, "Eligible"), postfix: Hook("EligiblePostfix"));
        }

        /// <summary>
        /// Finds this class's private static patch methods by name, so each string must match a
        /// method below exactly.
        /// </summary>
        private static HarmonyMethod Hook(string name) => new HarmonyMethod(
            typeof(Plugin).GetMethod(name, Any));

        // True while a container is open and Adventure Backpacks reports it
        // as a backpack.
        private static bool BackpackOpen()
        {
            var gui = InventoryGui.instance;
            // The shared flag alone is not enough; a container must also be current in the panel.
            return gui != null && CurrentContainer(gui) != null && (bool)_backpackIsOpen.GetValue(null);
        }

        private static bool DepositAllowed()
        {
            // Read from the deposit mod's live settings on each call; missing settings count as
            // not allowed.
            var config = _settings.GetValue(null);
            return config != null &&
                (bool)_settingsEnabled.GetValue(config) && (bool)_settingsDepositEnabled.GetValue(config);
        }

        private static bool Busy => (bool)_busy.GetValue(null);

        private static Container CurrentContainer(InventoryGui gui)
        {
            return gui == null ? null : CurrentContainerRef(gui);
        }

        /// <summary>
        /// Runs after the original. With a backpack open and deposits allowed, it moves the button
        /// onto the container panel, forces it active and refreshes its availability. Otherwise it
        /// only returns the button to the player panel and leaves its active state as the original
        /// set it. SetParent with false keeps the button's local layout.
        /// </summary>
        private static void RefreshVisibilityPostfix(InventoryGui gui)
        {
            var button = _depositButton.GetValue(null) as Button;
            gui = gui ?? InventoryGui.instance;
            if (button == null || gui == null) return;
            var transform = button.GetComponent<RectTransform>();
            if (BackpackOpen() && DepositAllowed())
            {
                if (transform.parent != gui.m_container)
                    transform.SetParent(gui.m_container, false);
                button.gameObject.SetActive(true);
                _refreshAvailability.Invoke(null, new object[] { gui });
                return;
            }
            if (transform.parent != gui.m_player)
                transform.SetParent(gui.m_player, false);
        }

        /// <summary>
        /// __0 is the patched method's first argument by position and is passed straight to the
        /// visibility refresh.
        /// </summary>
        private static void TabSwitched(InventoryGui __0)
        {
            _refreshVisibility.Invoke(null, new object[] { __0 });
        }

        /// <summary>
        /// For non-backpack containers the original Run proceeds. With a backpack open the original
        /// is always skipped, and the two-step store starts only when the service is idle and
        /// deposits are allowed; otherwise the click does nothing.
        /// </summary>
        private static bool RunPrefix()
        {
            if (!BackpackOpen()) return true;
            if (!Busy && DepositAllowed()) _instance.StartCoroutine(StoreBoth());
            return false;
        }

        // Stores the player's inventory first and, once that operation has
        // finished, the contents of the open bag.
        private static IEnumerator StoreBoth()
        {
            var player = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            if (!CanStart(player, gui)) yield break;
            Start(NewOperation(player, gui, null));
            // Waits one frame, then polls Busy every frame until the first operation has finished.
            yield return null;
            while (Busy) yield return null;
            // State is checked again after the wait, since the panel may have closed, the player
            // died or the bag been closed in the meantime.
            if (!CanStart(player, gui) || !BackpackOpen()) yield break;
            var inventory = CurrentContainer(gui).GetInventory();
            if (inventory == null) yield break;
            Start(NewOperation(player, gui, inventory));
        }

        private static bool CanStart(Player player, InventoryGui gui)
        {
            // The player captured at the start must still be the local player, so a replaced
            // player object stops the store.
            return player != null && player == Player.m_localPlayer && gui != null &&
                InventoryGui.IsVisible() && !player.IsDead() && !player.IsTeleporting() && !Busy;
        }

        /// <summary>
        /// Builds the operation through a constructor taking the player and the panel, which may be
        /// non-public. With a null source the operation keeps the source it was constructed with; a
        /// bag inventory overwrites it and marks the operation in the weak table.
        /// </summary>
        private static object NewOperation(Player player, InventoryGui gui, Inventory source)
        {
            var operation = Activator.CreateInstance(_depositOperation,
                Any,
                null, new object[] { player, gui }, null);
            if (source != null)
            {
                _source.SetValue(operation, source);
                BackpackOperations.Add(operation, null);
            }
            return operation;
        }

        private static void Start(object operation)
        {
            _start.Invoke(null, new object[] { operation });
            // Refreshed right after starting so the button reflects the running operation.
            _refreshOperationState.Invoke(null, null);
        }

        private static void InvalidReasonPostfix(ref string __result)
        {
            // Only the "cancelled" reason is cleared, and only while the panel is visible with a
            // backpack open; any other reason is kept.
            if (__result == "cancelled" && InventoryGui.IsVisible() && BackpackOpen()) __result = null;
        }

        private static void CanUsePostfix(Container chest, ref bool __result)
        {
            // Only ever turns true into false: the container currently shown, i.e. the bag being
            // emptied, is never accepted as a target.
            if (__result && chest != null && BackpackOpen() && chest == CurrentContainer(InventoryGui.instance))
                __result = false;
        }

        /// <summary>
        /// Only ever turns a refusal into acceptance, and only for bag operations and items in the
        /// top grid row that are neither equipped nor quest items. Those items are re-judged by the
        /// operation's own policy, and Item1 of the returned tuple equal to 0 makes them eligible.
        /// E.g. an item at (3,0) that the original refused becomes eligible when Item1 is 0, while
        /// the same item at (3,1) stays refused.
        /// </summary>
        private static void EligiblePostfix(object __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__result || item?.m_shared == null || item.m_gridPos.y != 0 || item.m_equipped ||
                item.m_shared.m_questItem || !BackpackOperations.TryGetValue(__instance, out _))
                return;
            var policy = _policy.GetValue(__instance);
            var identities = _identities.GetValue(__instance) as IDictionary;
            // Items without an identity entry keep the original refusal.
            if (policy == null || identities == null || !identities.Contains(item)) return;
            var decision = _decide.Invoke(policy, new[] { identities[item], false, null });
            var action = decision.GetType().GetField("Item1").GetValue(decision);
            __result = Convert.ToInt32(action) == 0;
        }
    }
}
