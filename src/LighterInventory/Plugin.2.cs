using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LighterInventory
{
  // Redraws inventory and crafting screens less often, while keeping normal behaviour when an input changes them sooner.
  public class Plugin : FentetorModule
  {
    public const string Guid = "fentetor.valheim.lighterinventory";
    public const string Name = "Fentetor's Lighter Inventory";
    public const string Version = "1.0.0";

    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
      AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    /// <summary>
    /// Filled only when the EquipmentSlots types are found; Panel is patched in only in that case,
    /// so it never runs while this is unset.
    /// </summary>
    private static AccessTools.FieldRef<int> _previewFrame;

    private static ConfigEntry<int> _interval;
    // Bumped on every Inventory.Changed. A panel is redrawn whenever this changes,
    // so pickups, drops and splits do not wait for the timer.
    private static int _changes;
    /// <summary>
    /// One entry per redrawn object: an InventoryGrid, the craft button for the recipe panel, or
    /// the InventoryGui for the equipment panel. Entries are only removed on a recipe change or in
    /// OnDestroy.
    /// </summary>
    private static readonly Dictionary<Object, Drawn> Screens = new Dictionary<Object, Drawn>();

    // Crafting panel: what was selected at the last full redraw.
    private static Recipe _recipe;
    private static ItemDrop.ItemData _recipeItem;
    private static int _recipeVariant;
    private static int _recipeAmount;
    private static bool _recipeAlt;
    /// <summary>
    /// Set by the prefix and read by the postfix of the same UpdateRecipe call, which then clears
    /// it, so a skip never leaks into a later frame.
    /// </summary>
    private static bool _recipeSkipped;
    private static string _drawnName;
    private static string _drawnText;

    private sealed class Drawn
    {
      public Inventory Inventory;
      public ItemDrop.ItemData Drag;
      public int Changes;
      public float At;
    }

    private void Awake()
    {
      _interval = Config.Bind("General", "Redraw at least every (ms)", 100,
        new ConfigDescription("How often items are redrawn when nothing changed. Anything that changes is redrawn at once. 0 = every frame, like normal.", new AcceptableValueRange<int>(0, 500)));
      PatchModule(typeof(Plugin));

      // The equipment panel of EquipmentSlots, when that mod is present.
      MethodInfo refresh = AccessTools.Method(AccessTools.TypeByName("CDEV.EquipmentSlots.SlotPanel"), "Refresh");
      FieldInfo frame = AccessTools.Field(AccessTools.TypeByName("CDEV.EquipmentSlots.PlayerPreview"), "s_lastFrame");
      if (refresh == null || frame == null)
      {
        return;
      }
      _previewFrame = AccessTools.StaticFieldRefAccess<int>(frame);
      ModuleHarmony.Patch(refresh, new HarmonyMethod(typeof(Plugin), nameof(Panel)));
    }

    private void OnDestroy()
    {
      Screens.Clear();
    }

    // Counts the changes that used to redraw every panel open.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
    [HarmonyPostfix]
    private static void Changed()
    {
      _changes++;
    }

    // Inventory grid: player inventory and containers.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
    [HarmonyPrefix]
    private static bool Grid(InventoryGrid __instance, Inventory inventory, ItemDrop.ItemData dragItem)
    {
      // Returning false skips the original UpdateInventory, so the grid keeps what it showed last.
      return Every() || Due(__instance, inventory, dragItem);
    }

    // Crafting: UpdateRecipe runs every frame while the window stays open. While crafting is
    // in progress it always runs, so the bar still animates.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static bool RecipePanel(InventoryGui __instance)
    {
      _recipeSkipped = false;
      // A running craft timer (>= 0) means the progress bar must move each frame, so the panel is
      // never throttled then.
      if (Every() || __instance.m_craftTimer >= 0f)
      {
        return true;
      }
      InventoryGui.RecipeDataPair selected = __instance.m_selectedRecipe;
      bool alt = ZInput.GetButton("AltPlace");
      Button button = __instance.m_craftButton;

      // A different recipe or amount must be checked now: the new amount may be craftable.
      if (selected.Recipe != _recipe || !ReferenceEquals(selected.ItemData, _recipeItem) || __instance.m_selectedVariant != _recipeVariant ||
          __instance.m_multiCraftAmount != _recipeAmount || alt != _recipeAlt)
      {
        _recipe = selected.Recipe;
        _recipeItem = selected.ItemData;
        _recipeVariant = __instance.m_selectedVariant;
        _recipeAmount = __instance.m_multiCraftAmount;
        _recipeAlt = alt;
        // Dropping the entry makes Due treat the button as new, forcing a redraw this frame
        // instead of after the interval.
        Screens.Remove(button);
      }
      _recipeSkipped = !Due(button, null, null);
      return !_recipeSkipped;
    }

    // When the redraw was skipped, keep the last drawn recipe name and description:
    // restore them if something else changed them, remember them otherwise.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void RecipeTexts(InventoryGui __instance)
    {
      TMP_Text name = __instance.m_recipeName;
      TMP_Text text = __instance.m_recipeDecription;
      if (_recipeSkipped)
      {
        // Assigning only on a difference avoids making TextMeshPro rebuild text that is already
        // right.
        if (name.text != _drawnName) { name.text = _drawnName; }
        if (text.text != _drawnText) { text.text = _drawnText; }
      }
      else
      {
        _drawnName = name.text;
        _drawnText = text.text;
      }
      _recipeSkipped = false;
    }

    // Equipment panel of EquipmentSlots.
    private static bool Panel(InventoryGui gui, Player player)
    {
      if (Every() || player == null || Due(gui, player.GetInventory(), DragItem(gui)))
      {
        return true;
      }
      // Stamp the preview's frame the same way a redraw would.
      _previewFrame() = Time.frameCount;
      return false;
    }

    private static bool Every()
    {
      // A value of 0 or less turns throttling off. Gamepad and touch input always redraw every
      // frame.
      return _interval.Value <= 0 || ZInput.IsGamepadActive() || ZInput.IsTouchActive();
    }

    // True when the screen must be drawn. A different inventory or drag item counts as a change.
    private static bool Due(Object screen, Inventory inventory, ItemDrop.ItemData drag)
    {
      if (!Screens.TryGetValue(screen, out Drawn drawn))
      {
        Screens[screen] = drawn = new Drawn();
      }
      float now = Time.unscaledTime;
      // Interval is in ms, At in seconds: 100 ms gives 0.1 s. Unscaled time keeps the throttle
      // running while the game is paused or time-scaled.
      if (ReferenceEquals(drawn.Inventory, inventory) && ReferenceEquals(drawn.Drag, drag) && drawn.Changes == _changes && now - drawn.At < _interval.Value / 1000f)
      {
        return false;
      }
      drawn.Inventory = inventory;
      drawn.Drag = drag;
      drawn.Changes = _changes;
      drawn.At = now;
      return true;
    }
  }
}
