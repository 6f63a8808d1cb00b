// Stand-in for the Epic Loot mod: the plug-in, and what it says about an item. Epic Loot keeps an
// item's magic (its rarity, effects, whether it is identified) as JSON in the item's custom data,
// under the key the plug-in's Store Nearby reads too; a player's favourite (protected) item carries
// a mark there as well. A host or test makes a magic item by setting that data.
using System;
using BepInEx;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>The custom data key of an item's magic: JSON, e.g. {"Rarity":1,"IsUnidentified":false}; empty or "null" is none.</summary>
        internal const string MagicItemKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        /// <summary>The custom data key of the favourite mark: "true" on a protected item.</summary>
        internal const string FavoriteKey = "randyknapp.mods.epicloot#EpicLoot.Favorite";
    }

    public static class ItemDataExtensions
    {
        /// <summary>Whether the item carries magic (an unidentified item does too).</summary>
        public static bool IsMagic(this ItemDrop.ItemData item)
        {
            return Magic(item) != null;
        }

        /// <summary>Whether the item's magic is still unidentified.</summary>
        public static bool IsUnidentified(this ItemDrop.ItemData item)
        {
            string json = Magic(item);
            if (json == null)
            {
                return false;
            }
            // The value of "IsUnidentified", spaces allowed around the colon.
            int at = json.IndexOf("\"IsUnidentified\"", StringComparison.Ordinal);
            if (at < 0)
            {
                return false;
            }
            string rest = json.Substring(at + "\"IsUnidentified\"".Length).TrimStart();
            return rest.StartsWith(":", StringComparison.Ordinal) && rest.Substring(1).TrimStart().StartsWith("true", StringComparison.Ordinal);
        }

        private static string Magic(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(Plugin.MagicItemKey, out string json)
                && !string.IsNullOrWhiteSpace(json) && json.Trim() != "null" ? json : null;
        }
    }
}

namespace EpicLoot.Compatibility
{
    public static class ItemFavorites
    {
        /// <summary>Whether the player marked the item a favourite, which nothing may sell, scrap or store away.</summary>
        public static bool IsProtected(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(Plugin.FavoriteKey, out string mark)
                && string.Equals(mark, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
