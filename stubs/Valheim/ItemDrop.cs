// Stand-in for the game Valheim: items. An ItemDrop is an item lying in the world (and, under the
// prefab holder, the prefab every item of that name is made from); its ItemData is the item itself,
// which an inventory holds; SharedData is what all items of one prefab share.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A spawned item shares its prefab's data, as all items of one kind do, and gets a custom data
    // dictionary of its own (Instantiate shares dictionaries).
    private void Awake()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null && prefab.GetComponent<ItemDrop>() != this)
        {
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            m_itemData.m_dropPrefab = prefab;
        }
        m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData);
    }

    /// <summary>Spawns amount of the item in the world, made from its drop prefab; null without one.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null)
        {
            return null;
        }
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket,
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        /// <summary>The prefab the item is made from and dropped as.</summary>
        public GameObject m_dropPrefab;

        // Made with cheats: a trader's coins for it carry the mark too.
        internal bool m_cheated;

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>What the stack weighs; what mods add to an item (a backpack's contents) they add here.</summary>
        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        /// <summary>Whether the item can be worn or held.</summary>
        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Ammo:
                case ItemType.Legs:
                case ItemType.Hands:
                case ItemType.TwoHandedWeapon:
                case ItemType.Torch:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Tool:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The item's tooltip, in localization keys: the weight of the stack (stackOverride instead
        /// of the item's own when 0 or more), the quality, the world level when above 0, and one
        /// line per damage type, e.g. "$inventory_blunt: &lt;color=orange&gt;82&lt;/color&gt;
        /// &lt;color=yellow&gt;(60-100)&lt;/color&gt;": what a hit deals on average and its range,
        /// at the local player's skill in the item's skill when withSkill is set, else at skill 0.
        /// For a recipe (crafting) the weight is left out.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool withSkill)
        {
            var sb = new StringBuilder();
            SharedData shared = item.m_shared;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (!crafting)
            {
                sb.Append("$item_weight: <color=orange>").Append((shared.m_weight * stack).ToString("0.0", CultureInfo.InvariantCulture)).Append("</color>\n");
            }
            sb.Append("$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            if (worldLevel > 0f)
            {
                sb.Append("\n$item_newgameplusitem: <color=orange>").Append(worldLevel.ToString(CultureInfo.InvariantCulture)).Append("</color>");
            }
            Player player = Player.m_localPlayer;
            float skill = withSkill && player != null ? player.GetSkills().GetSkillLevel(shared.m_skillType) : 0f;
            HitData.DamageTypes d = shared.m_damages;
            Damage(sb, "damage", d.m_damage, skill);
            Damage(sb, "blunt", d.m_blunt, skill);
            Damage(sb, "slash", d.m_slash, skill);
            Damage(sb, "pierce", d.m_pierce, skill);
            Damage(sb, "fire", d.m_fire, skill);
            Damage(sb, "frost", d.m_frost, skill);
            Damage(sb, "lightning", d.m_lightning, skill);
            Damage(sb, "poison", d.m_poison, skill);
            Damage(sb, "spirit", d.m_spirit, skill);
            return sb.ToString();
        }

        // A hit deals 25-50 % of the damage at skill 0, up to 85-100 % at skill 100.
        private static void Damage(StringBuilder sb, string type, float damage, float skill)
        {
            if (damage <= 0f)
            {
                return;
            }
            float f = Mathf.Clamp01(skill / 100f);
            int low = Mathf.RoundToInt(damage * (0.25f + 0.6f * f));
            int high = Mathf.RoundToInt(damage * (0.5f + 0.5f * f));
            int mean = Mathf.RoundToInt((low + high) / 2f);
            sb.Append("\n$inventory_").Append(type).Append(": <color=orange>").Append(mean)
                .Append("</color> <color=yellow>(").Append(low).Append('-').Append(high).Append(")</color>");
        }

        // A new item of the prefab with that name (stack 1), or null when there is none.
        internal static ItemData FromPrefab(string name)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            return item;
        }

        [Serializable]
        public class SharedData
        {
            /// <summary>The name's localization key, e.g. "$item_wood".</summary>
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            /// <summary>What a trader pays for one; 0: he buys none.</summary>
            public int m_value;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public Sprite[] m_icons = new Sprite[0];
            /// <summary>Another item whose tooltip goes with this one's (a feast's food).</summary>
            public ItemDrop m_appendToolTip;
            /// <summary>What drinking or eating it gives (meads, potions).</summary>
            public StatusEffect m_consumeStatusEffect;
            /// <summary>What wearing it gives.</summary>
            public StatusEffect m_equipStatusEffect;
            public HitData.DamageTypes m_damages;
            /// <summary>The skill that raises its damage.</summary>
            public Skills.SkillType m_skillType;
        }
    }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }
}
