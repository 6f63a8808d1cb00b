/*
 * Widens or narrows which items and chests another plugin's Store Nearby deposit may use, and adds
 * a per-chest checkbox to the chest window. Awake binds the settings and hooks layout changes. If
 * that plugin is loaded, it patches the plugin's Eligible and CanUse checks by name, and it
 * patches a backpack mod's tab-switch methods when that type exists. Opening the inventory or
 * switching tabs calls Refresh, which builds the checkbox once, places it beside Place stacks and
 * mirrors ChestFlags.StoreBlocked. Ticking writes a flag on the chest's network object, and
 * ChestUsable asks ChestFlags whether the chest is blocked.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace StoreNearbyPlus
{
  /* Store Nearby Plus
   *
   * Patches Luminair Prime's Store Nearby by name (no assembly reference;
   * if it is not installed the module does nothing):
   *  - Extra slots: items of your own inventory in slots outside its
   *    grid are not eligible.
   *  - Food and potions: cooked food, meads and potions become eligible,
   *    except on your hotbar (first row) and when equipped.
   *  - Checkbox: a chest whose store flag is off is skipped.
   * The chest window gets a checkbox. All of it optional. */
  public class Plugin : FentetorModule
  {
    /// <summary>
    /// Key under which the chainloader lists the patched plugin; nothing is patched when it is
    /// missing or has no instance.
    /// </summary>
    const string LcfspGuid = "LuminairPrime.valheim.localcraftfromstorageprime";

    static ConfigEntry<bool> _food;
    static ConfigEntry<bool> _potions;
    static ConfigEntry<bool> _extraSlots;
    static ConfigEntry<bool> _checkbox;
    static ConfigEntry<float> _offsetX;
    static ConfigEntry<float> _offsetY;
    static ConfigEntry<float> _size;

    static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

    static FieldInfo _source; // DepositOperation._source, set per deposit
    static RectTransform _box;
    static Toggle _toggle;
    /// <summary>
    /// True while Refresh sets the toggle from the chest's flag, so the Changed call that this
    /// triggers does not write the flag back.
    /// </summary>
    static bool _updating;
    static Sprite _tick;

    const string TooltipText =
        "<color=yellow>Ticked</color> (normal): Store Nearby may put your items into this chest.\n"
        + "<color=yellow>Unticked</color>: Store Nearby skips this chest.\n\n"
        + "The auto stations, crafting and building keep using it as normal.";

    void Awake()
    {
      _food = Config.Bind("1 - Store Nearby", "Store food", true,
        "Store Nearby also moves cooked food (stews, pies, cooked meat, ...) into "
        + "nearby chests that already hold that food. Normally it always keeps food on "
        + "you. Food on your hotbar (first row) always stays with you.");
      _potions = Config.Bind("1 - Store Nearby", "Store potions", true,
        "Store Nearby also moves meads and potions into nearby chests that already hold "
        + "them. Normally it always keeps them on you. Potions on your hotbar (first row) "
        + "always stay with you.");
      _extraSlots = Config.Bind("1 - Store Nearby", "Leave extra slots alone", true,
        "Items in slots that other mods add outside the inventory (equipment slots, "
        + "quick slots, ...) are never moved by Store Nearby. Rows from bigger pockets "
        + "are part of the inventory and are stored as normal.");

      _checkbox = Config.Bind("2 - Chest checkbox", "Show checkbox", true,
        "Show the Store Nearby checkbox in chest windows, left of Place stacks. "
        + "Untick it in a chest and your Store Nearby button skips that chest; the auto "
        + "stations, crafting and building keep using it as normal.");
      _size = Config.Bind("2 - Chest checkbox", "Size", 26f,
        new ConfigDescription("Size of the checkbox in pixels.",
        new AcceptableValueRange<float>(16f, 48f)));
      _offsetX = Config.Bind("2 - Chest checkbox", "Offset X", 0f,
        new ConfigDescription("Moves the checkbox sideways from its place next to Place "
        + "stacks, in pixels (+ = right).",
        new AcceptableValueRange<float>(-600f, 600f)));
      _offsetY = Config.Bind("2 - Chest checkbox", "Offset Y", 0f,
        new ConfigDescription("Moves the checkbox up or down, in pixels (+ = up).",
        new AcceptableValueRange<float>(-400f, 400f)));
      // A change to any of these settings reruns Refresh on the open inventory, so the box
      // appears, hides or moves at once.
      _checkbox.SettingChanged += OnLayoutChanged;
      _size.SettingChanged += OnLayoutChanged;
      _offsetX.SettingChanged += OnLayoutChanged;
      _offsetY.SettingChanged += OnLayoutChanged;

      PatchModule(typeof(Plugin));
      PatchStoreNearby();
      // Switching between the backpack and the chest tab of a
      // container keeps the chest open, so the box must be refreshed
      // then, too. The mod's methods, by name so its type need not
      // exist here.
      Type containerTabs = AccessTools.TypeByName("AdventureBackpacks.Features.ContainerTabs");
      // Each tab-switch method that exists gets the TabSwitched postfix; a missing type or method
      // is skipped without a message.
      foreach (string method in new[] { "SwitchToBackpack", "SwitchToChest" })
      {
        MethodInfo target = containerTabs == null ? null
            : AccessTools.Method(containerTabs, method);
        if (target != null)
          ModuleHarmony.Patch(target, postfix: new HarmonyMethod(typeof(Plugin), nameof(TabSwitched)));
      }
    }

    void OnDestroy()
    {
      // The config entries outlive this component, so the handlers are removed here; otherwise a
      // settings change would still reach Refresh. Clearing both references makes a later Refresh
      // build a fresh box.
      _checkbox.SettingChanged -= OnLayoutChanged;
      _size.SettingChanged -= OnLayoutChanged;
      _offsetX.SettingChanged -= OnLayoutChanged;
      _offsetY.SettingChanged -= OnLayoutChanged;
      if (_box != null)
        UnityEngine.Object.Destroy(_box.gameObject);
      _box = null;
      _toggle = null;
    }

    static void OnLayoutChanged(object sender, EventArgs e)
    {
      if (InventoryGui.instance != null)
        Refresh(InventoryGui.instance);
    }

    void PatchStoreNearby()
    {
      if (!Chainloader.PluginInfos.TryGetValue(LcfspGuid, out PluginInfo info) || info.Instance == null)
        return;

      // The type is resolved from the plugin's own assembly, so no compile-time reference is
      // needed. Unless both checks are found, neither is patched.
      Type op = info.Instance.GetType().Assembly.GetType("LocalCraftFromStoragePrime.DepositOperation");
      MethodInfo eligible = op == null ? null
          : AccessTools.Method(op, "Eligible", new[] { typeof(ItemDrop.ItemData) });
      MethodInfo canUse = op == null ? null
          : AccessTools.Method(op, "CanUse", new[] { typeof(Container) });
      if (eligible == null || canUse == null)
      {
        Logger.LogWarning($"Local Craft From Storage Prime {info.Metadata.Version}: Store Nearby's checks were not found, " +
            "so food, potions and the chest checkbox do nothing there.");
        return;
      }

      // May be null, and ItemEligible then treats every deposit source as the player's own
      // inventory.
      _source = AccessTools.Field(op, "_source");
      // High priority runs this postfix before normal-priority postfixes on Eligible, so they see
      // the result it sets.
      ModuleHarmony.Patch(eligible,
          postfix: new HarmonyMethod(typeof(Plugin), nameof(ItemEligible)) { priority = Priority.High });
      ModuleHarmony.Patch(canUse,
          postfix: new HarmonyMethod(typeof(Plugin), nameof(ChestUsable)));
    }

    // Extra slots out, food and potions in.
    static void ItemEligible(object __instance, ItemDrop.ItemData __0, ref bool __result)
    {
      // __0 is Eligible's first argument, the item. __instance is the deposit operation, whose
      // source inventory is read through _source.
      ItemDrop.ItemData item = __0;
      if (item?.m_shared == null)
        return;
      Inventory mine = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
      Inventory from = _source != null && __instance != null
          ? _source.GetValue(__instance) as Inventory : null;
      // An unknown source counts as the player's own, so the grid and hotbar rules still apply.
      bool own = from == null || from == mine;
      // Without a local player, the grid bounds fall back to 8 by 4.
      int w = mine != null ? mine.GetWidth() : 8;
      int h = mine != null ? mine.GetHeight() : 4;
      // A slot is extra when its position lies outside the grid. Example: in an 8 by 4 grid, (2,
      // 4) has y equal to the height, so it is extra.
      bool extra = own && (item.m_gridPos.x < 0 || item.m_gridPos.x >= w
                           || item.m_gridPos.y < 0 || item.m_gridPos.y >= h);

      // An item that is already eligible is only dropped when it sits in an extra slot and that
      // setting is on. No other eligible item is turned ineligible here.
      if (__result)
      {
        if (extra && _extraSlots.Value)
          __result = false;
        return;
      }

      // From here on an ineligible item can only become eligible. Extra slots, the player's first
      // row (y == 0), equipped items and quest items stay out whatever the settings.
      if (extra || (own && item.m_gridPos.y == 0) || item.m_equipped || item.m_shared.m_questItem)
        return;
      if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        return;
      // Equipment is checked through the player as well as through the item's own m_equipped flag.
      if (Player.m_localPlayer != null && Player.m_localPlayer.IsItemEquiped(item))
        return;

      // Food is any consumable giving health, stamina or eitr. Any other consumable counts as a
      // potion only when it applies a status effect on use.
      bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f
          || item.m_shared.m_foodEitr > 0f;
      if (food ? _food.Value
         : _potions.Value && item.m_shared.m_consumeStatusEffect != null)
        __result = true;
    }

    // A chest whose checkbox is unticked is skipped.
    static void ChestUsable(Container __0, ref bool __result)
    {
      // Only narrows the result: a chest already refused stays refused, and a blocked one is
      // refused too.
      if (__result && ChestFlags.StoreBlocked(__0))
        __result = false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    static void Shown(InventoryGui __instance)
    {
      Refresh(__instance);
    }

    static void TabSwitched(InventoryGui __0)
    {
      if (__0 != null)
        Refresh(__0);
    }

    static void Refresh(InventoryGui gui)
    {
      Container chest = CurrentContainer(gui);
      // The box shows only for built chests while the setting is on. In every other case an
      // existing box is hidden, not destroyed, so it can be reused.
      if (!_checkbox.Value || chest == null || !IsBuiltChest(chest))
      {
        if (_box != null)
          _box.gameObject.SetActive(false);
        return;
      }
      if (_box == null)
        Create(gui);
      if (_box == null)
        return; // no Place stacks button to sit next to
      _box.gameObject.SetActive(true);
      Layout(gui);
      // Setting isOn fires onValueChanged, and _updating makes Changed ignore that call.
      _updating = true;
      _toggle.isOn = !ChestFlags.StoreBlocked(chest);
      _updating = false;
    }

    // A built chest: not a cart, a ship's container or a grave.
    static bool IsBuiltChest(Container chest)
    {
      return chest.GetComponent<Piece>() != null
          && chest.m_wagon == null
          && chest.GetComponentInParent<Ship>() == null
          && chest.GetComponent<TombStone>() == null;
    }

    static void Changed(bool allowed)
    {
      // Ignores the call while Refresh is syncing the toggle, and when no inventory GUI exists.
      if (_updating || InventoryGui.instance == null)
        return;
      Container chest = CurrentContainer(InventoryGui.instance);
      ZNetView nview = chest != null ? chest.GetComponent<ZNetView>() : null;
      if (nview == null || !nview.IsValid())
        return; // no valid network view, no writing
      // Claims the network object before writing, so the value is set as its owner.
      if (!nview.IsOwner())
        nview.ClaimOwnership();
      // The stored flag is the inverse of the tick, so unticking writes true.
      nview.GetZDO().Set("fentetor_nostore", !allowed);
    }

    // A slot-styled frame with a tick of our own, next to Place stacks,
    // and a tooltip saying what it does.
    static void Create(InventoryGui gui)
    {
      if (gui.m_stackAllButton == null)
        return;
      Transform parent = gui.m_stackAllButton.transform.parent;
      var go = new GameObject("FentetorStoreNearbyCheckbox", typeof(RectTransform));
      go.transform.SetParent(parent, false);
      // Kept static and reused by every later Refresh. It hangs under the Place stacks button's
      // parent, so it is shown within that panel.
      _box = (RectTransform)go.transform;

      var frameGo = new GameObject("Background", typeof(RectTransform));
      frameGo.transform.SetParent(_box, false);
      var frame = (RectTransform)frameGo.transform;
      frame.anchorMin = Vector2.zero;
      frame.anchorMax = Vector2.one;
      frame.offsetMin = frame.offsetMax = Vector2.zero;
      var image = frameGo.AddComponent<Image>();
      Sprite slot = SlotSprite(gui);
      if (slot != null)
      {
        image.sprite = slot;
        image.type = Image.Type.Sliced;
      }
      image.color = new Color(0f, 0f, 0f, 0.5f);

      var checkGo = new GameObject("Checkmark", typeof(RectTransform));
      checkGo.transform.SetParent(frame, false);
      var check = (RectTransform)checkGo.transform;
      check.anchorMin = Vector2.zero;
      check.anchorMax = Vector2.one;
      // The tick reaches 4 pixels past the frame on every side.
      check.offsetMin = new Vector2(-4f, -4f);
      check.offsetMax = new Vector2(4f, 4f);
      var tickImage = checkGo.AddComponent<Image>();
      tickImage.sprite = TickSprite();
      TMPro.TMP_Text reference = gui.m_stackAllButton.GetComponentInChildren<TMPro.TMP_Text>(true);
      // The tick takes the Place stacks label's colour; the fixed colour is used only when no
      // label is found.
      tickImage.color = reference != null ? reference.color : new Color(1f, 0.63f, 0.24f, 1f);
      // Clicks pass through the tick to the frame, which is the toggle's target graphic.
      tickImage.raycastTarget = false;

      _toggle = go.AddComponent<Toggle>();
      _toggle.targetGraphic = image;
      _toggle.graphic = tickImage;
      // Starts ticked; Refresh sets the chest's real state straight after Create.
      _toggle.isOn = true;
      _toggle.onValueChanged.AddListener(Changed);

      var tooltip = go.AddComponent<UITooltip>();
      // Borrows the tooltip prefab from the inventory's item slot prefab; any missing link leaves
      // it null.
      tooltip.m_tooltipPrefab = gui.m_playerGrid?.m_elementPrefab
          ?.GetComponent<UITooltip>()?.m_tooltipPrefab;
      tooltip.Set("Store Nearby", TooltipText, null, default);
    }

    static void Layout(InventoryGui gui)
    {
      if (_box == null || gui.m_stackAllButton == null)
        return;
      var button = (RectTransform)gui.m_stackAllButton.transform;
      var parent = (RectTransform)_box.parent;
      Vector3[] corners = new Vector3[4];
      button.GetWorldCorners(corners);
      // Corners 0 and 1 are the button's bottom-left and top-left, so their midpoint is the middle
      // of its left edge, expressed in the box's parent space.
      Vector3 center = parent.InverseTransformPoint((corners[0] + corners[1]) * 0.5f);
      float size = _size.Value;
      _box.anchorMin = _box.anchorMax = _box.pivot = new Vector2(0.5f, 0.5f);
      _box.sizeDelta = new Vector2(size, size);
      const int gap = 12;
      // The box centre sits half its size plus a 12-pixel gap left of that edge. Example: size 26
      // with no offsets puts the centre 25 to the left, leaving the box's right side 12 short of
      // the button.
      _box.localPosition = new Vector3(
        center.x - size * 0.5f - gap + _offsetX.Value, center.y + _offsetY.Value, 0f);
    }

    // The slot sprite the game's item boxes use.
    static Sprite SlotSprite(InventoryGui gui)
    {
      GameObject prefab = gui.m_playerGrid?.m_elementPrefab;
      if (prefab == null)
        return null;
      foreach (Image child in prefab.GetComponentsInChildren<Image>(true))
      {
        // Matched by sprite name. If no image matches, null is returned and Create keeps a plain
        // tinted frame.
        if (child.sprite != null && child.sprite.name == "item_background")
          return child.sprite;
      }
      return null;
    }

    static Sprite TickSprite()
    {
      // Built once and cached in _tick for every later call.
      if (_tick != null)
        return _tick;
      var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
      {
        name = "FentetorStoreTick",
        filterMode = FilterMode.Bilinear
      };
      var left = new Vector2(6f, 16f);
      var mid = new Vector2(13f, 8.5f);
      var top = new Vector2(26.5f, 25f);
      var pixels = new Color32[32 * 32];
      for (int y = 0; y < 32; y++)
        for (int x = 0; x < 32; x++)
        {
          var p = new Vector2(x + 0.5f, y + 0.5f);
          // Each pixel's alpha comes from the distance between its centre and the nearer of the
          // two strokes. Example: pixel (13, 8) has its centre 0.5 from mid, giving alpha 1; a
          // centre 2 away gives 0.6, or 153.
          float d = Mathf.Min(SegmentDistance(p, left, mid), SegmentDistance(p, mid, top));
          float alpha = Mathf.Clamp01(2.6f - d); // a thick, soft stroke
          pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
        }
      texture.SetPixels32(pixels);
      texture.Apply();
      // The pixels are white, so the Image colour set in Create tints the whole tick.
      _tick = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
      return _tick;
    }

    static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
      Vector2 ab = b - a;
      // Projects p onto the segment and clamps the result to the ends, so points beyond an end are
      // measured to that endpoint.
      float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
      return Vector2.Distance(p, a + ab * t);
    }
  }
}
