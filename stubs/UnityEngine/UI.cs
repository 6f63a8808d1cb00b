// Stand-in for the Unity engine's UI (namespace UnityEngine.UI): graphics, buttons, toggles and
// scroll views. Every UI component puts its object on a RectTransform. Button.Press is stand-in
// only: it clicks the button as a player would.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;

        internal override bool NeedsRectTransform => true;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; }
    }

    // The older UI text.
    public class Text : Graphic
    {
        public string text { get; set; } = "";

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;
    }

    public class Selectable : MonoBehaviour
    {
        /// <summary>False blocks clicks.</summary>
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        internal override bool NeedsRectTransform => true;
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// Stand-in only: a click. Runs onClick's listeners when the button is interactable and its
        /// object is active in the hierarchy; otherwise nothing happens.
        /// </summary>
        public void Press()
        {
            if (this != null && interactable && gameObject.activeInHierarchy)
                onClick?.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private readonly ToggleEvent m_onValueChanged = new ToggleEvent();
        private bool m_isOn;
        private Graphic m_graphic;

        public ToggleEvent onValueChanged => m_onValueChanged;

        /// <summary>The check mark: the stand-in shows it (enabled) only while the toggle is on.</summary>
        public Graphic graphic
        {
            get => m_graphic;
            set
            {
                m_graphic = value;
                Show();
            }
        }

        /// <summary>A change raises onValueChanged with the new value.</summary>
        public bool isOn
        {
            get => m_isOn;
            set
            {
                bool changed = m_isOn != value;
                m_isOn = value;
                Show();
                if (changed)
                    m_onValueChanged.Invoke(value);
            }
        }

        private void Show()
        {
            if (m_graphic != null)
                m_graphic.enabled = m_isOn;
        }
    }

    public class Scrollbar : Selectable
    {
    }

    public class ScrollRect : MonoBehaviour
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private readonly ScrollRectEvent m_onValueChanged = new ScrollRectEvent();

        /// <summary>Raised with the scroll position when the view scrolls.</summary>
        public ScrollRectEvent onValueChanged => m_onValueChanged;

        /// <summary>The visible part; null means the scroll rect itself.</summary>
        public RectTransform viewport { get; set; }

        /// <summary>What scrolls: it moves up as the view goes down.</summary>
        public RectTransform content { get; set; }

        /// <summary>
        /// 1 with the content's top in view, 0 with its bottom; setting it (as the player's wheel or
        /// scroll bar does) moves the content and raises onValueChanged.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get => Overflow() > 0f ? 1f - content.anchoredPosition.y / Overflow() : 1f;
            set
            {
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * Overflow());
                m_onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
            }
        }

        // How much taller the content is than the view.
        private float Overflow()
        {
            return Mathf.Max(0f, content.rect.height - (viewport != null ? viewport : (RectTransform)transform).rect.height);
        }

        internal override bool NeedsRectTransform => true;
    }
}
