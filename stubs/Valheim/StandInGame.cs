// Stand-in for the game Valheim, and stand-in only as a whole: the game has no such class. The
// real game makes its world from its scenes and prefabs; here a host or test calls
// StandIn.Reset() and then StandInGame.Start() for each fresh world, and makes what else the world
// needs (item prefabs, built chests, doors, characters, a trader) with the calls below. Everything
// else goes through the game's own types. The internal helpers build the windows' plain layout.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class StandInGame
{
    private static long s_lastSession;

    /// <summary>This peer's id: the owner of the ZDOs it makes or claims, the creator of what it builds. New for each world.</summary>
    public static long SessionId { get; private set; }

    /// <summary>The inactive holder of the prefabs: what lies under it gets no Awake or Update. Own prefabs (cooking stations, effects) go here too.</summary>
    public static Transform Prefabs { get; private set; }

    /// <summary>The root canvas the windows and the HUD are on.</summary>
    public static Canvas Canvas { get; private set; }

    /// <summary>
    /// Makes a fresh world (after StandIn.Reset): a new session id, Localization and input; the
    /// game objects (Game with m_firstSpawn, ZNetScene, ObjectDB with the Rested and Cozy effects
    /// and the Coins item, ZoneSystem, GameCamera); on one canvas the InventoryGui, Hud, StoreGui,
    /// SkillsDialog and MessageHud; and the local player with an 8 x 4 inventory at the origin,
    /// loaded from playerData (what Player.Save wrote) when given, then spawned. makePrefabs runs
    /// once ObjectDB and ZNetScene exist, before the windows and the player are made, so that
    /// saved items find their prefabs. Game.isModded belongs to the mod loader and stays as it is.
    /// </summary>
    public static void Start(byte[] playerData = null, Action makePrefabs = null)
    {
        SessionId = ++s_lastSession;
        global::Character.ClearAll();
        Localization.Reset();
        ZInput.Reset();
        UITooltip.HideTooltip();
        Player.m_localPlayer = null;

        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        Prefabs = holder.transform;

        var main = new GameObject("_GameMain");
        main.AddComponent<Game>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        var rested = ScriptableObject<SE_Rested>("Rested", "$se_rested_name");
        rested.m_tooltip = "$se_rested_tooltip";
        ObjectDB.instance.m_StatusEffects.Add(rested);
        ObjectDB.instance.m_StatusEffects.Add(ScriptableObject<SE_Cozy>("Cozy", "$se_resting_name"));
        ItemDrop coins = Item("Coins", ItemDrop.ItemData.ItemType.Misc, 999);
        coins.m_itemData.m_shared.m_weight = 0.01f;
        makePrefabs?.Invoke();

        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        var gui = new GameObject("GUI", typeof(RectTransform));
        Canvas = gui.AddComponent<Canvas>();
        Sprite slot = Sprite("item_background");
        GameObject tooltip = TooltipPrefab();
        InventoryGui inventory = InventoryGui.Make(gui.transform, slot, tooltip);
        Hud.Make(gui.transform, slot, tooltip);
        StoreGui.Make(gui.transform, coins);
        inventory.m_skillsDialog = SkillsDialog.Make(gui.transform, tooltip);
        MessageHud.Make(gui.transform);

        var go = new GameObject("Player");
        go.SetActive(false);
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.8f, 0f);
        Player player = go.AddComponent<Player>();
        go.SetActive(true);
        Player.m_localPlayer = player;
        if (playerData != null)
        {
            player.Load(new ZPackage(playerData));
        }
        player.OnSpawned();
        Game.instance.m_firstSpawn = false;
    }

    /// <summary>
    /// What the game keeps when the player logs out: Player.Save of the local player, for a later
    /// Start. The world stays as it is until StandIn.Reset.
    /// </summary>
    public static byte[] Logout()
    {
        var pkg = new ZPackage();
        Player.m_localPlayer.Save(pkg);
        return pkg.GetArray();
    }

    /// <summary>
    /// Makes an item prefab named name ("Wood"; its item's name key is "$item_wood", its icon a
    /// sprite of that name), registered in ObjectDB and ZNetScene. The SharedData of the returned
    /// prefab is what every item of it shares: set more there (damages, quest item, ...).
    /// </summary>
    public static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int maxStack = 1, int value = 0,
        float food = 0f, float foodStamina = 0f, float foodEitr = 0f)
    {
        if (ObjectDB.instance.GetItemPrefab(name) != null)
        {
            throw new ArgumentException("There is an item prefab named " + name + " already.", nameof(name));
        }
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs, false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_value = value;
        shared.m_food = food;
        shared.m_foodStamina = foodStamina;
        shared.m_foodEitr = foodEitr;
        shared.m_icons = new[] { Sprite(name) };
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.m_prefabs.Add(go);
        return drop;
    }

    /// <summary>A chest built by the local player at the position: a Container with a ZNetView (its ZDO this peer's) and a Piece.</summary>
    public static Container Chest(Vector3 position, int width = 5, int height = 2, string name = "$piece_chestwood")
    {
        GameObject go = Placed("piece_chest_wood", position);
        go.AddComponent<ZNetView>();
        var chest = go.AddComponent<Container>();
        chest.m_name = name;
        chest.m_width = width;
        chest.m_height = height;
        go.AddComponent<Piece>().SetCreator(SessionId);
        go.SetActive(true);
        return chest;
    }

    /// <summary>A closed door built by the local player at the position, with a ZNetView and a Piece.</summary>
    public static Door Door(Vector3 position)
    {
        GameObject go = Placed("wood_door", position);
        go.AddComponent<ZNetView>();
        var door = go.AddComponent<Door>();
        go.AddComponent<Piece>().SetCreator(SessionId);
        go.SetActive(true);
        return door;
    }

    /// <summary>Another character (a creature or another player) at the position.</summary>
    public static Humanoid Character(Vector3 position, string name = "Greyling")
    {
        GameObject go = Placed(name, position);
        var character = go.AddComponent<Humanoid>();
        go.SetActive(true);
        return character;
    }

    /// <summary>A trader at the position, with the name key given and two sell lines, who says them in its child "Speech".</summary>
    public static Trader Trader(Vector3 position, string name = "$npc_haldor")
    {
        GameObject go = Placed("Haldor", position);
        Text("Speech", go.transform, "", 20f);
        var trader = go.AddComponent<Trader>();
        trader.m_name = name;
        trader.m_randomSell = new List<string> { "$npc_haldor_randomsell1", "$npc_haldor_randomsell2" };
        go.SetActive(true);
        return trader;
    }

    // An inactive object at the position; its components wake when it is switched on.
    private static GameObject Placed(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        return go;
    }

    private static T ScriptableObject<T>(string name, string displayName) where T : StatusEffect, new()
    {
        return new T { name = name, m_name = displayName };
    }

    // A 1 x 1 white sprite of that name.
    internal static Sprite Sprite(string name)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.SetPixels32(new[] { new Color32(255, 255, 255, 255) });
        Sprite sprite = UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    // The hover tip window: a background with its "Topic" and "Text".
    private static GameObject TooltipPrefab()
    {
        RectTransform tip = Rect("Tooltip", Prefabs, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(360f, 200f));
        tip.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);
        TMP_Text topic = Text("Topic", tip, "", 22f);
        Place(topic.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -8f), new Vector2(340f, 30f));
        TMP_Text text = Text("Text", tip, "", 16f);
        Place(text.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -44f), new Vector2(340f, 148f));
        return tip.gameObject;
    }

    // ---- the windows' layout: plain rectangles on the 1920 x 1080 canvas ----

    // A rectangle anchored at one point of its parent: pivot and anchor alike, position from it.
    internal static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        Place(rect, anchor, pivot, position, size);
        return rect;
    }

    internal static void Place(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }

    // A rectangle spanning its parent, less the margins (left/bottom, right/top).
    internal static RectTransform Stretch(string name, Transform parent, Vector2 offsetMin, Vector2 offsetMax)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = offsetMin;
        rect.offsetMax = offsetMax;
        return rect;
    }

    // A text spanning its parent.
    internal static TMP_Text Text(string name, Transform parent, string text, float fontSize)
    {
        RectTransform rect = Stretch(name, parent, Vector2.zero, Vector2.zero);
        var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = fontSize;
        label.color = new Color(1f, 1f, 1f, 1f);
        return label;
    }

    internal static Image Image(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size, Sprite sprite)
    {
        RectTransform rect = Rect(name, parent, anchor, pivot, position, size);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        return image;
    }

    // A button with a localized label (its child "Text", whose Localize puts in the key's text).
    internal static Button Button(string name, Transform parent, string labelKey, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
    {
        RectTransform rect = Rect(name, parent, anchor, pivot, position, size);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = new Color(0.3f, 0.3f, 0.3f, 1f);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        TMP_Text label = Text("Text", rect, labelKey, 20f);
        label.color = new Color(1f, 0.63f, 0.24f, 1f);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.gameObject.AddComponent<Localize>();
        return button;
    }
}
