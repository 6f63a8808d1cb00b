/*
 * Bundles many separate quality-of-life modules into one BepInEx plugin, where each ModuleInfo
 * entry pairs a module's own Plugin type with a display name, that module's own identifier, a
 * player-facing description and, for some entries, the identifiers of other plugins it works with.
 * The soft-dependency attributes make BepInEx load this plugin after those other plugins when they
 * are installed, and still load it when they are absent. The module list reaches the
 * FentetorPlugin base class through the overridden Modules property.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using FentetorCore;
using System;

namespace NorvaRex
{
    /// <summary>
    /// BepInEx reads the plugin's identity from these three constants, so they must stay
    /// compile-time constants. The soft dependencies only order loading: each listed plugin that is
    /// present loads first, and a missing one does not stop this plugin from loading, unlike a hard
    /// dependency.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("LuminairPrime.valheim.localcraftfromstorageprime", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cdev.equipmentslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alan.bettersmelter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("vapok.mods.adventurebackpacks", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : FentetorPlugin
    {
        /// <summary>
        /// BepInEx tells loaded plugins apart by this GUID and keeps only one plugin per GUID. It
        /// also names the plugin's own config file after it, so changing it starts a fresh config
        /// file. It is distinct from every module identifier listed below, so it does not clash
        /// with any of them.
        /// </summary>
        public const string Guid = "fentetor.valheim.qol";
        public const string Name = "Fentetor's Inventory and QoL";
        /// <summary>
        /// BepInEx parses this string as a version number, so it must stay in dotted numeric form.
        /// For example, "1.0.39" reads as major 1, minor 0, build 39, and anything that is not
        /// numbers and dots would fail to parse.
        /// </summary>
        public const string Version = "1.0.39";

        /// <summary>
        /// Each entry passes its arguments in the same order: module type, display name, module
        /// identifier, description, and an optional array of other plugins' GUIDs. Every GUID that
        /// appears in these arrays is also declared in a soft-dependency attribute on the class,
        /// which guarantees that plugin loads first whenever it is installed. A new entry that
        /// names another plugin's GUID therefore needs a matching BepInDependency attribute, or
        /// load order against that plugin is no longer assured. Entries without the fifth argument
        /// name no other plugin. Each module identifier here is unique, and that should hold for
        /// any entry added.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } =
        {
            new ModuleInfo(typeof(BackpackAtStations.Plugin), "Backpack At Stations", "fentetor.valheim.backpackatstations", "Open your Adventure Backpack at crafting stations (older Adventure Backpacks; 2.4 and newer do it themselves).", new[] { "vapok.mods.adventurebackpacks" }),
            new ModuleInfo(typeof(BackpackQuickOpen.Plugin), "Backpack Quick Open", "fentetor.valheim.backpackquickopen", "Middle-click a backpack in your inventory to open it without wearing it, e.g. while you wear a cape.", new[] { "vapok.mods.adventurebackpacks" }),
            new ModuleInfo(typeof(StoreNearby.Plugin), "Store Nearby", "fentetor.valheim.storenearby", "A Store Nearby button under your inventory (and an open backpack): your items go into the chests around you that already hold them; a checkbox per chest; replaces Local Craft From Storage's."),
            new ModuleInfo(typeof(StoreInBackpacks.Plugin), "Store In Backpacks", "fentetor.valheim.storeinbackpacks", "A To Backpacks button next to Store Nearby: your items go into the backpacks you carry that already hold them.", new[] { "vapok.mods.adventurebackpacks" }),
            new ModuleInfo(typeof(StoreNearbyPlus.Plugin), "Store Nearby Plus", "fentetor.valheim.storenearbyplus", "Store Nearby also stores food and potions, never touches extra slots, and a checkbox per chest to skip it.", new[] { "LuminairPrime.valheim.localcraftfromstorageprime" }),
            new ModuleInfo(typeof(BackpackStoreNearby.Plugin), "Backpack Store Nearby", "fentetor.valheim.backpackstorenearby", "Store Nearby also puts matching items from your backpack into nearby chests.", new[] { "LuminairPrime.valheim.localcraftfromstorageprime", "vapok.mods.adventurebackpacks" }),
            new ModuleInfo(typeof(SafeItemMove.Plugin), "Safe Item Move", "fentetor.valheim.safeitemmove", "Items you drag around your inventory can no longer vanish, chests never flash another chest's items, holding E on a chest no longer dumps your stacks into it, and Place stacks leaves your hotbar alone."),
            new ModuleInfo(typeof(AchievementKeeper.Plugin), "Achievement Keeper", "fentetor.valheim.achievementkeeper", "Steam achievements keep working with mods."),
            new ModuleInfo(typeof(KeepRested.Plugin), "Keep Rested", "fentetor.valheim.keeprested", "Your Rested buff stays when you log out and back in, and resting gives Rested twice as fast."),
            new ModuleInfo(typeof(EffectDetails.Plugin), "Effect Details", "fentetor.valheim.effectdetails", "Effect tooltips show the values the game leaves out, e.g. All damage: +10% for Aesir mead, and weapon tooltips a damage total."),
            new ModuleInfo(typeof(CameraClipFix.Plugin), "Camera Clip Fix", "fentetor.valheim.cameraclipfix", "In third person the camera no longer goes partly into a floor above you, a roof or a wall: it comes closer instead."),
            new ModuleInfo(typeof(ChestFillOrder.Plugin), "Chest Fill Order", "fentetor.valheim.chestfillorder", "What you put into a chest, cart, ship or backpack goes into the first free slot from the top left, instead of the game's bottom row first."),
            new ModuleInfo(typeof(ChestSorter.Plugin), "Chest Sorter", "fentetor.valheim.chestsorter", "Chests sort themselves when you open them and after Store Nearby: grouped by kind, A-Z, from the top left, stacks merged."),
            new ModuleInfo(typeof(ChestWindowFit.Plugin), "Chest Window Fit", "fentetor.valheim.chestwindowfit", "Chests with more rows than the chest window shows (the Grausten chest) open in a window tall enough for all of them: no scroll bar."),
            new ModuleInfo(typeof(ItemPickupFix.Plugin), "Item Pickup Fix", "fentetor.valheim.itempickupfix", "Items from other mods that cannot be picked up and fall through the floor (a collider without a shape) get a working one, and Equipment Slots' quick slot key V no longer switches the game's auto pickup off too."),
            new ModuleInfo(typeof(SellToHaldor.Plugin), "Sell To Haldor", "fentetor.valheim.selltohaldor", "Haldor also buys your food and feasts (a box in his window) and every kind of hide and leather."),
            new ModuleInfo(typeof(LighterInventory.Plugin), "Lighter Inventory", "fentetor.valheim.lighterinventory", "An open inventory costs less: items and the recipe panel are redrawn when something changes instead of every frame, also Equipment Slots' panel; opening it no longer rebuilds an unchanged recipe list and only draws the recipes in view."),
            new ModuleInfo(typeof(SkillXp.Plugin), "Skill XP", "fentetor.valheim.skillxp", "The Skills window shows each skill's XP, e.g. 24  12/63."),
            new ModuleInfo(typeof(AutoCloseDoors.Plugin), "Auto Close Doors", "fentetor.valheim.autoclosedoors", "Doors you built close by themselves 15 seconds after opening, never on someone standing in the doorway."),
            new ModuleInfo(typeof(CompactStatusEffects.Plugin), "Compact Status Effects", "fentetor.valheim.compactstatuseffects", "The effect icons top right take less room: smaller icons, no names under them, and the effects that never change (what you wear, always-on forsaken powers) left out."),
            new ModuleInfo(typeof(HudGrid.Plugin), "HUD Grid", "fentetor.valheim.hudgrid", "Better Archery's arrow slots, Valheim Legends' abilities and CDEV's quick slots in one tidy grid beside the health bar, in the hotbar's look."),
        };
    }
}
