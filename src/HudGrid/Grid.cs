namespace HudGrid
{
    using HarmonyLib;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    // A straight grid, one optional mod per row, each element in its own cell:
    //
    //     Equipment Slots' quick slots
    //     Legends' abilities
    //     the quiver's slots
    //
    // The rows start right of the health panel (or of the gamepad hint when it shows), the lowest at the
    // panel's bottom or on food's rows, the next right above it. A mod that is missing or hidden leaves
    // no row. Restore hands every element its own scale, position and texts back.
    internal static class Grid
    {
        private const float Gap = 6f;      // px, between cells and between rows
        private const float Margin = 12f;  // px, from the health panel's right edge to the first cell
        private const float KeyPx = 13f;   // the hotkey's font, inside the cell's top
        private const float CountPx = 15f; // the count's font, inside the cell's bottom

        private static Hud _hud;
        private static RectTransform _health;
        private static RectTransform _abilityBar;
        private static Transform _quiverSlots;
        private static readonly Dictionary<RectTransform, Part> Parts = new Dictionary<RectTransform, Part>();
        private static readonly List<RectTransform> Row = new List<RectTransform>();
        /// <summary>
        /// One y per row, bottom-up; three mods give at most three rows.
        /// </summary>
        private static readonly float[] RowY = new float[3];
        internal static Func<float> SlotSize = () => 56f; // px at the hud's own scale
        internal static Func<bool> LikeFood = () => true; // rows on food's rows, left margin food's
        private static bool _resolved;
        private static FieldInfo _legends;
        private static FieldInfo _cdevWidgets;
        private static FieldInfo _cdevRoot;
        private static RectTransform _food0;
        private static RectTransform _food1;
        private static RectTransform _food2;
        private static RectTransform _healthBorder;

        internal static void Apply()
        {
            Hud hud = Hud.instance;
            if (hud == null || Player.m_localPlayer == null)
                return;
            if (hud != _hud && !Find(hud))
                return;
            Resolve();
            // The quiver and the ability bar can appear after the hud does.
            FindLate();

            RectTransform gp = hud.m_gpRoot;
            bool gamepad = gp != null && gp.gameObject.activeInHierarchy;
            // Food's layout is used only once its slots are laid out; otherwise the configured
            // size is.
            if (LikeFood.Invoke() && FoodRows(out float size, out float gap, out float left))
            {
                // The gamepad hint stays uncovered.
                if (gamepad)
                    left = Mathf.Max(left, OnScreen(gp).xMax + gap);
            }
            else
            {
                // Cells of the configured size, bottom-up from the health panel's bottom.
                size = Mathf.Clamp(SlotSize(), 24f, 128f) * Scale();
                gap = Gap;
                left = gamepad ? OnScreen(gp).xMax + Gap : OnScreen(_health).xMax + Margin;
                float bottom = OnScreen(_health).yMin;
                // Size is clamped to 24..128 at hud scale, then turned into screen px: 56 at a
                // scale factor of 1.5 is 84 px, so a bottom of 100 with gap 6 gives rows at 100,
                // 190 and 280.
                for (int i = 0; i < RowY.Length; i++)
                    RowY[i] = bottom + i * (size + gap);
            }
            // Rows are handed out in order, so a missing mod leaves no gap: without quick slots,
            // abilities take the lowest row. QuickSlots, Abilities and Quiver each refill the shared
            // Row list, so each Lay must run before the next one fills it.
            int rows = 0;

            if (QuickSlots())
                Lay(RowY[rows++], left, size, gap, false);
            if (Abilities())
                Lay(RowY[rows++], left, size, gap, false);
            if (Quiver())
                Lay(RowY[rows++], left, size, gap, true);

            // Legends' ability bar goes on top of the grid.
            float top = rows > 0 ? RowY[rows - 1] + size + gap : RowY[0];
            if (_abilityBar != null && _abilityBar.gameObject.activeInHierarchy && _abilityBar.childCount > 0)
            {
                PartOf(_abilityBar); // recorded, so that Restore puts the bar back too
                MoveBy(_abilityBar, OnScreen(_abilityBar).min, new Vector2(left, top));
            }
        }

        // Food's own layout: its three slots give the rows, its slot width the size, and its spacing from
        // the health border the left edge.
        private static bool FoodRows(out float size, out float gap, out float left)
        {
            size = gap = left = 0f;
            if (_food0 == null || _food1 == null || _food2 == null || _healthBorder == null)
                return false;
            Rect f0 = OnScreen(_food0), f1 = OnScreen(_food1), f2 = OnScreen(_food2), h = OnScreen(_healthBorder);
            // Food's rows must rise strictly from food0 to food2, and food0 must be at least 8 px
            // wide.
            if (f0.width < 8f || f1.yMin <= f0.yMin || f2.yMin <= f1.yMin)
                return false; // not laid out yet
            size = f0.width;
            // Overlapping slots give a gap of 0, not a negative one.
            gap = Mathf.Max(0f, f1.yMin - f0.yMax);
            // With food0's right edge at 90 and the border spanning 96 to 300, left = 300 + 6 =
            // 306: food's spacing is mirrored on the border's other side.
            left = h.xMax + Mathf.Max(0f, h.xMin - f0.xMax); // f's own spacing from the border
            RowY[0] = f0.yMin;
            RowY[1] = f1.yMin;
            RowY[2] = f2.yMin;
            return true;
        }

        // Binds to a new hud; whatever was changed on the old one is restored first
        private static bool Find(Hud hud)
        {
            // Restore must run before _quiverSlots is cleared, because it reaches QuiverHud
            // through those slots to have its texts rewritten.
            Restore();
            _hud = hud;
            _health = hud.m_healthPanel;
            _quiverSlots = null;
            _abilityBar = null;
            _food0 = _health != null ? _health.Find("food0") as RectTransform : null;
            _food1 = _health != null ? _health.Find("food1") as RectTransform : null;
            _food2 = _health != null ? _health.Find("food2") as RectTransform : null;
            _healthBorder = _health != null ? _health.Find("Health/border") as RectTransform : null;
            // HotkeyBar's own element gives the labels their font and colour
            HotkeyBar bar = hud.GetComponentInChildren<HotkeyBar>(true);
            _style = bar != null ? bar.m_elementPrefab : null;
            // The gamepad hint's background gives the cells their sprite
            _slotSprite = hud.m_gpRoot != null ? hud.m_gpRoot.Find("Bkg")?.GetComponent<Image>()?.sprite : null;
            return _health != null;
        }
        private static GameObject _style;
        private static Sprite _slotSprite;

        private static void FindLate()
        {
            // Looked up on every Apply until found, then kept until the hud changes.
            if (_quiverSlots == null)
                _quiverSlots = _health.Find("QuiverHotkeyBar/Slots");
            if (_abilityBar == null && _hud.m_rootObject != null)
                _abilityBar = _hud.m_rootObject.transform.Find("AbilityBar(Clone)") as RectTransform;
        }

        private static void Resolve()
        {
            // Runs once per session: a mod whose type is missing at the first Apply keeps a null
            // field, and its row stays empty.
            if (_resolved)
                return;
            _resolved = true;
            Type legends = AccessTools.TypeByName("ValheimLegends.ValheimLegends");
            _legends = legends != null ? AccessTools.Field(legends, "abilitiesStatus") : null;
            Type quickBar = AccessTools.TypeByName("CDEV.EquipmentSlots.QuickBar");
            _cdevWidgets = quickBar != null ? AccessTools.Field(quickBar, "Widgets") : null;
            Type widget = quickBar != null ? AccessTools.Inner(quickBar, "Widget") : null;
            _cdevRoot = widget != null ? AccessTools.Field(widget, "Root") : null;
        }

        // Equipment Slots' quick bar widgets that are showing
        private static bool QuickSlots()
        {
            Row.Clear();
            Array widgets = _cdevWidgets?.GetValue(null) as Array;
            if (widgets != null && _cdevRoot != null)
            {
                foreach (object widget in widgets)
                {
                    if (widget == null)
                        continue;
                    RectTransform root = _cdevRoot.GetValue(widget) as RectTransform;
                    if (root != null && root.gameObject.activeInHierarchy)
                        Row.Add(root);
                }
            }
            return Row.Count > 0;
        }

        // Legends' ability elements that are showing
        private static bool Abilities()
        {
            Row.Clear();
            IList list = _legends?.GetValue(null) as IList;
            if (list != null)
            {
                foreach (object item in list)
                {
                    RectTransform rt = item as RectTransform;
                    if (rt != null && rt.gameObject.activeInHierarchy)
                        Row.Add(rt);
                }
            }
            return Row.Count > 0;
        }

        // The quiver's active slots
        private static bool Quiver()
        {
            Row.Clear();
            if (_quiverSlots != null && _quiverSlots.gameObject.activeInHierarchy)
            {
                foreach (Transform slot in _quiverSlots)
                {
                    // The bar itself is checked for being active above, so each slot's own flag
                    // decides.
                    if (slot.gameObject.activeSelf)
                        Row.Add((RectTransform)slot);
                }
            }
            return Row.Count > 0;
        }

        private static void Lay(float y, float left, float size, float gap, bool hotbarSlots)
        {
            for (int i = 0; i < Row.Count; i++)
            {
                // Screen pixels, y up. Cell i starts at left + i * (size + gap), so size 56 and
                // gap 6 give 0, 62 and 124 from left.
                Rect cell = new Rect(left + i * (size + gap), y, size, size);
                if (hotbarSlots)
                    HotbarSlot(Row[i], cell);
                else
                    OtherSlot(Row[i], cell);
            }
        }

        private static Part PartOf(RectTransform rt)
        {
            // The original scale and position are recorded only the first time, so repeated
            // layouts never overwrite them with laid-out values.
            if (!Parts.TryGetValue(rt, out Part p))
            {
                p = new Part { Scale = rt.localScale, Position = rt.anchoredPosition };
                Parts[rt] = p;
            }
            return p;
        }

        // A hotbar-style slot fills the cell as it is; only its key is shortened and its count loses the maximum
        private static void HotbarSlot(RectTransform slot, Rect cell)
        {
            Part p = PartOf(slot);
            Size(slot, p, slot, cell.width);
            MoveBy(slot, OnScreen(slot).min, cell.min);
            if (p.TheirKey == null)
            {
                p.TheirKey = slot.Find("binding")?.GetComponent<TMP_Text>();
                p.TheirCount = slot.Find("amount")?.GetComponent<TMP_Text>();
            }
            // Rewritten on each Apply. Short leaves a text without " + " alone, so an already
            // shortened key stays as it is.
            if (p.TheirKey != null && p.TheirKey.text.Length > 0)
                p.TheirKey.text = Short(p.TheirKey.text);
            if (p.TheirCount != null)
            {
                // "12 / 20" becomes "12", and the result has no " / ", so later calls leave it.
                // QuiverHud rewrites it only on a change, which RefreshQuiverTexts forces.
                int slash = p.TheirCount.text.IndexOf(" / ", StringComparison.Ordinal);
                if (slash > 0)
                    p.TheirCount.text = p.TheirCount.text.Substring(0, slash);
            }
        }

        // Modifier names shortened: "LeftShift + 1" becomes "Shift1"
        private static string Short(string key)
        {
            int plus = key.IndexOf(" + ", StringComparison.Ordinal);
            if (plus < 0)
                return key;
            // "RightControl + A" becomes "CtrlA". Only the text before the first " + " is
            // shortened.
            return key.Substring(0, plus).Replace("Left", "").Replace("Right", "").Replace("Control", "Ctrl") + key.Substring(plus + 3);
        }

        // Any other element: its icon at 80% of the cell, centred, with my own slot, key and count around it
        private static void OtherSlot(RectTransform root, Rect cell)
        {
            Part p = PartOf(root);
            RectTransform icon = root.Find("Icon") as RectTransform;
            // Without an Icon child the element stays where and as it is, though its original
            // state has been recorded.
            if (icon == null)
                return;
            // A 56 px cell gives an icon 44.8 px wide. It is measured on the icon, but the whole
            // element is scaled.
            Size(root, p, icon, cell.width * 0.8f);
            MoveBy(root, OnScreen(icon).center, cell.center);
            // Decorated once; p.Slot marks an element as done.
            if (p.Slot == null)
                Decorate(root, p);
            Fit(p.Slot.rectTransform, cell);
            if (p.TheirKey != null && p.Key != null)
            {
                p.Key.text = p.TheirKey.text;
                // The key's box runs from 4 px inside the cell's left edge to 2 px short of its
                // right. It reaches from the cell's top down by the font's height plus 4 px.
                Fit(p.Key.rectTransform, new Rect(cell.xMin + 4f, cell.yMax - KeyPx * Scale() - 4f, cell.width - 6f, KeyPx * Scale() + 4f));
                // Font size is in the label's own units: 13 px at scale 1.5 is 19.5 screen px,
                // which at 1.5 px per unit is a size of 13.
                p.Key.fontSize = KeyPx * Scale() / PixelsPerUnit(p.Key.rectTransform);
            }
            if (p.TheirCount != null && p.Count != null)
            {
                // The count mirrors theirs: it shows only while theirs is active and not empty,
                // and is switched only on a change.
                bool shown = p.TheirCount.gameObject.activeInHierarchy && p.TheirCount.text.Length > 0;
                if (p.Count.gameObject.activeSelf != shown)
                    p.Count.gameObject.SetActive(shown);
                p.Count.text = p.TheirCount.text;
                Fit(p.Count.rectTransform, new Rect(cell.xMin, cell.yMin + 1f, cell.width, CountPx * Scale() + 4f));
                p.Count.fontSize = CountPx * Scale() / PixelsPerUnit(p.Count.rectTransform);
            }
        }

        // Their texts and background go off, my own slot and labels go on. An element with a cooldown is an
        // ability, whose key is its time text; any other is a quick slot, keyed by its name, counted by its time text.
        private static void Decorate(RectTransform root, Part p)
        {
            bool ability = root.Find("Cooldown") != null;
            p.TheirKey = root.Find(ability ? "TimeText" : "Name")?.GetComponent<TMP_Text>();
            p.TheirCount = ability ? null : root.Find("TimeText")?.GetComponent<TMP_Text>();
            p.TheirName = ability ? root.Find("Name")?.GetComponent<TMP_Text>() : null;
            p.TheirSlot = ability ? null : root.Find("Bkg")?.GetComponent<Image>();
            foreach (TMP_Text text in new TMP_Text[] { p.TheirKey, p.TheirCount, p.TheirName })
                if (text != null)
                    text.enabled = false;
            if (p.TheirSlot != null)
                p.TheirSlot.enabled = false;

            p.Slot = NewPart<Image>(root, "FentetorHudGridSlot");
            p.Slot.raycastTarget = false;
            p.Slot.sprite = _slotSprite;
            p.Slot.type = Image.Type.Sliced;
            p.Slot.color = new Color(0f, 0f, 0f, 0.55f);
            // As first sibling it is drawn beneath the icon and everything else in the element.
            p.Slot.transform.SetAsFirstSibling();
            p.Slot.gameObject.SetActive(true);
            if (p.TheirKey != null)
                p.Key = Label(root, "FentetorHudGridKey", "binding", TextAlignmentOptions.TopLeft);
            if (p.TheirCount != null)
                p.Count = Label(root, "FentetorHudGridCount", "amount", TextAlignmentOptions.Bottom);
        }

        // A label styled like the hotbar element's text of the same job
        private static TMP_Text Label(RectTransform root, string name, string styleOf, TextAlignmentOptions align)
        {
            TextMeshProUGUI label = NewPart<TextMeshProUGUI>(root, name);
            TMP_Text style = _style != null ? _style.transform.Find(styleOf)?.GetComponent<TMP_Text>() : null;
            if (style != null)
            {
                label.font = style.font;
                label.fontSharedMaterial = style.fontSharedMaterial;
                label.color = style.color;
            }
            label.enableAutoSizing = false;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = align;
            label.raycastTarget = false;
            label.gameObject.SetActive(true);
            return label;
        }

        private static T NewPart<T>(RectTransform parent, string name) where T : Component
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            // Centred anchors and pivot make sizeDelta the rect's size and its position its
            // centre, which Fit relies on.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            return go.AddComponent<T>();
        }

        internal static void Restore()
        {
            foreach (KeyValuePair<RectTransform, Part> pair in Parts)
            {
                RectTransform rt = pair.Key;
                Part p = pair.Value;
                if (rt == null) // destroyed with its hud
                    continue;
                rt.localScale = p.Scale;
                rt.anchoredPosition = p.Position;
                // Their texts and slot back on, my own parts go
                if (p.TheirKey != null) p.TheirKey.enabled = true;
                if (p.TheirCount != null) p.TheirCount.enabled = true;
                if (p.TheirName != null) p.TheirName.enabled = true;
                if (p.TheirSlot != null) p.TheirSlot.enabled = true;
                foreach (Component own in new Component[] { p.Slot, p.Key, p.Count })
                    if (own != null)
                        UnityEngine.Object.Destroy(own.gameObject);
            }
            // Cleared, so the next layout records originals afresh. Setting _hud to null makes the
            // next Apply bind again.
            Parts.Clear();
            RefreshQuiverTexts();
            _hud = null;
        }

        // QuiverHud rewrites its texts only on change: flipping its remembered gamepad state and forgetting
        // each slot's stack makes it write them anew, undoing the shortened keys and counts.
        private static void RefreshQuiverTexts()
        {
            Transform barRoot = _quiverSlots != null ? _quiverSlots.parent : null;
            Component quiverHud = barRoot != null ? barRoot.GetComponent("QuiverHud") : null;
            if (quiverHud == null)
                return;
            Type t = quiverHud.GetType();
            FieldInfo lastGamepad = AccessTools.Field(t, "_lastGamepad");
            if (lastGamepad != null && lastGamepad.FieldType == typeof(bool))
                lastGamepad.SetValue(quiverHud, !(bool)lastGamepad.GetValue(quiverHud));
            Array slots = AccessTools.Field(t, "_slots")?.GetValue(quiverHud) as Array;
            if (slots == null)
                return;
            foreach (object s in slots)
            {
                FieldInfo f = s != null ? AccessTools.Field(s.GetType(), "StackText") : null;
                // A remembered stack of -1 makes the next comparison see a change.
                if (f != null && f.FieldType == typeof(int))
                    f.SetValue(s, -1);
            }
        }

        // Scales rt so that measured is the given pixels wide on screen. Measured's width at the element's
        // own scale is taken once and remembered.
        private static void Size(RectTransform rt, Part p, RectTransform measured, float pixels)
        {
            // A BasePixels of 1 or less means not yet measured (0 at first) or too small to use.
            // The original scale goes back first so the width is measured at that scale, and
            // measuring repeats until it exceeds 1 px. A base of 40 px for a 56 px cell gives the
            // original scale times 1.4.
            if (p.BasePixels <= 1f)
            {
                rt.localScale = p.Scale;
                p.BasePixels = OnScreen(measured).width / Scale();
            }
            if (p.BasePixels > 1f)
                rt.localScale = p.Scale * (pixels / (p.BasePixels * Scale()));
        }

        private static float Scale()
        {
            Canvas canvas = _health != null ? _health.GetComponentInParent<Canvas>() : null;
            return canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
        }

        // Sizes and moves rt to cover the given screen rect
        private static void Fit(RectTransform rt, Rect screen)
        {
            float ppu = PixelsPerUnit(rt);
            // sizeDelta is the size here only because NewPart centres the anchors.
            rt.sizeDelta = new Vector2(screen.width / ppu, screen.height / ppu);
            MoveBy(rt, OnScreen(rt).center, screen.center);
        }

        private static float PixelsPerUnit(RectTransform rt)
        {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Canvas canvas = rt.GetComponentInParent<Canvas>().rootCanvas;
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            // Corners 0 and 3 are bottom-left and bottom-right: a rect 40 units wide spanning 60
            // screen px gives 1.5. A zero width falls back to lossyScale.x, and the 0.001 floor
            // keeps the divisions by it finite.
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, corners[3]);
            float width = rt.rect.width;
            if (!(width > 0.001f))
                return Mathf.Max(0.001f, rt.lossyScale.x);
            return Mathf.Max(0.001f, Vector2.Distance(a, b) / width);
        }

        private static void MoveBy(RectTransform rt, Vector2 from, Vector2 to)
        {
            Canvas canvas = rt.GetComponentInParent<Canvas>().rootCanvas;
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            RectTransform space = (RectTransform)canvas.transform;
            RectTransformUtility.ScreenPointToWorldPointInRectangle(space, from, cam, out Vector3 a);
            RectTransformUtility.ScreenPointToWorldPointInRectangle(space, to, cam, out Vector3 b);
            // Shifting the world position by the difference moves the element without touching its
            // scale. A near-zero shift is skipped, so an element already in place is left alone.
            if ((b - a).sqrMagnitude > 0.0001f)
                rt.position += b - a;
        }

        private static Rect OnScreen(RectTransform r)
        {
            Canvas canvas = r.GetComponentInParent<Canvas>().rootCanvas;
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector3[] corners = new Vector3[4];
            r.GetWorldCorners(corners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            // Corners 0 and 2 are bottom-left and top-right; min and max keep the rect valid when
            // the element is flipped.
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        // An element's original state, and the parts put on it. Restore hands it all back
        private sealed class Part
        {
            public Vector3 Scale;
            public Vector2 Position;
            public float BasePixels; // size of the measured part in the hud's pixels, remembered once it has been measured
            public Image Slot;
            public TMP_Text Key;
            public TMP_Text Count;
            public TMP_Text TheirKey, TheirCount, TheirName;
            public Image TheirSlot;
        }
    }
}
