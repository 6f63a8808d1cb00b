using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;

namespace NorvaRex
{
  /// <summary>
  /// Every listed dependency is soft, so the add-on loads without any of them; they only make those
  /// mods load first so modules that look them up by name can find them.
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
    /// The plugin identity other mods and the config file key on; changing it makes BepInEx treat
    /// this as a different plugin.
    /// </summary>
    public const string Guid = "fentetor.valheim.qol";
    public const string Name = "Fentetor's Inventory and QoL";
    public const string Version = "1.0.12";

    /// <summary>
    /// One entry per switchable module: the module's type, its display name, its own id, the
    /// description shown to the player, and optionally the ids of mods the module is built on.
    /// </summary>
    protected override ModuleInfo[] Modules { get; } =
    {
      new ModuleInfo(typeof(BackpackAtStations.Plugin), "Backpack At Stations",
        "fentetor.valheim.backpackatstations",
        "Open your Adventure Backpack at crafting stations (older Adventure Backpacks; 2.4 and newer do it themselves).",
        new[] { "vapok.mods.adventurebackpacks" }),
      new ModuleInfo(typeof(BackpackStoreNearby.Plugin), "Backpack Store Nearby",
        "fentetor.valheim.backpackstorenearby",
        "Store Nearby also puts matching items from your backpack into nearby chests.",
        new[] { "LuminairPrime.valheim.localcraftfromstorageprime", "vapok.mods.adventurebackpacks" }),
      new ModuleInfo(typeof(BackpackQuickOpen.Plugin), "Backpack Quick Open",
        "fentetor.valheim.backpackquickopen",
        "Middle-click a backpack in your inventory to open it without wearing it, e.g. while you wear a cape.",
        new[] { "vapok.mods.adventurebackpacks" }),
      new ModuleInfo(typeof(SafeItemMove.Plugin), "Safe Item Move",
        "fentetor.valheim.safeitemmove",
        "Items you drag around your inventory can no longer vanish, and chests never flash another chest's items."),
      new ModuleInfo(typeof(AchievementKeeper.Plugin), "Achievement Keeper",
        "fentetor.valheim.achievementkeeper",
        "Steam achievements keep working with mods."),
      new ModuleInfo(typeof(KeepRested.Plugin), "Keep Rested",
        "fentetor.valheim.keeprested",
        "Your Rested buff stays when you log out and back in, and resting gives Rested twice as fast."),
      new ModuleInfo(typeof(StoreNearbyPlus.Plugin), "Store Nearby Plus",
        "fentetor.valheim.storenearbyplus",
        "Store Nearby also stores food and potions, never touches extra slots, and a checkbox per chest to skip it.",
        new[] { "LuminairPrime.valheim.localcraftfromstorageprime" }),
      new ModuleInfo(typeof(EffectDetails.Plugin), "Effect Details",
        "fentetor.valheim.effectdetails",
        "Effect tooltips show the values the game leaves out, e.g. All damage: +10% for Aesir mead, and weapon tooltips a damage total."),
      new ModuleInfo(typeof(ChestSorter.Plugin), "Chest Sorter",
        "fentetor.valheim.chestsorter",
        "Chests sort themselves when you open them and after Store Nearby: grouped by kind, A-Z, from the top left, stacks merged."),
      new ModuleInfo(typeof(ItemPickupFix.Plugin), "Item Pickup Fix",
        "fentetor.valheim.itempickupfix",
        "Items from other mods that cannot be picked up and fall through the floor (a collider without a shape) get a working one."),
      new ModuleInfo(typeof(SellToHaldor.Plugin), "Sell To Haldor",
        "fentetor.valheim.selltohaldor",
        "Haldor also buys your food and feasts (a box in his window) and every kind of hide and leather."),
      new ModuleInfo(typeof(LighterInventory.Plugin), "Lighter Inventory",
        "fentetor.valheim.lighterinventory",
        "An open inventory costs less: items and the recipe panel are redrawn when something changes instead of every frame, also Equipment Slots' panel."),
      new ModuleInfo(typeof(SkillXp.Plugin), "Skill XP",
        "fentetor.valheim.skillxp",
        "The Skills window shows each skill's XP, e.g. 24  12/63."),
    };
  }
}
