/*
 * Makes the open chest's panel tall enough to show all of its inventory rows, as far as the bottom
 * of the screen allows, and hides the hotbar key numbers in the chest grid. LateUpdate measures
 * the missing height each frame and hands it to Grow. Grow resizes the panel and scrollbar, sets
 * the slot root to the rows' height and moves middle-anchored children through Shift. Follow
 * re-applies those moves after the game resets them. Base sizes and every moved part's position
 * stay in fields until Release, which a restore through Grow(0) ends with.
 */
using BepInEx;
using FentetorCore;
using FentetorStorage;
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ChestWindowFit
{
    public class Plugin : FentetorModule
    {
        // the open chest grows down to the full height of its own rows; the whole panel follows,
        // the equipment above keeps its place.
        public const string Guid = "fentetor.valheim.chestwindowfit";
        public const string Name = "Fentetor's Chest Window Fit";
        public const string Version = "1.0.0";

        const float Spare = 2.0f;
        const float ScreenMargin = 8.0f;

        /// <summary>
        /// Each moved part mapped to the anchoredPosition it was given, so a later reset by the
        /// game can be told apart from this plugin's own placement.
        /// </summary>
        readonly Dictionary<RectTransform, Vector2> _moved = new Dictionary<RectTransform, Vector2>();
        readonly List<RectTransform> _gone = new List<RectTransform>();
        RectTransform _panel, _bar;
        /// <summary>
        /// _grown is the growth applied right now; _baseHeight and _barBase are the panel's and
        /// scrollbar's heights without it, taken at the first growth.
        /// </summary>
        float _baseHeight, _grown, _barBase;
        RectTransform _root;
        float _slots;

        void Awake()
        {
            PatchModule(typeof(Plugin));
        }

        // the chest's grid shows no hotbar key numbers
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
        [HarmonyPostfix]
        static void NoHotbarKeys(InventoryGrid __instance, Player player)
        {
            // Only the chest's grid is changed; the player's own grid keeps its key numbers.
            if (player == null || InventoryGui.instance == null || __instance != InventoryGui.instance.m_containerGrid)
                return;
            foreach (var element in __instance.m_elements)
            {
                var binding = element == null ? null : element.transform.Find("binding");
                var key = binding == null ? null : binding.GetComponent<TMP_Text>();
                // Written only while still enabled, so repeated updates do not set it again.
                if (key != null && key.enabled)
                    key.enabled = false;
            }
        }

        void LateUpdate()
        {
            var gui = InventoryGui.instance;
            // While ChestCheckbox.Closing reports true for the visible window, the layout is left
            // untouched for this frame.
            if (gui != null && InventoryGui.IsVisible() && ChestCheckbox.Closing(gui))
                return;

            // Without a visible window, an open container or its grid, any growth is undone.
            if (gui == null || !InventoryGui.IsVisible() || gui.m_currentContainer == null
                || gui.m_container == null || gui.m_containerGrid == null || gui.m_containerGrid.m_gridRoot == null)
            {
                Grow(0.0f);
                return;
            }
            // A different panel object: the old one is restored first (Grow ends with Release,
            // which clears _panel), then the new panel and its scrollbar are taken.
            if (_panel != gui.m_container)
            {
                Grow(0.0f);
                _panel = gui.m_container;
                _bar = gui.m_containerGrid.m_scrollbar != null ? gui.m_containerGrid.m_scrollbar.transform as RectTransform : null;
            }
            _root = gui.m_containerGrid.m_gridRoot;
            _slots = gui.m_currentContainer.GetInventory().GetHeight() * gui.m_containerGrid.m_elementSpace;

            // The grid's height with the current growth taken off. Example: 4 rows × spacing 70 =
            // 280 and window 250 give extra = 280 − 250 + 2 = 32, cut down to RoomBelow when that
            // is smaller.
            float window = ((RectTransform)gui.m_containerGrid.transform).rect.height - _grown;
            float extra = Mathf.Max(0.0f, _slots - window + Spare);
            float room = extra > 0.0f ? RoomBelow() : -1.0f;
            if (extra > 0.0f)
                extra = Mathf.Min(extra, room);
            // Changes of half a unit or less do not resize; while grown, Follow re-applies the
            // part moves instead.
            if (Mathf.Abs(extra - _grown) > 0.5f)
                Grow(extra);
            else if (_grown > 0.0f)
                Follow();

        }

        void FitSlots()
        {
            // Skipped until a row height is known.
            if (_root != null && _slots > 0.0f)
                _root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _slots);
        }

        // how far the panel can grow down before the window's bottom leaves the screen [units]
        float RoomBelow()
        {
            var corners = new Vector3[4];
            _panel.GetWorldCorners(corners);
            var canvas = _panel.GetComponentInParent<Canvas>();
            // Overlay canvases are converted with a null camera, all others with the canvas's own
            // camera.
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            float bottom = RectTransformUtility.WorldToScreenPoint(camera, corners[0]).y;
            float top = RectTransformUtility.WorldToScreenPoint(camera, corners[1]).y;
            float height = _panel.rect.height;
            // A collapsed panel, or one with no height on screen, gives no room.
            if (height <= 1.0f || top - bottom <= 1.0f)
                return 0.0f;
            // Example: bottom 200 px, top 700 px, height 500 → 1 px per unit, room = (200 − 8) / 1
            // + _grown. _grown is added because the current bottom already sits that far below the
            // ungrown one.
            float pixelPerUnit = (top - bottom) / height;
            return Mathf.Max(0.0f, (bottom - ScreenMargin) / pixelPerUnit + _grown);
        }

        // by == 0: back to where the panel and its middle parts were before the first Grow
        void Grow(float by)
        {
            if (_panel == null)
            {
                _grown = 0.0f;
                return;
            }
            float before = _grown;
            if (before <= 0.0f && by <= 0.0f)
            {
                Release();
                return;
            }
            // Base sizes are read only at the first growth, while they are still the game's own.
            if (before <= 0.0f)
            {
                _baseHeight = _panel.sizeDelta.y;
                _barBase = _bar != null ? _bar.sizeDelta.y : 0.0f;
            }
            _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, _baseHeight + by);
            if (_bar != null)
                _bar.sizeDelta = new Vector2(_bar.sizeDelta.x, _barBase + by);
            _grown = by;
            FitSlots();
            // Middle anchors sit at half the height, so relative to the top edge they move by half
            // of any height change; shifting by half keeps those parts level with the top-anchored
            // equipment.
            if (by > 0.0f)
                Shift((by - before) * 0.5f);
            else
            {
                // Only parts still where Shift put them are moved back down; parts the game has
                // placed since are left where they are.
                foreach (var pair in _moved)
                    if (pair.Key != null && (pair.Key.anchoredPosition - pair.Value).sqrMagnitude < 0.01f)
                        pair.Key.anchoredPosition -= new Vector2(0.0f, before * 0.5f);
                Release();
            }
        }

        void Release()
        {
            _moved.Clear();
            _panel = null;
            _bar = null;
            _grown = 0.0f;
        }

        /// <summary>
        /// Goes over direct children only. A part already recorded and still in place gets just the
        /// difference; a new or reset part gets the whole half of _grown, which Grow has already
        /// set to the new value.
        /// </summary>
        void Shift(float up)
        {
            foreach (Transform child in _panel)
                if (child is RectTransform part && Middle(part))
                {
                    bool known = _moved.TryGetValue(part, out var put)
                        && (part.anchoredPosition - put).sqrMagnitude < 0.01f;
                    part.anchoredPosition += new Vector2(0.0f, known ? up : _grown * 0.5f);
                    _moved[part] = part.anchoredPosition;
                }
        }

        // a rebuild of the window can put the moved parts back by the half step: those are moved
        // up again, parts placed anywhere else are no longer followed
        void Follow()
        {
            float up = _grown * 0.5f;
            _gone.Clear();
            foreach (var pair in _moved)
            {
                var part = pair.Key;
                // Destroyed parts compare equal to null and are dropped.
                if (part == null)
                {
                    _gone.Add(part);
                    continue;
                }
                var at = part.anchoredPosition;
                if ((at - pair.Value).sqrMagnitude < 0.01f)
                    continue;
                if ((at - (pair.Value - new Vector2(0.0f, up))).sqrMagnitude < 0.01f)
                    part.anchoredPosition = pair.Value;
                else
                    _gone.Add(part);
            }
            // Removal waits until after the loop because the dictionary must not change while it
            // is enumerated.
            foreach (var part in _gone)
                _moved.Remove(part);
        }

        // the middle parts: anchored at the vertical middle, the same middle as the panel itself;
        // top anchored parts stay where they are
        bool Middle(RectTransform part)
        {
            // The scrollbar is excluded because Grow sizes it directly.
            return part != null && part != _bar
                && Mathf.Approximately(part.anchorMin.y, 0.5f) && Mathf.Approximately(part.anchorMax.y, 0.5f);
        }

        void OnDestroy()
        {
            Grow(0.0f);
        }
    }
}
