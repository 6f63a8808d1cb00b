/*
 * Lets a middle-click on a backpack in the player's inventory grid show that bag's storage in a
 * container panel without equipping it. A postfix on the grid's UpdateGui attaches MiddleClick to
 * each slot's input handler. MiddleClick finds the clicked item and then does one of three things:
 * toggles the quick view, hands off to the backpack mod's own opener for the worn bag, or refuses.
 * Open fetches the bag's inventory through reflected backpack-mod members, sizes a proxy Container
 * parented to the player and shows it; the static _open, _openComponent and _openInventory fields
 * describe the one bag in view. Saves happen on every Changed of that inventory and again in
 * Close, and Update closes the view once the panel, proxy, item or worn state no longer match.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace BackpackQuickOpen
{
    // Middle-clicking a stored backpack opens its container without wearing
    // it. The backpack opens in a proxy container view; the real inventory
    // is located and saved through Adventure Backpacks' own component, so
    // none of its storage logic is copied.

    [BepInDependency("vapok.mods.adventurebackpacks")]
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.backpackquickopen";
        public const string Name = "Fentetor's Backpack Quick Open";
        public const string Version = "1.0.0";

        /// <summary>
        /// Used only as the name of the GameObject that Proxy creates under the player.
        /// </summary>
        private const string ProxyName = "AB_BackpackProxy_QuickOpen";

        /// <summary>
        /// Private slot list of a grid; HookSlots reads it to reach each slot's UIInputHandler.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        /// <summary>
        /// Private InventoryGui method invoked to close whatever container the panel shows, both
        /// before a bag is opened and when the proxy is closed.
        /// </summary>
        private static readonly MethodInfo CloseContainer =
            AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        /// <summary>
        /// Update and Close compare this against _proxy to tell whether the quick view is still the
        /// container on screen.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// Maps a slot's GameObject back to grid coordinates, which MiddleClick passes to
        /// GetItemAt.
        /// </summary>
        private static readonly MethodInfo ButtonPos =
            AccessTools.Method(typeof(InventoryGrid), "GetButtonPos");
        /// <summary>
        /// Every handler given the MiddleClick listener; a false result from Add is what prevents a
        /// second subscription, and OnDestroy walks the set to unsubscribe.
        /// </summary>
        private static readonly HashSet<UIInputHandler> Hooked = new HashSet<UIInputHandler>();
        private static readonly MethodInfo UpdateTotalWeight =
            AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        /// <summary>
        /// Checked only when a click arrives, so switching it off stops new opens but leaves an
        /// already open view to be closed by Update.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        /// <summary>
        /// Backpack-mod members, all looked up by name in Awake; the extension methods among them
        /// are static and are invoked with a null target and the item or player as arguments.
        /// </summary>
        private static MethodInfo _isBackpack;
        private static MethodInfo _isEquipped;
        private static MethodInfo _isThisEquipped;
        private static MethodInfo _openWorn;
        private static MethodInfo _data;
        private static MethodInfo _getOrCreate;
        private static MethodInfo _getInventory;
        private static MethodInfo _save;
        private static MethodInfo _sizing;
        /// <summary>
        /// Instance flag on the backpack component; SaveOpen does not save while it is true.
        /// </summary>
        private static FieldInfo _loading;
        /// <summary>
        /// Static flag shared with other code that checks for an open backpack; Open sets it before
        /// showing the proxy and Close clears it.
        /// </summary>
        private static FieldInfo _backpackIsOpen;

        /// <summary>
        /// Together with _hookedCount, records the slot list last hooked; HookSlots rescans only
        /// when the count or the first element changes, e.g. a rebuilt grid going from 32 to 40
        /// slots.
        /// </summary>
        private static InventoryElement _hookedFirst;
        private static int _hookedCount;
        /// <summary>
        /// One proxy, reused while it is still a child of the current local player's transform.
        /// </summary>
        private static Container _proxy;
        /// <summary>
        /// The item whose storage is in view; null means nothing is open, and Update, Close and
        /// MiddleClick test it first.
        /// </summary>
        private static ItemDrop.ItemData _open;
        /// <summary>
        /// Captured at open time: Changed matches modified inventories by reference against
        /// _openInventory, and SaveOpen writes that inventory back through this component.
        /// </summary>
        private static object _openComponent;
        private static Inventory _openInventory;

        /// <summary>
        /// Binds the option, then resolves every reflected member; if even one is null it logs and
        /// returns before PatchModule, so no patch or slot listener is ever installed.
        /// </summary>
        private void Awake()
        {
            _log = Logger;
            _enabled = Config.Bind("General", "Middle-click opens backpacks", true,
                "Middle-click a backpack in your inventory to open its storage without wearing it. " +
                "Middle-click it again to close it, or another backpack to switch. " +
                "While you wear a backpack, only that one opens this way.");

            var itemData = AccessTools.TypeByName("AdventureBackpacks.Extensions.ItemDataExtensions");
            var player = AccessTools.TypeByName("AdventureBackpacks.Extensions.PlayerExtensions");
            var component = AccessTools.TypeByName("AdventureBackpacks.Components.BackpackComponent");
            _isBackpack = AccessTools.Method(itemData, "IsBackpack", new[] { typeof(ItemDrop.ItemData) });
            _isEquipped = AccessTools.Method(player, "IsBackpackEquipped", new[] { typeof(Player) });
            _isThisEquipped = AccessTools.Method(player, "IsThisBackpackEquipped", new[] { typeof(Player), typeof(ItemDrop.ItemData) });
            _openWorn = AccessTools.Method(player, "OpenBackpack", new[] { typeof(Player), typeof(InventoryGui) });

            _data = AccessTools.Method(AccessTools.TypeByName("Vapok.Common.Managers.ItemExtensions"), "Data",
                new[] { typeof(ItemDrop.ItemData) });
            var itemInfo = AccessTools.TypeByName("Vapok.Common.Managers.ItemInfo");
            // GetOrCreate is generic, so it is closed over the component type; the result stays
            // null when either type or the method is missing, which the check below catches.
            _getOrCreate = itemInfo == null || component == null ? null :
                AccessTools.Method(itemInfo, "GetOrCreate")?.MakeGenericMethod(component);
            _getInventory = AccessTools.Method(component, "GetInventory");
            _save = AccessTools.Method(component, "Save", new[] { typeof(Inventory) });
            _sizing = AccessTools.Method(component, "UpdateContainerSizing");
            _loading = AccessTools.Field(component, "IsLoadingInventory");

            // The Store Nearby button reads this same flag to recognise an
            // open backpack.
            var patches = AccessTools.TypeByName("AdventureBackpacks.Patches.InventoryGuiPatches");
            _backpackIsOpen = AccessTools.Field(patches, "BackpackIsOpen");

            if (_isBackpack == null || _isEquipped == null || _isThisEquipped == null || _openWorn == null ||
                _data == null || _getOrCreate == null || _getInventory == null || _save == null || _sizing == null ||
                _loading == null || _backpackIsOpen == null || CloseContainer == null || ButtonPos == null || UpdateTotalWeight == null)
            {
                Logger.LogWarning("Backpack Quick Open is off: this Adventure Backpacks version " +
                    "has no backpack code we know.");
                return;
            }
            PatchModule(typeof(Plugin));
        }

        /// <summary>
        /// Close runs first so the bag is saved while the open state still points at it; listeners
        /// are then removed and hook tracking reset, so a later UpdateGui would hook slots from
        /// scratch.
        /// </summary>
        private void OnDestroy()
        {
            Close(InventoryGui.instance);
            foreach (var handler in Hooked)
                if (handler != null) handler.m_onMiddleClick -= MiddleClick;
            Hooked.Clear();
            _hookedFirst = null;
            _hookedCount = 0;
            if (_proxy != null) Destroy(_proxy.gameObject);
            _proxy = null;
        }

        // Close requests arrive through many routes: swapping the worn bag,
        // closing the panel, opening a pickup container. The shown state is
        // the single invariant, so ending up anywhere else always closes.
        private void Update()
        {
            if (_open == null) return;
            var gui = InventoryGui.instance;
            var player = Player.m_localPlayer;
            // Any one condition closes the view, e.g. the bag was moved out of the player's
            // inventory, another container replaced the proxy, or the player now wears any
            // backpack.
            if (gui == null || player == null || !InventoryGui.IsVisible() ||
                CurrentContainer(gui) != _proxy ||
                !player.GetInventory().GetAllItems().Contains(_open) ||
                (bool)_isEquipped.Invoke(null, new object[] { player }))
                Close(gui);
        }

        // Recreated slots are detected by count and first element; the hash
        // set keeps one listener per slot.
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyPostfix]
        private static void HookSlots(InventoryGrid __instance)
        {
            // Only the player's own grid is hooked; the container grid's slots get no middle-click
            // listener.
            if (InventoryGui.instance == null || __instance != InventoryGui.instance.m_playerGrid) return;
            var elements = Elements(__instance);
            // An empty list is skipped, and an unchanged count with the same first element is
            // taken to mean the slots are the ones already hooked.
            if (elements == null || elements.Count == 0 ||
                (elements.Count == _hookedCount && elements[0] == _hookedFirst)) return;
            _hookedFirst = elements[0];
            _hookedCount = elements.Count;
            foreach (var element in elements)
            {
                var handler = element != null ? element.GetComponent<UIInputHandler>() : null;
                // A handler already in the set is skipped, so a slot never receives MiddleClick
                // twice even after the tracking fields change.
                if (handler == null || !Hooked.Add(handler)) continue;
                handler.m_onMiddleClick += MiddleClick;
            }
        }

        // A middle-click on a backpack slot toggles its storage; while a
        // backpack is worn, only that one opens, through Adventure Backpacks'
        // own path.
        private static void MiddleClick(UIInputHandler handler)
        {
            var gui = InventoryGui.instance;
            var player = Player.m_localPlayer;
            if (!_enabled.Value || gui == null || player == null || handler == null) return;
            try
            {
                // The clicked slot's object gives the grid position, and the item at that position
                // decides what happens; clicks on empty slots or non-backpacks end here.
                var pos = (Vector2i)ButtonPos.Invoke(gui.m_playerGrid, new object[] { handler.gameObject });
                var item = player.GetInventory().GetItemAt(pos.x, pos.y);
                if (item == null || !(bool)_isBackpack.Invoke(null, new object[] { item })) return;

                // Clicking the bag already in view again closes it (and saves it).
                if (item == _open)
                {
                    Close(gui);
                    return;
                }
                // While any backpack is worn, only the worn one may open, and only through the
                // backpack mod's own opener.
                if ((bool)_isEquipped.Invoke(null, new object[] { player }))
                {
                    if ((bool)_isThisEquipped.Invoke(null, new object[] { player, item }))
                    {
                        // Any open container is closed first so the worn bag's opener starts from
                        // an empty container panel.
                        if (gui.IsContainerOpen()) CloseContainer.Invoke(gui, null);
                        _openWorn.Invoke(null, new object[] { player, gui });
                    }
                    else player.Message(MessageHud.MessageType.Center,
                        "Take off your backpack to open another one");
                    return;
                }
                Open(gui, player, item);
            }
            catch (Exception exception)
            {
                // A failure in any reflected call ends here as a warning instead of escaping into
                // the UI click handling.
                _log?.LogWarning("Could not open the backpack: " + exception.Message);
            }
        }

        /// <summary>
        /// Resolves the item's component and inventory first and returns before touching any state
        /// if either is missing. Only then does it close the previous bag (saving it) and any other
        /// container, let the backpack mod size the proxy, record the new state and show the proxy.
        /// </summary>
        private static void Open(InventoryGui gui, Player player, ItemDrop.ItemData item)
        {
            var holder = _data.Invoke(null, new object[] { item });
            var component = holder != null ? _getOrCreate.Invoke(holder, new object[] { "" }) : null;
            var inventory = component != null ? _getInventory.Invoke(component, null) as Inventory : null;
            var proxy = Proxy(player);
            if (inventory == null || proxy == null) return;

            Close(gui);
            // Any other open container is closed before the proxy is shown.
            if (gui.IsContainerOpen()) CloseContainer.Invoke(gui, null);

            // Adventure Backpacks sizes the proxy view for this backpack.
            _sizing.Invoke(component, new object[] { proxy });

            _open = item;
            _openComponent = component;
            _openInventory = inventory;
            // Set before Show so the shared flag already reports a backpack when the panel shows
            // the proxy.
            _backpackIsOpen.SetValue(null, true);
            gui.Show(proxy, 1);
        }

        /// <summary>
        /// Does nothing when no bag is open. Saves first; closes the panel and clears the shared
        /// flag only if the panel still shows the proxy, so a chest that has already replaced it
        /// stays open. Clearing the state last stops Changed from saving further edits.
        /// </summary>
        private static void Close(InventoryGui gui)
        {
            if (_open == null) return;
            SaveOpen();
            if (gui != null && _proxy != null && CurrentContainer(gui) == _proxy)
            {
                CloseContainer.Invoke(gui, null);
                _backpackIsOpen.SetValue(null, false);
            }
            _open = null;
            _openComponent = null;
            _openInventory = null;
        }

        // Every real change writes back immediately rather than waiting for
        // the view to close, so nothing is lost however it ends.
        [HarmonyPatch(typeof(Inventory), "Changed")]
        [HarmonyPostfix]
        private static void Changed(Inventory __instance)
        {
            // Reference comparison means only the inventory in view triggers a save, however many
            // other inventories change.
            if (__instance != null && ReferenceEquals(__instance, _openInventory)) SaveOpen();
        }

        private static void SaveOpen()
        {
            // Nothing is saved while the component reports it is loading, so the inventory is not
            // written back during that load.
            if (_openComponent == null || _openInventory == null ||
                (bool)_loading.GetValue(_openComponent)) return;
            _save.Invoke(_openComponent, new object[] { _openInventory });
            // Refresh the player's carried weight after saving the bag.
            var player = Player.m_localPlayer;
            if (player != null) UpdateTotalWeight.Invoke(player.GetInventory(), null);
        }

        // The container's name is a localisation key, so the dialog title
        // follows the player's language.
        private static Container Proxy(Player player)
        {
            // A proxy under an earlier player object is not reused; a fresh one is built under the
            // current player.
            if (_proxy != null && _proxy.transform.parent == player.transform) return _proxy;
            var go = new GameObject(ProxyName);
            // Passing false keeps the new object's local transform at its defaults relative to the
            // player.
            go.transform.SetParent(player.transform, false);
            var nview = go.AddComponent<ZNetView>();
            _proxy = go.AddComponent<Container>();
            _proxy.m_name = "$vapok_mod_backpack";
            // Writes the just-added ZNetView into the Container's private view field.
            ContainerView(_proxy) = nview;
            return _proxy;
        }
    }
}
