using BepInEx;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace ChestFillOrder;

// Every inventory other than the local player's own (chests and other storage) reports Inventory.TopFirst as true,
// so it is filled from the top.
public class Plugin : FentetorModule
{
    private void Awake()
    {
        PatchModule(typeof(Plugin));
    }

    private static bool IsStorage(Inventory inventory)
    {
        var player = Player.m_localPlayer;
        // With no local player, every inventory counts as storage.
        return inventory != null && (player == null || inventory != player.GetInventory());
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.TopFirst))]
    [HarmonyPostfix]
    private static void TopLeft(Inventory __instance, ref bool __result)
    {
        // Only turns false into true, so an inventory already filling from the top is left as it
        // is.
        if (!__result && IsStorage(__instance)) __result = true;
    }
}
