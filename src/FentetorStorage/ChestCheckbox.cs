using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FentetorStorage
{
    /// <summary>
    /// A checkbox in the chest window, in the place of the chest's title: ticked while the flag is not
    /// set on the open chest's ZDO; unticking sets it. Shown for built chests only.
    /// </summary>
    public class ChestCheckbox
    {
        private readonly string _name;
        private readonly string _flag;
        private readonly string _label;
        private readonly string _title;
        private readonly string _tooltip;

        private RectTransform _box;
        private Toggle _toggle;
        private TMP_Text _hiddenTitle;
        private Container _chest;
        // True while the box is set from the chest, so that value is not written back.
        private bool _updating;

        public ChestCheckbox(string name, string flag, string label, string title, string tooltip)
        {
            _name = name;
            _flag = flag;
            _label = label;
            _title = title;
            _tooltip = tooltip;
        }

        /// <summary>Whether the chest panel is closing: still shown, with its chest already gone.</summary>
        public static bool Closing(InventoryGui gui)
        {
            return gui.m_container != null && gui.m_container.gameObject.activeSelf && gui.m_currentContainer == null;
        }

        /// <summary>Shows the box for the open chest (when <paramref name="show"/>), or hides it and gives the title back.</summary>
        public void Refresh(InventoryGui gui, bool show)
        {
            Container chest = gui.m_currentContainer;
            _chest = chest;
            if (!show || chest == null || !Chests.Built(chest))
            {
                Hide();
                return;
            }
            if (_box == null)
            {
                Create(gui);
            }
            // Without a title there is no place for the box.
            if (_box == null)
            {
                return;
            }
            _box.gameObject.SetActive(true);
            _hiddenTitle = gui.m_containerName;
            _hiddenTitle.enabled = false;
            _updating = true;
            _toggle.isOn = !Chests.Flag(chest, _flag);
            _updating = false;
        }

        /// <summary>Each frame: follows another chest being opened, and the flag being changed by someone else.</summary>
        public void Update(InventoryGui gui, bool show)
        {
            bool shown = _box != null && _box.gameObject.activeSelf;
            if (gui.m_currentContainer != _chest || shown != (show && _chest != null && Chests.Built(_chest)))
            {
                Refresh(gui, show);
            }
            else if (shown && _toggle.isOn == Chests.Flag(_chest, _flag))
            {
                _updating = true;
                _toggle.isOn = !_toggle.isOn;
                _updating = false;
            }
        }

        /// <summary>Removes the box and gives the title back.</summary>
        public void Destroy()
        {
            Hide();
            if (_box != null)
            {
                Object.Destroy(_box.gameObject);
            }
            _box = null;
            _toggle = null;
        }

        private void Hide()
        {
            if (_box != null)
            {
                _box.gameObject.SetActive(false);
            }
            if (_hiddenTitle != null)
            {
                _hiddenTitle.enabled = true;
            }
            _hiddenTitle = null;
        }

        private void Changed(bool ticked)
        {
            ZNetView view = _updating || _chest == null ? null : _chest.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            // The flag is written into the chest's ZDO, which needs ownership first.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            view.GetZDO().Set(_flag, !ticked);
        }

        // The box takes the title's rectangle: a square frame with its tick at the left, the label beside it.
        private void Create(InventoryGui gui)
        {
            TMP_Text title = gui.m_containerName;
            if (title == null)
            {
                return;
            }
            var place = (RectTransform)title.transform;
            var go = new GameObject(_name, typeof(RectTransform));
            go.transform.SetParent(place.parent, false);
            _box = (RectTransform)go.transform;
            _box.anchorMin = place.anchorMin;
            _box.anchorMax = place.anchorMax;
            _box.pivot = place.pivot;
            _box.sizeDelta = place.sizeDelta;
            _box.anchoredPosition = place.anchoredPosition;
            float size = place.rect.height;

            var frameGo = new GameObject("Background", typeof(RectTransform));
            frameGo.transform.SetParent(_box, false);
            var frame = (RectTransform)frameGo.transform;
            frame.anchorMin = frame.anchorMax = frame.pivot = new Vector2(0f, 0.5f);
            frame.sizeDelta = new Vector2(size, size);
            var background = frameGo.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.5f);

            var tickGo = new GameObject("Checkmark", typeof(RectTransform));
            tickGo.transform.SetParent(frame, false);
            var tickRect = (RectTransform)tickGo.transform;
            tickRect.anchorMin = Vector2.zero;
            tickRect.anchorMax = Vector2.one;
            tickRect.offsetMin = new Vector2(4f, 4f);
            tickRect.offsetMax = new Vector2(-4f, -4f);
            var tick = tickGo.AddComponent<Image>();
            tick.color = title.color;

            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(_box, false);
            var labelRect = (RectTransform)labelGo.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(size + 8f, 0f);
            labelRect.offsetMax = Vector2.zero;
            var label = labelGo.AddComponent<TextMeshProUGUI>();
            label.font = title.font;
            label.fontSize = title.fontSize;
            label.color = title.color;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.text = _label;

            _toggle = go.AddComponent<Toggle>();
            _toggle.targetGraphic = background;
            _toggle.graphic = tick;
            _toggle.isOn = true;
            _toggle.onValueChanged.AddListener(Changed);

            var tooltip = go.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = gui.m_playerGrid?.m_elementPrefab?.GetComponent<UITooltip>()?.m_tooltipPrefab;
            tooltip.Set(_title, _tooltip, null, default);
        }
    }
}
