using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace StoreNearby;

/// <summary>
/// Store Nearby+: one button in the inventory window that puts items into
/// nearby chests that already hold the same item: materials, trophies, fish
/// and raw food, and if wanted cooked food, potions and Epic Loot gear;
/// plus a checkbox in chest windows that leaves a chest out.
/// </summary>
public class Plugin : FentetorCore.FentetorModule
{
  /// <summary>Local Craft From Storage Prime, which this mod replaces.</summary>
  internal const string LcfspGuid = "LuminairPrime.valheim.localcraftfromstorageprime";
  private const string LcfspConfig = LcfspGuid + ".cfg";
  private const string Label = "Store Nearby";

  internal static ConfigEntry<float> Range;
  internal static ConfigEntry<bool> StoreFood;
  internal static ConfigEntry<bool> StorePotions;
  internal static ConfigEntry<bool> Backpack;
  internal static ConfigEntry<bool> Checkbox;

  /// <summary>Rows of the inventory below the hotbar that always stay.</summary>
  internal static ConfigEntry<int> KeepRows;
  internal static ConfigEntry<string> AlwaysKeep;
  internal static ConfigEntry<string> AlwaysStore;
  /// <summary>Off: store what other mods put outside the inventory (equipment and quick slots) as well.</summary>
  internal static ConfigEntry<bool> ExtraSlots;

  /// <summary>Epic Loot gear into chests that already hold Epic Loot gear (any piece).</summary>
  internal static ConfigEntry<bool> StoreMagic;

  /// <summary>Whether this mod runs this session.</summary>
  public static bool Running;

  internal static Button Button;
  private static Plugin _instance;
  /// <summary>The Store Nearby checkbox in chest windows; destroyed with the mod.</summary>
  private static FentetorStorage.ChestCheckbox _box;
  private static float _nextCheck;
  private static bool _busy;

  /// <summary>The flag of Adventure Backpacks' open backpack (soft reference).</summary>
  private static FieldInfo _backpackIsOpen;
  private static bool _backpackResolved;

  private void Awake()
  {
    _instance = this;

    Range = Config.Bind("1 - Store Nearby", "Range (m)", 50f,
      new ConfigDescription("How far from you a chest may be.",
        new AcceptableValueRange<float>(5f, 100f)));
    Backpack = Config.Bind("1 - Store Nearby", "Open backpack too", true,
      "With an Adventure Backpacks backpack open, the button shows under it and stores your bag and the backpack.");

    StoreFood = Config.Bind("2 - What goes", "Store food", true,
      "Cooked food (stews, pies, cooked meat, ...) goes too, into chests that already hold it. Off: it stays with you. Raw food (berries, mushrooms, honey, ...) always goes.");
    StorePotions = Config.Bind("2 - What goes", "Store potions", true,
      "Meads and potions go too, into chests that already hold them. Off: they stay with you.");
    StoreMagic = Config.Bind("2 - What goes", "Store magic gear", true,
      "Epic Loot gear (magic and unidentified weapons, armour, ...) goes too, into chests that already hold Epic Loot gear (any piece). Worn gear, the hotbar and kept rows, favourites and the always-keep list stay with you. Off: it stays with you.");
    KeepRows = Config.Bind("2 - What goes", "Keep rows", 0,
      new ConfigDescription("Rows of your inventory below the hotbar that stay with you (the hotbar, the top row, always stays).",
        new AcceptableValueRange<int>(0, 7)));
    ExtraSlots = Config.Bind("2 - What goes", "Leave extra slots alone", true,
      "Items in slots that other mods add outside the inventory (equipment and quick slots) are never stored.");
    AlwaysKeep = Config.Bind("2 - What goes", "Always keep", "",
      "These always stay with you: item names or prefab names, comma-separated (\"Honey, Tankard\"), or the kinds food, potions, materials, trophies, fish, magic.");
    AlwaysStore = Config.Bind("2 - What goes", "Always store", "",
      "These always go, even gear or keys that normally stay: item names or prefab names, comma-separated. Always keep wins.");

    Checkbox = Config.Bind("3 - Chests", "Chest checkbox", true,
      "A \"Store Nearby\" checkbox in chest windows (where the chest's title was): untick it and Store Nearby skips that chest.");
    // Setting changes take effect at once: the box is redrawn and list caches are rebuilt on next
    // use.
    Checkbox.SettingChanged += (_, _) => RefreshBox();
    AlwaysKeep.SettingChanged += (_, _) => _keepTokens = null;
    AlwaysStore.SettingChanged += (_, _) => _storeTokens = null;

    // Runs once per install and after all settings are bound, because it writes their values.
    if (FirstTime("from local craft from storage")) TakeOverSettings();
  }

  private void Start()
  {
    SwitchOffReplaced(LcfspGuid, "Local Craft From Storage Prime");
    // Paired with Release in OnDestroy.
    FentetorStorage.Chests.Use();
    PatchModule(typeof(Plugin));
    Running = true;
  }

  private void OnDestroy()
  {
    // Nothing to undo when Start never ran.
    if (!Running) return;
    Running = false;
    FentetorStorage.Chests.Release();
    if (Button) Destroy(Button.gameObject);
    Button = null;
    _box?.Destroy();
    _box = null;
  }

  /// <summary>Hook for other mods before a batch: they may add inventories to <paramref name="sources"/>.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void BeforeStore(Player player, List<Inventory> sources, float range) { }

  /// <summary>Hook for other mods after a batch, with the chests that got items.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void AfterStore(List<Container> chests) { }

  /// <summary>Whether a row of the inventory (row 0 = the hotbar) must not be sent away.</summary>
  public static bool KeepsRow(int row) => row <= (KeepRows?.Value ?? 0);

  /// <summary>The checkbox in a chest window.</summary>
  private static FentetorStorage.ChestCheckbox Box => _box ??= new FentetorStorage.ChestCheckbox(
    "FentetorStoreNearbyCheckbox", "fentetor_nostore", Label, "Store Nearby puts into it",
    CheckboxTooltip);

  /// <summary>What a ticked/unticked box means.</summary>
  private const string CheckboxTooltip =
    "<color=yellow>Ticked</color> (normal): Store Nearby may put your items into this chest."
    + "\n<color=yellow>Unticked</color>: Store Nearby skips this chest."
    + "\n\nCrafting, building and the auto stations keep using it as normal (that is the other box).";

  private static void RefreshBox()
  {
    if (Running && InventoryGui.instance != null) Box.Refresh(InventoryGui.instance, Checkbox.Value);
  }

  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
  [HarmonyPostfix]
  private static void Shown(InventoryGui __instance)
  {
    // Forces a chest check on the first Update after the window opens.
    _nextCheck = 0f;
    Box.Refresh(__instance, Checkbox.Value);
  }

  [HarmonyPatch(typeof(InventoryGui), "Update")]
  [HarmonyPostfix]
  private static void Updated(InventoryGui __instance)
  {
    if (!InventoryGui.IsVisible())
    {
      if (Button != null && Button.gameObject.activeSelf) Button.gameObject.SetActive(false);
      return;
    }

    // Do not set up (or show) a box for a closed window.
    if (FentetorStorage.ChestCheckbox.Closing(__instance)) return;

    Box.Update(__instance, Checkbox.Value);

    var inBackpack = BackpackOpen(__instance);
    if (__instance.m_currentContainer != null && !inBackpack)
    {
      if (Button != null && Button.gameObject.activeSelf) Button.gameObject.SetActive(false);
      return;
    }

    if (Button == null) Create(__instance);
    // Create returns without a button when the window has no template to copy.
    if (Button == null) return;

    // The button lives under the open window; it keeps its size there.
    var wanted = inBackpack ? __instance.m_container : __instance.m_player;
    // worldPositionStays false keeps the local layout when moving between the inventory and the
    // backpack window.
    if (Button.transform.parent != wanted) Button.transform.SetParent(wanted, false);
    if (!Button.gameObject.activeSelf) Button.gameObject.SetActive(true);

    // Greyed out while no chest is in range.
    if (Time.unscaledTime >= _nextCheck)
    {
      // Scanning for chests is throttled to twice a second of real time.
      _nextCheck = Time.unscaledTime + 0.5f;
      Button.interactable = !_busy && Here().Count > 0;
    }
  }

  /// <summary>Copy of the Take All button, under the inventory.</summary>
  private static void Create(InventoryGui gui)
  {
    var template = gui.m_takeAllButton != null ? gui.m_takeAllButton : gui.m_stackAllButton;
    if (template == null || gui.m_player == null) return;

    // Removes a button left from an earlier instance so only one exists.
    var stale = gui.m_player.Find("FentetorStoreNearbyButton");
    if (stale != null) Destroy(stale.gameObject);

    var go = Instantiate(template.gameObject, gui.m_player, false);
    go.name = "FentetorStoreNearbyButton";
    // Keeps the game's localization from overwriting the label.
    foreach (var localize in go.GetComponentsInChildren<Localize>(true)) localize.enabled = false;

    Button = go.GetComponent<Button>();
    // A new event drops the listeners copied from the Take All button.
    Button.onClick = new Button.ButtonClickedEvent();
    Button.onClick.AddListener(Clicked);

    var text = go.GetComponentInChildren<TMPro.TMP_Text>(true);
    var rect = (RectTransform)go.transform;
    if (text != null)
    {
      text.text = Label;
      // Label width plus 40 for padding; the button only grows, never shrinks below the template.
      var wide = text.GetPreferredValues(Label).x + 40f;
      if (wide > rect.sizeDelta.x) rect.sizeDelta = new Vector2(wide, rect.sizeDelta.y);
    }

    // The bottom right corner of the window, just below it.
    rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
    // Top right pivot on the window's bottom right anchor hangs the button just below the window.
    rect.pivot = new Vector2(1f, 1f);
    rect.anchoredPosition = new Vector2(-1.3f, -10f);
    rect.localScale = Vector3.one;
  }

  /// <summary>Whether an Adventure Backpacks backpack is open (and the setting allows it).</summary>
  private static bool BackpackOpen(InventoryGui gui)
  {
    // Resolved once; without Adventure Backpacks the field stays null and BackpackOpen is always
    // false.
    if (!_backpackResolved)
    {
      _backpackResolved = true;
      var patches = AccessTools.TypeByName("AdventureBackpacks.Patches.InventoryGuiPatches");
      _backpackIsOpen = patches != null ? AccessTools.Field(patches, "BackpackIsOpen") : null;
    }
    // The field is static; "is true" treats null or a non-bool value as closed.
    return Backpack.Value && _backpackIsOpen != null
      && gui.m_currentContainer != null && _backpackIsOpen.GetValue(null) is true;
  }

  // ----------------------------------------------------------------------

  /// <summary>The chest rules: the checkbox's flag; the range is set before each look.</summary>
  private static readonly FentetorStorage.ChestRules Rules = new()
  {
    BlockFlag = "fentetor_nostore",
  };

  /// <summary>The where-do-chests-count rule, range tied to the player.</summary>
  private static readonly FentetorStorage.Chests.Area Area = new(Rules);

  /// <summary>Chests within range of the player (none without a player).</summary>
  private static List<Container> Here()
  {
    // The shared rules get the current range before each look, so a setting change applies to the
    // next scan.
    Rules.Range = Range.Value;
    var player = Player.m_localPlayer;
    return player ? FentetorStorage.Chests.Near(Area, player.transform.position)
                  : new List<Container>();
  }

  private static readonly string[] KeepPrefabs =
  {
    "CryptKey", "DvergrKey", "BloodGoldKey", "HildirKey_forestcrypt",
    "HildirKey_mountaincave", "HildirKey_plainsfortress",
    "chest_hildir1", "chest_hildir2", "chest_hildir3",
    "BarberKit", "BombSiege", "Catapult_ammo", "Catapult_Ammo_BloodGold",
  };

  /// <summary>The button: stores one batch, asking chests that are not ready first.</summary>
  private static void Clicked()
  {
    var player = Player.m_localPlayer;
    var gui = InventoryGui.instance;
    if (_busy || !player || !gui || player.IsDead() || player.IsTeleporting()) return;

    var sources = new List<Inventory> { player.m_inventory };
    // The button only shows with no container or an open backpack, so this is either null or that
    // backpack, which is a source and must never be a target.
    var exclude = gui.m_currentContainer; // the open chest or backpack
    if (BackpackOpen(gui)) sources.Add(gui.m_currentContainer.GetInventory());
    // Another mod's failure here is logged and the batch still runs.
    try { BeforeStore(player, sources, Range.Value); }
    catch (Exception e) { _instance?.Logger.LogWarning($"Before Store Nearby: {e.Message}"); }

    var wanted = new HashSet<string>();
    bool magic = false;
    foreach (var inventory in sources)
      foreach (var item in inventory.GetAllItems())
      {
        if (Sendable(item, inventory)) wanted.Add(item.m_shared.m_name);
        if (SendableMagic(item, inventory)) magic = true;
      }
    if (wanted.Count == 0 && !magic)
    {
      player.Message(MessageHud.MessageType.Center, "Nothing to store");
      return;
    }

    // Chests that are not ready yet and hold wanted items are requested
    // first; the batch then waits for them, at most 2.5 s.
    var waiting = false;
    foreach (var chest in Here())
    {
      // Only chests that are not ready, not open by someone else, not the open backpack and
      // holding something wanted are requested, so the wait stays short.
      if (chest == null || chest == exclude
        || FentetorStorage.Chests.Ready(chest) || FentetorStorage.Chests.OpenByOthers(chest)) continue;
      if (!chest.GetInventory().GetAllItems().Any(i => i?.m_shared != null
        && (wanted.Contains(i.m_shared.m_name) || (magic && IsMagic(i))))) continue;
      FentetorStorage.Chests.Request(chest);
      waiting = true;
    }
    // Waits only if a request is actually pending; otherwise stores at once with the chests that
    // are ready.
    if (waiting && FentetorStorage.Chests.Waiting() && _instance != null)
    {
      _instance.StartCoroutine(StoreWhenReady(player, sources, exclude));
      return;
    }

    Store(player, sources, exclude);
  }

  private static IEnumerator StoreWhenReady(Player player, List<Inventory> sources, Container exclude)
  {
    // While waiting, _busy blocks further clicks and greys the button on the next check.
    _busy = true;
    // After 2.5 s the batch goes ahead anyway; chests still not ready are skipped by Store.
    var until = Time.unscaledTime + 2.5f;
    while (FentetorStorage.Chests.Waiting() && Time.unscaledTime < until) yield return null;
    _busy = false;
    // The player may have died, been replaced or closed the inventory during the wait; then
    // nothing is stored.
    if (player && player == Player.m_localPlayer && InventoryGui.IsVisible())
      Store(player, sources, exclude);
  }

  private static void Store(Player player, List<Inventory> sources, Container exclude)
  {
    // The chest list is taken again because the player may have moved during the wait.
    var chests = Here();
    var used = new List<Container>();
    int moved = 0;
    bool blocked = false;

    foreach (var source in sources)
    foreach (var item in source.GetAllItems().ToList())
    {
      bool magicPiece = SendableMagic(item, source);
      bool plainPiece = Sendable(item, source);
      if (!magicPiece && !plainPiece) continue;

      // Only chests of the same: what is already stored grows together.
      foreach (var chest in chests)
      {
        if (item.m_stack <= 0) break;
        // After a full move AddItem or RemoveItem has taken this pile out of the source, so the
        // remaining chests are skipped instead of getting items counted twice.
        if (!source.ContainsItem(item)) break; // the pile is gone
        if (chest == null || chest == exclude || !FentetorStorage.Chests.Ready(chest)) continue;

        FentetorStorage.Chests.Fresh(chest);
        var target = chest.GetInventory();
        // Magic gear needs only some Epic Loot piece in the chest; plain items need a pile with
        // the same shared name.
        bool same = (magicPiece && HoldsMagic(target))
          || (plainPiece && target.ContainsItemByName(item.m_shared.m_name));
        if (!same) continue;
        // Set as soon as any chest of the same kind is seen, even if nothing fits; with nothing
        // moved this picks "full" over "no chest".
        blocked = true;
        int moving = MoveInto(target, source, item);
        if (moving > 0)
        {
          moved += moving;
          if (!used.Contains(chest)) used.Add(chest);
        }
      }
    }

    if (moved > 0)
    {
      var s = moved == 1 ? "" : "s";
      var t = used.Count == 1 ? "" : "s";
      player.Message(MessageHud.MessageType.Center, $"Stored {moved} item{s} in {used.Count} chest{t}");
    }
    else
    {
      player.Message(MessageHud.MessageType.Center, blocked
        ? "The chests with these items are full"
        : "No chest nearby holds these items");
    }

    // Called even when nothing moved, then with an empty list.
    try { AfterStore(used); }
    catch (Exception e) { _instance?.Logger.LogWarning($"After Store Nearby: {e.Message}"); }
  }

  /// <summary>Moves one pile into an inventory: with a free slot through the inventory's own AddItem, otherwise by topping up its piles of the same item. Returns how many moved.</summary>
  private static int MoveInto(Inventory target, Inventory source, ItemDrop.ItemData item)
  {
    var before = item.m_stack;
    // With a free slot AddItem also tops up piles first; if it fails part of the pile may still
    // have gone, and the difference in m_stack is what moved.
    if (target.HaveEmptySlot())
    {
      if (target.AddItem(item))
      {
        source.RemoveItem(item);
        return before;
      }
      source.Changed(false, false);
      return before - item.m_stack;
    }

    int moved = 0;
    while (item.m_stack > 0)
    {
      var chestStack = target.FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
      if (chestStack == null) break;
      // Example: 30 in hand, chest pile 45 of 50 gives 5, leaving 25 for the next chest pile that
      // still has room.
      int amount = Mathf.Min(item.m_stack, chestStack.m_shared.m_maxStackSize - chestStack.m_stack);
      // Stops the loop on a full or overfull chest pile, which FindFreeStackItem could hand back
      // again.
      if (amount <= 0) break;
      chestStack.m_stack += amount;
      item.m_stack -= amount;
      moved += amount;
    }
    if (moved > 0)
    {
      // An emptied pile must leave the source; a partial one only needs the inventory told it
      // changed.
      if (item.m_stack <= 0) source.RemoveItem(item);
      else source.Changed(false, false);
      target.Changed(false, false);
    }
    return moved;
  }

  /// <summary>Whether <paramref name="item"/> belongs in a chest with that of its kind; <paramref name="source"/> is the inventory it lies in.</summary>
  public static bool Sendable(ItemDrop.ItemData item, Inventory source)
  {
    if (!Movable(item, source)) return false;

    // The lists win over the kinds.
    string kind = Kind(item);
    // Checked before Always store, so Always keep wins when an item is on both lists.
    if (Listed(item, kind, ref _keepTokens, AlwaysKeep)) return false;
    if (Listed(item, kind, ref _storeTokens, AlwaysStore)) return true;

    switch (kind)
    {
      case "materials":
      case "trophies":
      case "fish":
        return !Kept(item);
      case "food":
        // Without a bound setting food and potions count as sendable.
        return StoreFood?.Value ?? true;
      case "potions":
        return StorePotions?.Value ?? true;
      case "raw":
        return !Kept(item);
      // Gear, keys and other single pieces go only through the Always store list.
      default:
        return false;
    }
  }

  /// <summary>Not worn and no quest item; in your own inventory only outside the kept rows, and in extra slots only with that setting off.</summary>
  private static bool Movable(ItemDrop.ItemData item, Inventory source)
  {
    if (item?.m_shared == null || item.m_stack <= 0) return false;
    var player = Player.m_localPlayer;
    if (!player || item.m_equipped || player.IsItemEquiped(item) || item.m_shared.m_questItem) return false;

    var own = player.m_inventory;
    // An open backpack has no hotbar, kept rows or extra slots, so only the worn and quest checks
    // apply there.
    if (source != own) return true; // an open backpack

    var grid = item.m_gridPos;
    // Positions outside the grid are slots other mods add; they go only with "Leave extra slots
    // alone" off.
    if (grid.x < 0 || grid.y < 0 || grid.x >= own.GetWidth() || grid.y >= own.GetHeight())
      return ExtraSlots != null && !ExtraSlots.Value;
    // KeepsRow counts the hotbar as row 0: Keep rows 2 keeps rows 0, 1 and 2.
    return !KeepsRow(grid.y);
  }

  // -------------------------------------------------------------- magic

  /// <summary>Where Epic Loot keeps its item data.</summary>
  private const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

  /// <summary>Epic Loot's <c>ItemFavorites.IsProtected</c>, when the mod is around.</summary>
  private static Func<ItemDrop.ItemData, bool> _favourite;
  private static bool _favouriteResolved;

  /// <summary>Whether <paramref name="item"/> is magic or unidentified gear Store Nearby+ may move right now.</summary>
  internal static bool SendableMagic(ItemDrop.ItemData item, Inventory source)
  {
    if (StoreMagic == null || !StoreMagic.Value) return false;
    if (!IsMagic(item)) return false;
    // Only equipable or unidentified Epic Loot items; Always store is not consulted for magic
    // gear.
    if ((!item.IsEquipable() && !Unidentified(item)) || !Movable(item, source)) return false;
    if (Listed(item, "magic", ref _keepTokens, AlwaysKeep)) return false;
    // Favourites stay even when everything else allows the move.
    return !Favourite(item);
  }

  /// <summary>Whether <paramref name="item"/> is unidentified Epic Loot gear.</summary>
  private static bool Unidentified(ItemDrop.ItemData item)
  {
    var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
    if (prefab.EndsWith("_Unidentified", StringComparison.Ordinal)) return true;

    // Plain ordinal text match on Epic Loot's JSON, so the key and value must appear exactly as
    // written here, without spaces.
    return item.m_customData.TryGetValue(MagicKey, out var json)
      && json != null && json.IndexOf("\"IsUnidentified\":true", StringComparison.Ordinal) >= 0;
  }

  /// <summary>Whether <paramref name="item"/> carries Epic Loot's data (magic or unidentified).</summary>
  private static bool IsMagic(ItemDrop.ItemData item)
  {
    var data = item?.m_customData;
    // A stored "null" counts as no Epic Loot data.
    return data is { Count: > 0 }
      && data.TryGetValue(MagicKey, out var json)
      && !string.IsNullOrEmpty(json) && json != "null";
  }

  /// <summary>Whether a chest inventory already holds an Epic Loot item of any kind.</summary>
  private static bool HoldsMagic(Inventory inventory)
  {
    foreach (var item in inventory.GetAllItems())
      if (IsMagic(item)) return true;
    return false;
  }

  /// <summary>The player's favourite/protected flag in Epic Loot; false when the mod is missing or fails.</summary>
  private static bool Favourite(ItemDrop.ItemData item)
  {
    if (!_favouriteResolved)
    {
      _favouriteResolved = true;
      var method = AccessTools.Method(AccessTools.TypeByName("EpicLoot.Compatibility.ItemFavorites"),
        "IsProtected", new[] { typeof(ItemDrop.ItemData) });
      if (method != null)
        _favourite = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(method);
    }
    // An exception from the other mod counts as not a favourite, so the item may be stored.
    try { return _favourite != null && _favourite(item); }
    catch { return false; }
  }

  // --------------------------------------------------------------- kinds

  /// <summary>Keys, special items, fireworks and saddles, which stay even among materials.</summary>
  private static bool Kept(ItemDrop.ItemData item)
  {
    var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
    // Empty prefab name (no drop prefab) matches nothing in the list or the prefixes.
    return Array.IndexOf(KeepPrefabs, prefab) >= 0
      || prefab.StartsWith("FireworksRocket", StringComparison.Ordinal)
      || prefab.StartsWith("Saddle", StringComparison.Ordinal);
  }

  // --------------------------------------------------------------- lists

  /// <summary>Always keep / always store: does one of the config's tokens speak for this item?</summary>
  private static bool Listed(ItemDrop.ItemData item, string kind, ref HashSet<string> tokens,
    ConfigEntry<string> setting)
  {
    if (setting == null || string.IsNullOrWhiteSpace(setting.Value)) return false;
    // Parsed once and kept until the setting changes, which clears the cache in Awake.
    tokens ??= new HashSet<string>(setting.Value.Split(',').Select(Normal).Where(t => t.Length > 0));
    if (tokens.Count == 0) return false;
    // The "food" token covers raw food as well as cooked food.
    if (tokens.Contains(kind) || (kind == "raw" && tokens.Contains("food"))) return true;

    var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
    if (prefab != null && tokens.Contains(Normal(prefab))) return true;
    if (tokens.Contains(Normal(item.m_shared.m_name))) return true;
    // The localized name lets players type names as shown in game, for example "Honey".
    return Localization.instance != null
      && tokens.Contains(Normal(Localization.instance.Localize(item.m_shared.m_name)));
  }

  /// <summary>Lower case, trimmed, "$item_" dropped and separators left out, so "$item_FoodStew" becomes "foodstew".</summary>
  private static string Normal(string text)
  {
    var t = (text ?? "").Trim().ToLowerInvariant();
    // "$item_" is six characters; other "$" keys lose only the sign, so "$piece_x" becomes
    // "piecex".
    t = t.StartsWith("$item_") ? t.Substring(6) : (t.StartsWith("$") ? t.Substring(1) : t);
    // Example: " Queens Jam " becomes "queensjam", so spaces and underscores in the list do not
    // matter.
    return new string(t.Where(c => !char.IsWhiteSpace(c) && c != '_').ToArray());
  }

  // --------------------------------------------------------------- kinds

  /// <summary>"materials", "trophies", "fish", "raw" (berries, mushrooms, honey, ...), "food", "potions" or "other" (keys, gear, weapons).</summary>
  private static string Kind(ItemDrop.ItemData item)
  {
    switch (item.m_shared.m_itemType)
    {
      case ItemDrop.ItemData.ItemType.Material:
        return "materials";
      case ItemDrop.ItemData.ItemType.Misc:
        // Stacking items other than coins count as materials; single pieces stay out.
        return item.m_shared.m_maxStackSize > 1 && (item.m_dropPrefab == null || item.m_dropPrefab.name != "Coins")
          ? "materials" : "other";
      case ItemDrop.ItemData.ItemType.Trophy:
        return "trophies";
      case ItemDrop.ItemData.ItemType.Fish:
        return "fish";
      case ItemDrop.ItemData.ItemType.Consumable:
        // Not made anywhere: raw; made without any food value: potions.
        if (!Made(item)) return "raw";
        // Made items with no health, stamina or eitr value count as potions.
        return item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f
          ? "potions" : "food";
      default:
        return "other";
    }
  }

  /// <summary>Made food: the result of a recipe, a cooking station or a fermenter; raw food like berries, mushrooms and honey stays out.</summary>
  private static bool Made(ItemDrop.ItemData item)
  {
    // Rebuilt whenever ObjectDB.instance changes, so a new world's recipes replace the old set.
    if (_made == null || _madeFor != ObjectDB.instance)
    {
      _made = new HashSet<string>();
      _madeFor = ObjectDB.instance;
      if (ObjectDB.instance != null)
        foreach (var recipe in ObjectDB.instance.m_recipes)
          if (recipe?.m_item != null) _made.Add(recipe.m_item.m_itemData.m_shared.m_name);
      if (ZNetScene.instance != null)
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
          if (prefab == null) continue;
          var cooking = prefab.GetComponent<CookingStation>();
          if (cooking != null)
            foreach (var c in cooking.m_conversion) if (c?.m_to != null) _made.Add(c.m_to.m_itemData.m_shared.m_name);
          var fermenter = prefab.GetComponent<Fermenter>();
          if (fermenter != null)
            foreach (var f in fermenter.m_conversion) if (f?.m_to != null) _made.Add(f.m_to.m_itemData.m_shared.m_name);
        }
    }
    return _made.Contains(item.m_shared.m_name);
  }
  private static HashSet<string> _keepTokens, _storeTokens, _made;
  private static ObjectDB _madeFor;

  /// <summary>Takes over the settings of Local Craft From Storage Prime's Store Nearby (range, lists, keep rows) and of Store Nearby Plus (switches) once.</summary>
  private void TakeOverSettings()
  {
    var read = Read(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, LcfspConfig));
    if (read.TryGetValue("05 - Store Nearby|Distance", out var range)
      && float.TryParse(range, NumberStyles.Float, CultureInfo.InvariantCulture, out var meters))
      Range.Value = Mathf.Clamp(meters, 5f, 100f);
    if (read.TryGetValue("05 - Store Nearby|AlwaysKeep", out var keep)) AlwaysKeep.Value = keep;
    if (read.TryGetValue("05 - Store Nearby|AlwaysSend", out var always)) AlwaysStore.Value = always;
    if (read.TryGetValue("05 - Store Nearby|KeepInventoryRows", out var rows)
      && int.TryParse(rows, out var keepRows))
      KeepRows.Value = Mathf.Clamp(keepRows, 0, 7);

    // What Store Nearby Plus added under its own config.
    var plus = Read(Config.ConfigFilePath);
    // Only "true", in any case, counts as on; a missing key keeps the current value.
    bool On(string key, bool fallback) =>
      plus.TryGetValue(key, out var value) ? value.Equals("true", StringComparison.OrdinalIgnoreCase) : fallback;
    StoreFood.Value = On("Store Nearby Plus - 1 - Store Nearby|Store food", StoreFood.Value);
    StorePotions.Value = On("Store Nearby Plus - 1 - Store Nearby|Store potions", StorePotions.Value);
    ExtraSlots.Value = On("Store Nearby Plus - 1 - Store Nearby|Leave extra slots alone", ExtraSlots.Value);
    Checkbox.Value = On("Store Nearby Plus - 2 - Chest checkbox|Show checkbox", Checkbox.Value);

    // Logs only when either file had entries.
    if (read.Count > 0 || plus.Count > 0)
      Logger.LogInfo($"Took over the settings of Local Craft From Storage's Store Nearby and Store Nearby Plus once: range {Range.Value:0} m, " +
        $"always store '{AlwaysStore.Value}', always keep '{AlwaysKeep.Value}', keep rows {KeepRows.Value}, food {StoreFood.Value}, potions {StorePotions.Value}.");
  }

  /// <summary>BepInEx config file → section|key → value.</summary>
  private static Dictionary<string, string> Read(string path)
  {
    var values = new Dictionary<string, string>();
    // A missing file gives an empty map, so nothing is taken over.
    if (!File.Exists(path)) return values;

    var section = "";
    foreach (var raw in File.ReadAllLines(path))
    {
      var line = raw.Trim();
      // Example: "[05 - Store Nearby]" then "Distance = 30" gives "05 - Store Nearby|Distance"
      // mapped to "30".
      if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
      else if (!line.StartsWith("#") && line.Contains(" = "))
      {
        int eq = line.IndexOf(" = ", StringComparison.Ordinal);
        values[section + "|" + line.Substring(0, eq).Trim()] = line.Substring(eq + 3).Trim();
      }
    }
    return values;
  }
}
