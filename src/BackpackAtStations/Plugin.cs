using System.Reflection;
using FentetorCore;
using HarmonyLib;

namespace BackpackAtStations
{
    // At a crafting station the worn backpack opens beside the crafting panel, through Adventure
    // Backpacks' own OpenBackpack, as Adventure Backpacks 2.4 and newer do themselves.
    public class Plugin : FentetorModule
    {
        private static MethodInfo _isEquipped;
        private static MethodInfo _openWorn;

        private void Awake()
        {
            var player = AccessTools.TypeByName("AdventureBackpacks.Extensions.PlayerExtensions");
            _isEquipped = AccessTools.Method(player, "IsBackpackEquipped", new[] { typeof(Player) });
            _openWorn = AccessTools.Method(player, "OpenBackpack", new[] { typeof(Player), typeof(InventoryGui) });
            if (_isEquipped == null || _openWorn == null)
            {
                Logger.LogWarning("Backpack At Stations is off: this Adventure Backpacks version " +
                    "has no backpack code we know.");
                return;
            }
            PatchModule(typeof(Plugin));
        }

        // The inventory opened without a chest, at a crafting station, with a backpack worn.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyPostfix]
        private static void Shown(InventoryGui __instance, Container container)
        {
            var player = Player.m_localPlayer;
            if (container != null || player == null || player.GetCurrentCraftingStation() == null)
                return;
            if ((bool)_isEquipped.Invoke(null, new object[] { player }))
                _openWorn.Invoke(null, new object[] { player, __instance });
        }
    }
}
