using System;

namespace FentetorCore
{
    /// <summary>The storing rules other modules keep to.</summary>
    public static class StoreRules
    {
        /// <summary>
        /// The slots of <paramref name="inventory"/> that the storing rules keep in place, or null
        /// where there are none: in the local player's own inventory the hotbar and the rows Store
        /// Nearby keeps; other inventories have none.
        /// </summary>
        public static Func<int, int, bool> ProtectedSlots(Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            if (inventory == null || player == null || inventory != player.GetInventory())
            {
                return null;
            }
            return (x, y) => StoreNearby.Plugin.KeepsRow(y);
        }
    }
}
