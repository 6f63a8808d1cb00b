// Stand-in for the game Valheim: the HUD. The health panel with the food slots, the gamepad hint
// (shown while a gamepad is in use), the hotkey bar with the player's top row, the hover text of
// the container looked at, the status effect icons laid out each frame by UpdateStatusEffects, and
// MessageHud's two message texts. Make builds the layout (stand-in only: the game has it in its
// prefab).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>Everything the HUD shows; other mods put their bars under it.</summary>
    public GameObject m_rootObject;
    /// <summary>Bottom left: "food0" (lowest) to "food2", and "Health" with its "border".</summary>
    public RectTransform m_healthPanel;
    /// <summary>The gamepad hint, with its background "Bkg".</summary>
    public RectTransform m_gpRoot;
    /// <summary>Top right, where the icons go, leftwards and then down.</summary>
    public RectTransform m_statusEffectListRoot;
    /// <summary>An icon: "Icon", "Name" and "TimeText".</summary>
    public RectTransform m_statusEffectTemplate;
    /// <summary>The icons shown, one per effect.</summary>
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    /// <summary>Under the crosshair: the hover text of the container the player looks at.</summary>
    public TMP_Text m_hoverName;
    public int m_effectsPerRow = 7;
    public float m_statusEffectSpacing = 55f;

    private readonly List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        bool gamepad = ZInput.IsGamepadActive();
        if (m_gpRoot.gameObject.activeSelf != gamepad)
        {
            m_gpRoot.gameObject.SetActive(gamepad);
        }
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        GameObject hover = InventoryGui.IsVisible() ? null : player.GetHoverObject();
        Container container = hover != null ? hover.GetComponent<Container>() : null;
        m_hoverName.text = container != null ? container.GetHoverText() : "";
        m_tempStatusEffects.Clear();
        player.GetSEMan().GetHUDStatusEffects(m_tempStatusEffects);
        UpdateStatusEffects(m_tempStatusEffects);
    }

    /// <summary>
    /// One icon per effect, with its name, its time left and its tooltip: icon i in row i / m_effectsPerRow and
    /// column i % m_effectsPerRow, at (-4 - column * spacing, -row * spacing) from the top right.
    /// </summary>
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            RectTransform last = m_statusEffects[m_statusEffects.Count - 1];
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
            Destroy(last.gameObject);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            m_statusEffects.Add(Instantiate(m_statusEffectTemplate, m_statusEffectListRoot, false));
        }
        int perRow = Mathf.Max(1, m_effectsPerRow);
        for (int i = 0; i < statusEffects.Count; i++)
        {
            StatusEffect effect = statusEffects[i];
            RectTransform icon = m_statusEffects[i];
            icon.localScale = Vector3.one;
            icon.anchoredPosition = new Vector2(-4f - i % perRow * m_statusEffectSpacing, -(i / perRow) * m_statusEffectSpacing);
            TMP_Text name = icon.Find("Name").GetComponent<TMP_Text>();
            name.enabled = true;
            name.text = effect != null ? Localization.instance.Localize(effect.m_name) : "";
            icon.Find("TimeText").GetComponent<TMP_Text>().text = effect != null && effect.m_ttl > 0f ? Remaining(effect.GetRemaningTime()) : "";
            if (effect != null)
            {
                icon.GetComponent<UITooltip>().Set(effect.m_name, effect.GetTooltipString());
            }
        }
    }

    // "1:05" from a minute on, else the seconds.
    private static string Remaining(float seconds)
    {
        int s = Mathf.Max(0, Mathf.FloorToInt(seconds));
        return s >= 60 ? s / 60 + ":" + (s % 60).ToString("00") : s.ToString();
    }

    // The layout (canvas units): "hudroot" spans the screen; "HealthPanel" 200 x 160 at (40, 40)
    // from the bottom left, "food0", "food1", "food2" 40 x 40 at its left, 48 apart upwards, and
    // "Health" 30 x 136 beside them with its "border"; "GamepadHint" 120 x 60 at (250, 40) with its
    // "Bkg"; "HotKeyBar" at (40, -40) from the top left; "StatusEffects" 400 x 200 at (-40, -40)
    // from the top right; "HoverName" 600 x 80 at (0, -60) from the centre.
    internal static Hud Make(Transform canvas, Sprite slot, GameObject tooltip)
    {
        var bottomLeft = Vector2.zero;
        var topLeft = new Vector2(0f, 1f);
        var topRight = Vector2.one;
        RectTransform hud = StandInGame.Stretch("Hud", canvas, Vector2.zero, Vector2.zero);
        hud.gameObject.SetActive(false);
        RectTransform root = StandInGame.Stretch("hudroot", hud, Vector2.zero, Vector2.zero);

        RectTransform health = StandInGame.Rect("HealthPanel", root, bottomLeft, bottomLeft, new Vector2(40f, 40f), new Vector2(200f, 160f));
        for (int i = 0; i < 3; i++)
        {
            StandInGame.Image("food" + i, health, bottomLeft, bottomLeft, new Vector2(0f, i * 48f), new Vector2(40f, 40f), slot);
        }
        RectTransform bar = StandInGame.Rect("Health", health, bottomLeft, bottomLeft, new Vector2(52f, 0f), new Vector2(30f, 136f));
        StandInGame.Stretch("border", bar, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();

        RectTransform gp = StandInGame.Rect("GamepadHint", root, bottomLeft, bottomLeft, new Vector2(250f, 40f), new Vector2(120f, 60f));
        StandInGame.Stretch("Bkg", gp, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>().sprite = StandInGame.Sprite("gamepad_bkg");
        gp.gameObject.SetActive(false);

        RectTransform hotkeys = StandInGame.Rect("HotKeyBar", root, topLeft, topLeft, new Vector2(40f, -40f), new Vector2(560f, 70f));
        HotkeyBar hotkeyBar = hotkeys.gameObject.AddComponent<HotkeyBar>();
        RectTransform element = StandInGame.Rect("HotkeyElement", StandInGame.Prefabs, topLeft, topLeft, Vector2.zero, new Vector2(64f, 64f));
        element.gameObject.AddComponent<Image>().sprite = slot;
        StandInGame.Image("icon", element, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(52f, 52f), null);
        StandInGame.Place(StandInGame.Text("binding", element, "", 14f).rectTransform, topLeft, topLeft, new Vector2(3f, -2f), new Vector2(20f, 18f));
        StandInGame.Place(StandInGame.Text("amount", element, "", 14f).rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 2f), new Vector2(60f, 18f));
        hotkeyBar.m_elementPrefab = element.gameObject;

        RectTransform effects = StandInGame.Rect("StatusEffects", root, topRight, topRight, new Vector2(-40f, -40f), new Vector2(400f, 200f));
        RectTransform template = StandInGame.Rect("StatusEffect", StandInGame.Prefabs, topRight, topRight, Vector2.zero, new Vector2(48f, 48f));
        StandInGame.Stretch("Icon", template, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
        StandInGame.Place(StandInGame.Text("Name", template, "", 12f).rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(80f, 16f));
        StandInGame.Place(StandInGame.Text("TimeText", template, "", 14f).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(48f, 20f));
        template.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        var centre = new Vector2(0.5f, 0.5f);
        TMP_Text hover = StandInGame.Text("HoverName", root, "", 20f);
        StandInGame.Place(hover.rectTransform, centre, centre, new Vector2(0f, -60f), new Vector2(600f, 80f));

        Hud component = hud.gameObject.AddComponent<Hud>();
        component.m_rootObject = root.gameObject;
        component.m_healthPanel = health;
        component.m_gpRoot = gp;
        component.m_statusEffectListRoot = effects;
        component.m_statusEffectTemplate = template;
        component.m_hoverName = hover;
        hud.gameObject.SetActive(true);
        return component;
    }
}

/// <summary>The hotbar: the player's top row, with the keys 1 to 8.</summary>
public class HotkeyBar : MonoBehaviour
{
    /// <summary>A slot: "icon", "binding" (its key) and "amount".</summary>
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;

    private readonly List<GameObject> m_elements = new List<GameObject>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        while (m_elements.Count < inventory.GetWidth())
        {
            GameObject element = Instantiate(m_elementPrefab, transform, false);
            ((RectTransform)element.transform).anchoredPosition = new Vector2(m_elements.Count * m_elementSpace, 0f);
            m_elements.Add(element);
        }
        for (int x = 0; x < m_elements.Count; x++)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(x, 0);
            Transform element = m_elements[x].transform;
            var icon = element.Find("icon").GetComponent<Image>();
            icon.enabled = item != null;
            icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
            element.Find("binding").GetComponent<TMP_Text>().text = (x + 1).ToString();
            element.Find("amount").GetComponent<TMP_Text>().text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }
}

/// <summary>The HUD's messages: the last top-left one and the last centre one.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Shows the text (an amount above 1 after it) where its type goes.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (amount > 1)
        {
            text += " x" + amount;
        }
        (type == MessageType.Center ? m_messageCenterText : m_messageText).text = text;
    }

    // "TopLeftMessage" 600 x 40 at (40, -130) from the top left; "CenterMessage" 1000 x 60 at
    // (0, 200) from the centre.
    internal static MessageHud Make(Transform canvas)
    {
        RectTransform root = StandInGame.Stretch("MessageHud", canvas, Vector2.zero, Vector2.zero);
        var topLeft = new Vector2(0f, 1f);
        var centre = new Vector2(0.5f, 0.5f);
        TMP_Text topLeftText = StandInGame.Text("TopLeftMessage", root, "", 20f);
        StandInGame.Place(topLeftText.rectTransform, topLeft, topLeft, new Vector2(40f, -130f), new Vector2(600f, 40f));
        TMP_Text centreText = StandInGame.Text("CenterMessage", root, "", 28f);
        StandInGame.Place(centreText.rectTransform, centre, centre, new Vector2(0f, 200f), new Vector2(1000f, 60f));
        var hud = root.gameObject.AddComponent<MessageHud>();
        hud.m_messageText = topLeftText;
        hud.m_messageCenterText = centreText;
        return hud;
    }
}
