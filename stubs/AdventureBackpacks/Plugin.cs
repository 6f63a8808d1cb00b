// Stand-in for the Adventure Backpacks mod: the plug-in, and which items are backpacks. The mod's
// own backpacks are item prefabs it registers with the game; here a host or test makes them with
// StandInBackpacks.Item (stand-in only), when the game's item prefabs are made.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace AdventureBackpacks
{
    [BepInPlugin(Guid, "Adventure Backpacks", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "vapok.mods.adventurebackpacks";

        // A carried backpack weighs what it holds on top of its own weight.
        private void Awake()
        {
            new Harmony(Guid).Patch(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight)),
                postfix: new HarmonyMethod(typeof(Components.BackpackComponent), nameof(Components.BackpackComponent.AddContentsWeight)));
        }

        // What the mod's patches on the inventory window do as it changes: after every other
        // behaviour has had its frame, so the next frame starts with it in order.
        private void LateUpdate()
        {
            Features.ContainerTabs.Update();
            Patches.InventoryGuiPatches.Update();
        }
    }

    /// <summary>Stand-in only: the mod's backpacks, which in the game it brings as its own item prefabs.</summary>
    public static class StandInBackpacks
    {
        // Prefab name → the size of the backpack's own inventory.
        private static readonly Dictionary<string, Vector2i> Sizes = new Dictionary<string, Vector2i>();

        /// <summary>
        /// Makes a backpack item prefab named name (StandInGame.Item: a Shoulder item, worn in the
        /// cape's place) whose inventory is width x height. Call it where the game's item prefabs
        /// are made (StandInGame.Start's makePrefabs), so saved backpacks find their prefab.
        /// </summary>
        public static ItemDrop Item(string name, int width = 4, int height = 2)
        {
            ItemDrop prefab = StandInGame.Item(name, ItemDrop.ItemData.ItemType.Shoulder);
            Sizes[name] = new Vector2i(width, height);
            return prefab;
        }

        internal static bool IsBackpack(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null && Sizes.ContainsKey(item.m_dropPrefab.name);
        }

        internal static Vector2i SizeOf(ItemDrop.ItemData item)
        {
            return Sizes[item.m_dropPrefab.name];
        }
    }
}
