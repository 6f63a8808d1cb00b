// Stand-in for the Adventure Backpacks mod: its bundled Vapok.Common.Managers, which keeps a mod's
// data with an item. Each item has one ItemInfo; each component the ItemInfo holds keeps its saved
// form in the item's custom data, under "<mod GUID>#<component type>", so it travels with the
// item (inventories, chests, the player's save) and is read back from there.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Vapok.Common.Managers
{
    /// <summary>The base of the data a mod keeps with an item.</summary>
    public abstract class ItemData
    {
        internal ItemDrop.ItemData Item;
        internal string CustomDataKey;

        /// <summary>The saved form in the item's custom data; null while nothing is saved.</summary>
        protected string Value
        {
            get => Item.m_customData.TryGetValue(CustomDataKey, out string value) ? value : null;
            set => Item.m_customData[CustomDataKey] = value;
        }
    }

    /// <summary>The components kept with one item.</summary>
    public class ItemInfo
    {
        private readonly ItemDrop.ItemData m_item;
        private readonly Dictionary<string, ItemData> m_components = new Dictionary<string, ItemData>();

        internal ItemInfo(ItemDrop.ItemData item)
        {
            m_item = item;
        }

        /// <summary>The item's component of type T (and key), made on first use; the same one each time.</summary>
        public T GetOrCreate<T>(string key = "") where T : ItemData, new()
        {
            string id = AdventureBackpacks.Plugin.Guid + "#" + typeof(T).FullName + (string.IsNullOrEmpty(key) ? "" : "#" + key);
            if (m_components.TryGetValue(id, out ItemData found))
            {
                return (T)found;
            }
            var made = new T { Item = m_item, CustomDataKey = id };
            m_components.Add(id, made);
            return made;
        }
    }

    public static class ItemExtensions
    {
        // One holder per item object; a copy of the item (a clone, a loaded save) reads its own.
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> Infos = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();

        public static ItemInfo Data(this ItemDrop.ItemData item)
        {
            return Infos.GetValue(item, i => new ItemInfo(i));
        }
    }
}
