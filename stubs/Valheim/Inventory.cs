// Stand-in for the game Valheim: an inventory, a width x height grid of items (a player's bag, a
// chest, a backpack), with the game's adding, stacking, moving and saving.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>A grid position.</summary>
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Inventory
{
    private const int Version = 1;

    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private float m_totalWeight;

    /// <summary>The items themselves: removing one from this list takes it out of the inventory.</summary>
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Raised by Changed, after any change.</summary>
    public Action m_onChanged;

    // A player's own bag fills from the top row (the hotbar) first; storage from the bottom row.
    internal bool m_topFirst;

    // True while m_onChanged runs for a change Load made: that is what was saved, so nothing needs saving.
    internal bool m_loading;

    /// <summary>The background sprite is the game's look only, which the stand-in has none of.</summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    /// <summary>The live list, as m_inventory.</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>Free grid slots; items that other mods keep outside the grid take none.</summary>
    public int GetEmptySlots()
    {
        int used = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (InGrid(item.m_gridPos.x, item.m_gridPos.y))
            {
                used++;
            }
        }
        return m_width * m_height - used;
    }

    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    /// <summary>Whether new items go into the first free slot from the top row (true) or from the bottom row.</summary>
    public bool TopFirst()
    {
        return m_topFirst;
    }

    /// <summary>
    /// Tops up the stacks of the same name, quality and world level first, then puts what is left
    /// into the first empty slot. False when some of it found no room: the item's stack then holds
    /// what is left, and the rest is already in.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool changed = false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData stack in m_inventory)
            {
                if (item.m_stack <= 0)
                {
                    break;
                }
                if (stack == item || !SameStack(stack, item.m_shared.m_name, item.m_quality, item.m_worldLevel))
                {
                    continue;
                }
                int move = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                if (move <= 0)
                {
                    continue;
                }
                stack.m_stack += move;
                item.m_stack -= move;
                changed = true;
            }
        }
        if (item.m_stack <= 0)
        {
            Changed();
            return true;
        }
        if (!FindEmptySlot(out Vector2i slot))
        {
            if (changed)
            {
                Changed();
            }
            return false;
        }
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>
    /// Makes the item from the prefab of that name and adds it, in stacks of at most its stack
    /// size; the last item made, or null when none found room or no prefab has that name. The
    /// crafter and the picked-up mark are not kept by the stand-in.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool cheated, bool pickedUp)
    {
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            ItemDrop.ItemData item = ItemDrop.ItemData.FromPrefab(name);
            if (item == null)
            {
                return null;
            }
            item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_cheated = cheated;
            stack -= item.m_stack;
            if (!AddItem(item))
            {
                break;
            }
            last = item;
        }
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    /// <summary>Takes amount off the item's stack; an emptied stack leaves the inventory.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    /// <summary>Adds the item here as AddItem does; what went in leaves the other inventory.</summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item))
        {
            fromInventory.RemoveItem(item);
        }
        else
        {
            fromInventory.Changed();
        }
    }

    /// <summary>
    /// Puts amount of the item at (x, y): into an empty slot (all of it moves, or a split-off
    /// part), onto a stack of the same kind (as much as fits), or in exchange for the item there
    /// (only a whole stack, which then takes the dragged item's old place).
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!InGrid(x, y) || !fromInventory.ContainsItem(item) || amount <= 0)
        {
            return false;
        }
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item)
        {
            return true;
        }
        if (there == null)
        {
            if (amount == item.m_stack)
            {
                fromInventory.m_inventory.Remove(item);
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
            }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = amount;
                part.m_gridPos = new Vector2i(x, y);
                part.m_equipped = false;
                item.m_stack -= amount;
                m_inventory.Add(part);
            }
        }
        else if (SameStack(there, item.m_shared.m_name, item.m_quality, item.m_worldLevel) && there.m_shared.m_maxStackSize > 1)
        {
            int move = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (move <= 0)
            {
                return false;
            }
            there.m_stack += move;
            item.m_stack -= move;
            if (item.m_stack <= 0)
            {
                fromInventory.m_inventory.Remove(item);
            }
        }
        else
        {
            if (amount != item.m_stack)
            {
                return false;
            }
            Vector2i from = item.m_gridPos;
            fromInventory.m_inventory.Remove(item);
            m_inventory.Remove(there);
            item.m_gridPos = new Vector2i(x, y);
            there.m_gridPos = from;
            m_inventory.Add(item);
            fromInventory.m_inventory.Add(there);
        }
        Changed();
        if (fromInventory != this)
        {
            fromInventory.Changed();
        }
        return true;
    }

    /// <summary>
    /// Moves here everything the other inventory holds of the items this one holds (by name),
    /// equipped items aside; returns how many moved.
    /// </summary>
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
        {
            if (item.m_equipped || !ContainsItemByName(item.m_shared.m_name))
            {
                continue;
            }
            int before = item.m_stack;
            if (AddItem(item))
            {
                fromInventory.m_inventory.Remove(item);
                moved += before;
            }
            else
            {
                moved += before - item.m_stack;
            }
        }
        if (moved > 0)
        {
            fromInventory.Changed();
        }
        return moved;
    }

    /// <summary>The first stack of that kind with room left.</summary>
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (SameStack(item, name, quality, worldLevel) && item.m_stack < item.m_shared.m_maxStackSize)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>The room left in the stacks of that name and world level, all qualities together.</summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel)
            {
                space += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
            }
        }
        return space;
    }

    /// <summary>Adds the items a trader pays for (a value above 0) to the list.</summary>
    public void GetValuableItems(List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_value > 0)
            {
                items.Add(item);
            }
        }
    }

    /// <summary>Whether the stacks of that name (and quality, -1 for any) are cheated: any of them, or all of them.</summary>
    public bool ItemCheated(string name, int quality, bool any)
    {
        bool found = false;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name != name || (quality >= 0 && item.m_quality != quality))
            {
                continue;
            }
            if (any && item.m_cheated)
            {
                return true;
            }
            if (!any && !item.m_cheated)
            {
                return false;
            }
            found = true;
        }
        return !any && found;
    }

    /// <summary>
    /// Tells the inventory its contents changed: recomputes the weight unless only places changed,
    /// and raises m_onChanged. fromLoad marks the change Load makes, which needs no saving.
    /// </summary>
    public void Changed(bool onlyMoved = false, bool fromLoad = false)
    {
        if (!onlyMoved)
        {
            UpdateTotalWeight();
        }
        bool was = m_loading;
        m_loading = fromLoad;
        try
        {
            m_onChanged?.Invoke();
        }
        finally
        {
            m_loading = was;
        }
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            m_totalWeight += item.GetWeight();
        }
    }

    public float GetTotalWeight() => m_totalWeight;

    /// <summary>Every item with its prefab name, stack, place, worn state, quality, variant, world level, cheated flag and custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_cheated);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    /// <summary>Replaces the contents with what Save wrote; items whose prefab is unknown are left out, as the game does.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != Version)
        {
            throw new InvalidDataException("Unknown inventory data version " + version);
        }
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = ItemDrop.ItemData.FromPrefab(pkg.ReadString());
            int stack = pkg.ReadInt();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            int worldLevel = pkg.ReadInt();
            bool cheated = pkg.ReadBool();
            var customData = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int p = 0; p < pairs; p++)
            {
                customData[pkg.ReadString()] = pkg.ReadString();
            }
            if (item == null)
            {
                continue;
            }
            item.m_stack = stack;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_cheated = cheated;
            item.m_customData = customData;
            m_inventory.Add(item);
        }
        Changed(false, true);
    }

    private bool InGrid(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    private static bool SameStack(ItemDrop.ItemData item, string name, int quality, float worldLevel)
    {
        return item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == (int)worldLevel;
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        bool top = TopFirst();
        for (int row = 0; row < m_height; row++)
        {
            int y = top ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
            }
        }
        slot = default;
        return false;
    }
}
