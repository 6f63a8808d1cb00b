// Stand-in for the game Valheim: the characters. Character (every living one, with health and
// status effects), Humanoid (an inventory and worn items) and Player (the local player's data,
// skills, crafting station, messages and input).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    /// <summary>The health a character starts (and respawns) with.</summary>
    public float m_health = 25f;

    private float m_currentHealth;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_currentHealth = m_health;
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    /// <summary>Every character in the world, players included.</summary>
    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    // A new world starts without characters.
    internal static void ClearAll()
    {
        s_characters.Clear();
    }

    /// <summary>At 0 or below the character is dead.</summary>
    public void SetHealth(float health)
    {
        m_currentHealth = health;
    }

    public bool IsDead() => m_currentHealth <= 0f;

    public SEMan GetSEMan() => m_seman;
}

public class Humanoid : Character
{
    public Inventory m_inventory;

    /// <summary>The effects the worn items give, which are also in the SEMan.</summary>
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    private readonly List<ItemDrop.ItemData> m_worn = new List<ItemDrop.ItemData>();

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Wears an equipable item of this inventory in place of a worn one of its type.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item))
        {
            return false;
        }
        foreach (ItemDrop.ItemData other in m_worn.ToArray())
        {
            if (other.m_shared.m_itemType == item.m_shared.m_itemType)
            {
                UnequipItem(other);
            }
        }
        m_worn.Add(item);
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_worn.Remove(item))
        {
            return;
        }
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && m_worn.Contains(item);
    }

    // The worn items' effects come and go with them.
    private void UpdateEquipmentStatusEffects()
    {
        var now = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in m_worn)
        {
            if (item.m_shared.m_equipStatusEffect != null)
            {
                now.Add(item.m_shared.m_equipStatusEffect);
            }
        }
        foreach (StatusEffect gone in m_equipmentStatusEffects)
        {
            if (!now.Contains(gone))
            {
                m_seman.RemoveStatusEffect(gone.NameHash());
            }
        }
        foreach (StatusEffect added in now)
        {
            if (!m_equipmentStatusEffects.Contains(added))
            {
                m_seman.AddStatusEffect(added);
            }
        }
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(now);
    }
}

public class Player : Humanoid
{
    private const int SaveVersion = 1;

    public static Player m_localPlayer;

    /// <summary>The eye, the child "EyePos": where the camera looks from.</summary>
    public Transform m_eye;

    /// <summary>Data mods keep with the character; saved with it.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    /// <summary>How comfortable the place is where the player rests; the Rested effect lasts longer the higher it is.</summary>
    public int m_comfortLevel;

    public bool m_enableAutoPickup = true;
    public bool m_teleporting;
    /// <summary>How near something must be for the player to hover and use it.</summary>
    public float m_maxInteractDistance = 2.5f;

    private GameObject m_hovering;

    private Skills m_skills;
    private CraftingStation m_currentStation;
    private readonly Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();

    protected override void Awake()
    {
        base.Awake();
        m_inventory.m_topFirst = true;
        m_skills = new Skills();
        if (m_eye == null)
        {
            m_eye = Utils.FindChild(transform, "EyePos");
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    // Status effects run their time; the local player's input switches auto pickup and uses what
    // the player hovers.
    private void Update()
    {
        m_seman.Update(Time.deltaTime);
        if (this != m_localPlayer)
        {
            return;
        }
        if (ZInput.GetButtonDown("AutoPickup"))
        {
            m_enableAutoPickup = !m_enableAutoPickup;
            Message(MessageHud.MessageType.Center, m_enableAutoPickup ? "$msg_autopickup_on" : "$msg_autopickup_off");
        }
        m_hovering = FindHoverObject();
        if (m_hovering != null && ZInput.GetButtonDown("Use") && !InventoryGui.IsVisible())
        {
            Interact(m_hovering);
        }
    }

    /// <summary>What the player looks at: the nearest usable thing within m_maxInteractDistance (the stand-in has no aim).</summary>
    public GameObject GetHoverObject() => m_hovering;

    private GameObject FindHoverObject()
    {
        GameObject nearest = null;
        float best = m_maxInteractDistance;
        foreach (MonoBehaviour usable in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(usable is Container || usable is Door || usable is CraftingStation || usable is Trader)
                || Carried(usable.transform))
            {
                continue;
            }
            float distance = (usable.transform.position - transform.position).magnitude;
            if (distance <= best)
            {
                best = distance;
                nearest = usable.gameObject;
            }
        }
        return nearest;
    }

    // What sits under the player (a backpack's view) is carried, not looked at.
    private bool Carried(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            if (t == transform)
            {
                return true;
            }
        }
        return false;
    }

    private void Interact(GameObject go)
    {
        if (go.GetComponent<Container>() is Container container)
        {
            container.Interact(this, false, false);
        }
        else if (go.GetComponent<Door>() is Door door)
        {
            door.Interact(this, false, false);
        }
        else if (go.GetComponent<CraftingStation>() is CraftingStation station)
        {
            station.Interact(this, false, false);
        }
        else if (go.GetComponent<Trader>() is Trader trader)
        {
            trader.Interact(this, false, false);
        }
    }

    /// <summary>Writes what is kept between sessions: the inventory (worn state included) and the custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    /// <summary>Reads what Save wrote; the items saved as worn are worn again.</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_inventory.Load(pkg);
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            m_customData[pkg.ReadString()] = pkg.ReadString();
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (item.m_equipped)
            {
                item.m_equipped = false;
                EquipItem(item);
            }
        }
    }

    /// <summary>The game calls this when the player has (re)spawned into the world: alive, at full health.</summary>
    public void OnSpawned()
    {
        SetHealth(m_health);
    }

    /// <summary>Stand-in only: while set, the arrival intro plays (the stand-in plays none by itself).</summary>
    public bool m_intro;

    public bool InIntro() => m_intro;

    public bool IsTeleporting() => m_teleporting;

    public int GetComfortLevel() => m_comfortLevel;

    public Skills GetSkills() => m_skills;

    /// <summary>Shows a message on the HUD, localized unless it already is.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (MessageHud.instance == null)
        {
            return;
        }
        if (localize && Localization.instance != null)
        {
            msg = Localization.instance.Localize(msg);
        }
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void AddUniqueKeyValue(string key, string value)
    {
        m_uniqueKeyValues[key] = value;
    }

    public bool TryGetUniqueKeyValue(string key, out string value)
    {
        return m_uniqueKeyValues.TryGetValue(key, out value);
    }

    /// <summary>
    /// Whether the player can make amount of the recipe: at its crafting station (if it needs one)
    /// and with its resources in the inventory. discover and qualityLevel change nothing here.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        if (recipe.m_craftingStation != null
            && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name))
        {
            return false;
        }
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem != null
                && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount * amount)
            {
                return false;
            }
        }
        return true;
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }
}
