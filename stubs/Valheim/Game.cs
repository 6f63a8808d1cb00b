// Stand-in for the game Valheim: the game's session objects. Game, the third-person GameCamera,
// ObjectDB (item prefabs, recipes, status effects), recipes, ZoneSystem's global keys,
// Localization with its Localize component, and Utils.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>Set by the mod loader; the game grants no achievements while it is set.</summary>
    public static bool isModded;

    /// <summary>True until the player has spawned for the first time this session.</summary>
    public bool m_firstSpawn = true;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The camera: m_distance behind the player's offset eye (forward is +z in the stand-in).</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    /// <summary>The eye's offset for the third-person view.</summary>
    public Vector3 m_3rdOffset = new Vector3(0f, 0.25f, 0f);
    /// <summary>The layers that block the camera.</summary>
    public int m_blockCameraMask = 1;
    public float m_nearClipPlaneMin = 0.1f;
    public float m_nearClipPlaneMax = 0.5f;

    private Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion _);
        transform.position = pos;
    }

    public Vector3 GetOffsetedEyePos()
    {
        Player player = Player.m_localPlayer;
        return player != null && player.m_eye != null ? player.m_eye.position + m_3rdOffset : transform.position;
    }

    /// <summary>
    /// Where the camera goes: m_distance behind the offset eye; in first person (a distance of 0)
    /// at the player's own eye. The near clipping follows.
    /// </summary>
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Vector3 eye = GetOffsetedEyePos();
        Player player = Player.m_localPlayer;
        if (m_distance <= 0f && player != null && player.m_eye != null)
        {
            eye = player.m_eye.position;
        }
        Vector3 forward = player != null ? player.transform.forward : new Vector3(0f, 0f, 1f);
        pos = eye - forward * m_distance;
        rot = Quaternion.identity;
        UpdateNearClipping(eye, pos, dt);
    }

    /// <summary>
    /// The near clip plane: m_nearClipPlaneMax, pulled in to m_nearClipPlaneMin when something that
    /// blocks the camera is that close to it, and never farther than the eye.
    /// </summary>
    public void UpdateNearClipping(Vector3 eyePos, Vector3 camPos, float dt)
    {
        float near = m_nearClipPlaneMax;
        if (Physics.CheckSphere(camPos, near, m_blockCameraMask, QueryTriggerInteraction.Ignore))
        {
            near = m_nearClipPlaneMin;
        }
        near = Mathf.Max(m_nearClipPlaneMin, Mathf.Min(near, (eyePos - camPos).magnitude));
        if (m_camera != null)
        {
            m_camera.nearClipPlane = near;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    /// <summary>The item prefabs (each with an ItemDrop), by their GameObject's name.</summary>
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    /// <summary>The status effect templates, by their name's hash.</summary>
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(p => p != null && p.name == name);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
    }
}

public class Recipe : ScriptableObject
{
    /// <summary>What it makes, m_amount at a time.</summary>
    public ItemDrop m_item;
    public int m_amount = 1;
    /// <summary>Where it is made; null: by hand.</summary>
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    /// <summary>Only upgrades an item, never makes a new one: it is not listed in the craft tab.</summary>
    public bool m_noCraftOnlyUpgrade;
}

public enum GlobalKeys
{
    /// <summary>Crafting and building need no resources.</summary>
    NoCraftCost,
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public void SetGlobalKey(GlobalKeys key)
    {
        m_globalKeys.Add(key);
    }
}

public class Localization
{
    private static readonly Regex Token = new Regex(@"\$[A-Za-z_][A-Za-z0-9_]*");

    public static Localization instance { get; private set; }

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    // Each new world gets its own, without words.
    internal static void Reset()
    {
        instance = new Localization();
    }

    /// <summary>
    /// Every "$key" with a text set becomes that text (others stay as they are); then "$1", "$2",
    /// ... become the words, localized themselves.
    /// </summary>
    public string Localize(string text, params string[] words)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        string result = Token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
        for (int i = 0; i < words.Length; i++)
        {
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        }
        return result;
    }

    /// <summary>Sets the text of a key (given with or without its "$").</summary>
    public void AddWord(string key, string text)
    {
        m_words[key.TrimStart('$')] = text;
    }

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
    }
}

/// <summary>Puts the localized text of its TMP text's key (the text it was made with) into that text when it starts.</summary>
public class Localize : MonoBehaviour
{
    private string m_key;

    private void Awake()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (m_key == null && text != null)
        {
            m_key = text.text;
        }
    }

    private void Start()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null && m_key != null && Localization.instance != null)
        {
            text.text = Localization.instance.Localize(m_key);
        }
    }
}

public static class Utils
{
    /// <summary>An object's name without what Instantiate adds: "Wood(Clone)" gives "Wood".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).TrimEnd();
    }

    /// <summary>The first object of that name among the parent's children, their children, and so on.</summary>
    public static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name)
            {
                return child;
            }
            Transform found = FindChild(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
