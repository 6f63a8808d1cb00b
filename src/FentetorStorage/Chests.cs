using System.Collections.Generic;
using UnityEngine;

namespace FentetorStorage
{
    /// <summary>
    /// The chests around the player that storing modules may fill, and the requests that make a chest
    /// ready: a chest is ready while this client owns its ZDO, so what is written into it stays.
    /// </summary>
    public static class Chests
    {
        /// <summary>Where chests count, by the rules it holds (read at each look, so changes apply at once).</summary>
        public class Area
        {
            public Area(ChestRules rules)
            {
                Rules = rules;
            }

            public ChestRules Rules { get; }
        }

        private static int _users;
        private static readonly List<Container> Requested = new List<Container>();

        /// <summary>A module starts using the chests; paired with Release.</summary>
        public static void Use()
        {
            _users++;
        }

        /// <summary>A module is done with the chests; the last one drops the open requests.</summary>
        public static void Release()
        {
            if (_users > 0 && --_users == 0)
            {
                Requested.Clear();
            }
        }

        /// <summary>The built chests within the area's range of <paramref name="position"/> whose block flag is not set.</summary>
        public static List<Container> Near(Area area, Vector3 position)
        {
            var near = new List<Container>();
            float range = area.Rules.Range;
            foreach (Container chest in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (!Built(chest) || (chest.transform.position - position).sqrMagnitude > range * range)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(area.Rules.BlockFlag) && Flag(chest, area.Rules.BlockFlag))
                {
                    continue;
                }
                near.Add(chest);
            }
            return near;
        }

        /// <summary>Whether this client owns the chest's ZDO, so it may write into the chest.</summary>
        public static bool Ready(Container chest)
        {
            ZNetView view = chest != null ? chest.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>Whether someone else has the chest open.</summary>
        public static bool OpenByOthers(Container chest)
        {
            InventoryGui gui = InventoryGui.instance;
            return chest != null && chest.IsInUse() && (gui == null || gui.m_currentContainer != chest);
        }

        /// <summary>Asks for the chest's ZDO, unless someone else uses the chest; Waiting holds until it is ours.</summary>
        public static void Request(Container chest)
        {
            ZNetView view = chest != null ? chest.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || OpenByOthers(chest))
            {
                return;
            }
            if (!Requested.Contains(chest))
            {
                Requested.Add(chest);
            }
            view.ClaimOwnership();
        }

        /// <summary>Whether a requested chest is still not ready (one that is gone no longer counts).</summary>
        public static bool Waiting()
        {
            Requested.RemoveAll(chest => chest == null || Ready(chest));
            return Requested.Count > 0;
        }

        /// <summary>Loads what the chest's ZDO holds into its inventory when that changed, before it is written to.</summary>
        public static void Fresh(Container chest)
        {
            chest.Load();
        }

        /// <summary>A chest a player built: not a cart, a ship's hold or a grave.</summary>
        internal static bool Built(Container chest)
        {
            Piece piece = chest.GetComponent<Piece>();
            return piece != null && piece.IsPlacedByPlayer() && chest.m_wagon == null
                && chest.GetComponentInParent<Ship>() == null;
        }

        /// <summary>A bool kept in the chest's ZDO; false for no chest or one without a valid view.</summary>
        internal static bool Flag(Container chest, string flag)
        {
            ZNetView view = chest != null ? chest.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.GetZDO().GetBool(flag);
        }
    }
}
