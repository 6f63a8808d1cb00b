using System.Collections.Generic;
using System.Linq;
using FentetorCore;
using UnityEngine;

namespace AutoCloseDoors
{
    // A door a player built closes by itself once it has been open for 15 seconds, through its state
    // in the ZDO as the game closes it, but never while a character stands in its doorway: then it
    // closes as soon as the doorway is clear.
    public class Plugin : FentetorModule
    {
        private const float OpenFor = 15f;
        // How close to the door a character must stand to be in its doorway [m].
        private const float Doorway = 1.5f;
        // Doors are looked at twice a second.
        private const float Every = 0.5f;

        // When each open door was first seen open (game time).
        private readonly Dictionary<Door, float> _openSince = new Dictionary<Door, float>();
        private float _nextLook;

        private void Update()
        {
            if (Time.time < _nextLook)
                return;
            _nextLook = Time.time + Every;
            foreach (Door door in Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                var view = door.GetComponent<ZNetView>();
                var piece = door.GetComponent<Piece>();
                if (view == null || !view.IsValid() || piece == null || !piece.IsPlacedByPlayer())
                    continue;
                if (view.GetZDO().GetInt(ZDOVars.s_state) == 0)
                {
                    _openSince.Remove(door);
                    continue;
                }
                if (!_openSince.TryGetValue(door, out float since))
                {
                    _openSince[door] = Time.time;
                    continue;
                }
                if (Time.time - since < OpenFor || InDoorway(door))
                    continue;
                // The state is written by the ZDO's owner, as the game does when a door is used.
                if (!view.IsOwner())
                    view.ClaimOwnership();
                view.GetZDO().Set(ZDOVars.s_state, 0);
                _openSince.Remove(door);
            }
            // Unity's == null finds the doors destroyed since.
            foreach (Door gone in _openSince.Keys.Where(d => d == null).ToList())
                _openSince.Remove(gone);
        }

        private static bool InDoorway(Door door)
        {
            Vector3 at = door.transform.position;
            return Character.GetAllCharacters().Any(c => c != null && (c.transform.position - at).sqrMagnitude < Doorway * Doorway);
        }
    }
}
