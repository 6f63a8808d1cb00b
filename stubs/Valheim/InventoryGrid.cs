// Stand-in for the game Valheim: the grid that draws an inventory in a window, its slot elements,
// their click handler and the hover tooltips. UIInputHandler.Click and UITooltip.Hover are stand-in
// only: the pointer clicks or rests on the element, as a player's mouse would.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    /// <summary>What a click does: pick the item up, half of it (LeftShift held), or move it to the other window (LeftControl held).</summary>
    public enum Modifier
    {
        Select,
        Split,
        Move,
    }

    /// <summary>The slot element, made once per slot under m_gridRoot, m_elementSpace apart.</summary>
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public float m_elementSpace = 70f;
    /// <summary>One per slot, row by row from the top left.</summary>
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    /// <summary>A left click on a slot: the item there (or null) and the slot.</summary>
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    private Inventory m_inventory;
    private int m_width = -1;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Draws the inventory; the hotbar keys show on the top row when drawn for a player.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_elements.Count != width * height || m_width != width)
        {
            Rebuild(width, height);
        }
        m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
            // The item on the cursor shows faded in its slot.
            element.m_icon.color = item != null && item == dragItem ? new Color(1f, 1f, 1f, 0.5f) : new Color(1f, 1f, 1f, 1f);
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            element.m_binding.enabled = player != null && element.m_pos.y == 0;
            element.m_binding.text = element.m_binding.enabled ? (element.m_pos.x + 1).ToString() : "";
            element.m_equiped.enabled = item != null && item.m_equipped;
            if (item != null)
            {
                element.m_tooltip.Set(item.m_shared.m_name,
                    ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel, -1, true));
            }
            else
            {
                element.m_tooltip.Set("", "");
            }
        }
    }

    // A new set of slot elements, each hooked to this grid's click.
    private void Rebuild(int width, int height)
    {
        foreach (InventoryElement old in m_elements)
        {
            if (old != null)
            {
                Destroy(old.gameObject);
            }
        }
        m_elements = new List<InventoryElement>();
        m_width = width;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, m_gridRoot, false);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var element = go.GetComponent<InventoryElement>();
                element.m_pos = new Vector2i(x, y);
                go.GetComponent<UIInputHandler>().m_onLeftClick += OnLeftClick;
                m_elements.Add(element);
            }
        }
    }

    private Vector2i GetButtonPos(GameObject go)
    {
        foreach (InventoryElement element in m_elements)
        {
            if (element != null && element.gameObject == go)
            {
                return element.m_pos;
            }
        }
        return new Vector2i(-1, -1);
    }

    private void OnLeftClick(UIInputHandler handler)
    {
        Vector2i pos = GetButtonPos(handler.gameObject);
        if (m_inventory == null || pos.x < 0)
        {
            return;
        }
        Modifier modifier = ZInput.GetKey(KeyCode.LeftControl) ? Modifier.Move
            : ZInput.GetKey(KeyCode.LeftShift) ? Modifier.Split : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, modifier);
    }

    /// <summary>
    /// Drops amount of the item (from fromInventory, on the cursor) on the slot at pos of this
    /// grid's inventory, as Inventory.MoveItemToThis does; a worn item taken to another inventory
    /// is taken off first. False when nothing moved.
    /// </summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (fromInventory == null || item == null || m_inventory == null)
        {
            return false;
        }
        Player player = Player.m_localPlayer;
        if (player != null && fromInventory != m_inventory && player.IsItemEquiped(item))
        {
            player.UnequipItem(item);
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

/// <summary>One slot of a grid: its icon, amount, hotbar key ("binding"), worn mark and tooltip.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_binding;
    public Image m_equiped;
    public UITooltip m_tooltip;
}

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onMiddleClick;

    /// <summary>Stand-in only: a click with mouse button 0 (left) or 2 (middle) on an element that is shown.</summary>
    public void Click(int button)
    {
        if (this == null || !gameObject.activeInHierarchy)
        {
            return;
        }
        if (button == 0)
        {
            m_onLeftClick?.Invoke(this);
        }
        else if (button == 2)
        {
            m_onMiddleClick?.Invoke(this);
        }
    }
}

/// <summary>A hover tip: a copy of m_tooltipPrefab (with "Topic" and "Text" children) on the root canvas.</summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    private RectTransform m_anchor;
    private Vector2 m_fixedPosition;

    private static GameObject s_tooltip;
    private static UITooltip s_current;

    /// <summary>The texts (localization keys allowed), and where the tip goes: fixedPosition from the anchor (or from this element).</summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (s_current == this && s_tooltip != null)
        {
            Fill();
        }
    }

    /// <summary>Stand-in only: the pointer rests on the element: its tip shows, unless it has no prefab or no text.</summary>
    public void Hover()
    {
        HideTooltip();
        Canvas canvas = GetComponentInParent<Canvas>();
        if (m_tooltipPrefab == null || canvas == null || (string.IsNullOrEmpty(m_topic) && string.IsNullOrEmpty(m_text)))
        {
            return;
        }
        s_tooltip = Instantiate(m_tooltipPrefab, canvas.rootCanvas.transform, false);
        s_current = this;
        Vector3 from = m_anchor != null ? m_anchor.position : transform.position;
        s_tooltip.transform.position = from + new Vector3(m_fixedPosition.x, m_fixedPosition.y, 0f);
        Fill();
    }

    /// <summary>Removes the tip shown, if any.</summary>
    public static void HideTooltip()
    {
        if (s_tooltip != null)
        {
            Destroy(s_tooltip);
        }
        s_tooltip = null;
        s_current = null;
    }

    private void OnDestroy()
    {
        if (s_current == this)
        {
            HideTooltip();
        }
    }

    private void Fill()
    {
        Localization loc = Localization.instance;
        Transform topic = s_tooltip.transform.Find("Topic");
        Transform text = s_tooltip.transform.Find("Text");
        if (topic != null)
        {
            topic.GetComponent<TMP_Text>().text = loc != null ? loc.Localize(m_topic) : m_topic;
        }
        if (text != null)
        {
            text.GetComponent<TMP_Text>().text = loc != null ? loc.Localize(m_text) : m_text;
        }
    }
}
