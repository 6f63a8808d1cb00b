// Stand-in for the game Valheim: the things in the world. Containers (chests, carts, ship holds,
// graves) keep their inventory in their ZDO as the game does; built pieces know their creator;
// doors keep their state in their ZDO; crafting stations, traders, cooking stations, fermenters,
// feasts and effect lists.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    /// <summary>The cart it sits on, for a cart's container.</summary>
    public Vagon m_wagon;

    private ZNetView m_nview;
    private Inventory m_inventory;
    // What was last loaded from or saved into the ZDO, so only another peer's change is loaded.
    private uint m_lastRevision = uint.MaxValue;
    private byte[] m_lastData;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
    }

    // Another peer's writes reach this chest here, each frame.
    private void Update()
    {
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    /// <summary>Whether a player has it open (this one or another).</summary>
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid() && IsInUse() != inUse)
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
    }

    /// <summary>The inventory's change callback: the owner saves the items into the ZDO (not what was just loaded from it).</summary>
    public void OnContainerChanged()
    {
        if (m_inventory.m_loading || !IsOwner())
        {
            return;
        }
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = pkg.GetArray();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, m_lastData);
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Loads the items saved in the ZDO when they changed since the last load or save (another peer wrote them).</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision)
        {
            return;
        }
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null || data == m_lastData)
        {
            return;
        }
        m_lastData = data;
        m_inventory.Load(new ZPackage(data));
    }

    /// <summary>Its name, whether it is in use, and the Use hint with the hold hint ("$msg_stackall_hover"), localized.</summary>
    public string GetHoverText()
    {
        string text = m_name + (IsInUse() ? " ($piece_container_inuse)" : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open $msg_stackall_hover";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>Use: opens it in the inventory window, taking its ZDO over; one someone else has open says so instead.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        InventoryGui gui = InventoryGui.instance;
        if (hold || gui == null || character == null || character != Player.m_localPlayer)
        {
            return false;
        }
        if (IsInUse() && gui.m_currentContainer != this)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        m_nview?.ClaimOwnership();
        gui.Show(this, 1);
        return true;
    }
}

/// <summary>Something built; placed by a player when it has a creator.</summary>
public class Piece : MonoBehaviour
{
    /// <summary>One resource a recipe needs.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    private long m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
    }

    public long GetCreator() => m_creator;

    public bool IsPlacedByPlayer() => GetCreator() != 0;
}

/// <summary>A ship; its hold is a container among its children.</summary>
public class Ship : MonoBehaviour
{
}

/// <summary>A cart.</summary>
public class Vagon : MonoBehaviour
{
}

/// <summary>A grave, whose container holds a dead player's items.</summary>
public class TombStone : MonoBehaviour
{
}

/// <summary>A door: its state, the int "state" in its ZDO, is 0 closed, 1 or -1 open (away from who opened it).</summary>
public class Door : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Use: opens a closed door, closes an open one; the state is written by the ZDO's owner.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        int state = zdo.GetInt(ZDOVars.s_state) != 0 ? 0
            : character.transform.position.z <= transform.position.z ? 1 : -1;
        if (!m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
        }
        zdo.Set(ZDOVars.s_state, state);
        return true;
    }
}

public class CraftingStation : MonoBehaviour
{
    /// <summary>The station's name key; recipes that need a station name it by this.</summary>
    public string m_name = "";

    /// <summary>Use: the player crafts here; the inventory window opens with the station's recipes.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || player != Player.m_localPlayer || InventoryGui.instance == null)
        {
            return false;
        }
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null, 3);
        return true;
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        /// <summary>What comes out.</summary>
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        /// <summary>What comes out.</summary>
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

/// <summary>A feast's table: eating from it m_eatStacks times empties it.</summary>
public class Feast : MonoBehaviour
{
    public int m_eatStacks = 10;
}

public class Trader : MonoBehaviour
{
    /// <summary>The trader's name key, e.g. "$npc_haldor".</summary>
    public string m_name = "";
    /// <summary>What the trader says after a sale, one line after another.</summary>
    public List<string> m_randomSell = new List<string>();

    private TMP_Text m_speech;
    private int m_nextSell;

    // What the trader says shows in its child "Speech".
    private void Awake()
    {
        Transform speech = transform.Find("Speech");
        m_speech = speech != null ? speech.GetComponent<TMP_Text>() : null;
    }

    /// <summary>Use: opens the store window for this trader.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || character != Player.m_localPlayer || StoreGui.instance == null)
        {
            return false;
        }
        StoreGui.instance.Show(this);
        return true;
    }

    /// <summary>The trader's answer to a sale: the next of its sell lines.</summary>
    public void OnSold()
    {
        if (m_randomSell.Count == 0 || m_speech == null)
        {
            return;
        }
        string line = m_randomSell[m_nextSell++ % m_randomSell.Count];
        m_speech.text = Localization.instance != null ? Localization.instance.Localize(line) : line;
    }
}

/// <summary>Effects (sounds, particles) spawned together.</summary>
[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>Spawns each effect at the position, under baseParent when given, scaled; variant and parentID pick nothing here.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID parentID)
    {
        var made = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (prefab == null)
            {
                continue;
            }
            GameObject effect = UnityEngine.Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null)
            {
                effect.transform.SetParent(baseParent, true);
            }
            effect.transform.localScale = effect.transform.localScale * scale;
            made.Add(effect);
        }
        return made.ToArray();
    }
}
