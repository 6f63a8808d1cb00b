namespace ItemPickupFix
{
    using BepInEx;
    using BepInEx.Bootstrap;
    using BepInEx.Configuration;
    using FentetorCore;
    using HarmonyLib;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    public class Plugin : FentetorModule
    {
        private static BepInEx.Logging.ManualLogSource _log;

        // Each check that finds a prefab already known broken costs one dictionary read and costs nothing else.
        private static readonly Dictionary<string, bool> Broken = new Dictionary<string, bool>();

        private const string EquipmentSlotsGuid = "cdev.equipmentslots";
        private static ConfigEntry<bool> _quickSlots;

        // Equipment Slots only: an invalid key binds nothing, so a quick slot left empty is never checked.
        private static List<ConfigEntryBase> _quickKeys;

        private void Awake()
        {
            _log = this.Logger;
            _quickSlots = this.Config.Bind("General", "Quick slot keys leave auto pickup alone", true,
                "Equipment Slots' quick slot 2 key is V, the game's auto pickup switch too: each use of that slot also switched auto pickup on or off (it stayed off through a relog, until a restart). On: a quick slot key only uses its slot. To switch auto pickup yourself, give it its own key in the game's controls settings.");
            this.PatchModule(typeof(Plugin));

            // Items already spawned (including anything a savegame brought along) are checked too.
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                Check(drop);
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        [HarmonyPostfix]
        private static void Spawned(ItemDrop __instance)
        {
            Check(__instance);
        }

        // When the auto pickup button goes down together with a quick slot's key, the press is the slot's:
        // the button is reset in a Prefix, before the player's Update reads it.
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPrefix]
        private static void QuickSlotKey(Player __instance)
        {
            // Only the local player's own Update is touched, and only on the frame the auto pickup
            // button goes down.
            if (!_quickSlots.Value || __instance != Player.m_localPlayer || !ZInput.GetButtonDown("AutoPickup"))
                return;
            foreach (ConfigEntryBase key in QuickKeys())
            {
                if (!(key.BoxedValue is KeyboardShortcut shortcut))
                    continue;
                // A MainKey of 0 (KeyCode.None) means nothing is bound, so that entry never
                // matches. Every modifier of the shortcut must be held as well.
                if (shortcut.MainKey != 0 && ZInput.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(m => ZInput.GetKey(m)))
                {
                    ZInput.ResetButtonStatus("AutoPickup");
                    return;
                }
            }
        }

        private static List<ConfigEntryBase> QuickKeys()
        {
            // Built on the first press and kept for the session, an empty list included, so
            // Equipment Slots is looked up only once. Entries are read through BoxedValue on each
            // press, so a rebound quick slot key counts at once.
            if (_quickKeys != null)
                return _quickKeys;
            _quickKeys = new List<ConfigEntryBase>();
            if (Chainloader.PluginInfos.TryGetValue(EquipmentSlotsGuid, out PluginInfo eq) && eq.Instance != null)
            {
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in eq.Instance.Config)
                {
                    if (entry.Key.Section == "QuickSlots" && entry.Value.SettingType == typeof(KeyboardShortcut))
                        _quickKeys.Add(entry.Value);
                }
            }
            return _quickKeys;
        }

        private static void Check(ItemDrop drop)
        {
            if (drop == null)
                return;

            // The verdict comes from the first instance of a prefab and is reused for every later
            // one. Only the fix runs per instance, since each copy has its own colliders.
            string prefab = Utils.GetPrefabName(drop.gameObject);
            if (!Broken.TryGetValue(prefab, out bool broken))
            {
                broken = IsBroken(drop.gameObject);
                Broken[prefab] = broken;
                if (broken)
                    _log.LogInfo($"{prefab} ({drop.m_itemData?.m_shared?.m_name}) has a collider without a shape: it gets a box, so it can be picked up and stops falling through floors.");
            }
            if (broken)
                Fix(drop.gameObject);
        }

        private static bool IsBroken(GameObject item)
        {
            // Inactive children are included, and trigger colliders never count.
            foreach (MeshCollider mc in item.GetComponentsInChildren<MeshCollider>(true))
            {
                if (!mc.isTrigger && mc.sharedMesh == null)
                    return true;
            }
            return false;
        }

        private static void Fix(GameObject item)
        {
            foreach (MeshCollider mc in item.GetComponentsInChildren<MeshCollider>(true))
            {
                if (mc.isTrigger || mc.sharedMesh != null)
                    continue;

                // Same job as the mesh it replaces, if the item has a mesh: its visuals, measured in this
                // collider's own space (it can be a child with its own position), so the
                // collider ends up where the object is. Without any mesh, a 10 cm box at its origin.
                Bounds b = VisualBounds(item, mc.transform);

                BoxCollider box = mc.gameObject.AddComponent<BoxCollider>();
                box.center = b.center;
                box.size = Vector3.Max(b.size, Vector3.one * 0.05f); // a flat item still needs some depth
                // The physics material is carried over, so the box keeps the collider's friction
                // and bounce.
                box.sharedMaterial = mc.sharedMaterial;
                Object.Destroy(mc);
            }
        }

        private static Bounds VisualBounds(GameObject item, Transform space)
        {
            // The first corner starts the bounds. Encapsulating into default Bounds would always
            // pull the origin in.
            bool first = false;
            Bounds b = default;
            foreach (MeshFilter mf in item.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                if (mesh == null)
                    continue;

                Bounds bb = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick each corner's sign per axis: i = 5 (binary 101)
                    // is (+x, -y, +z). All eight corners are carried over, not the bounds, because
                    // rotation between the two spaces tilts the box.
                    Vector3 local = bb.center + Vector3.Scale(bb.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = space.InverseTransformPoint(mf.transform.TransformPoint(local));
                    if (!first)
                    {
                        b = new Bounds(p, Vector3.zero);
                        first = true;
                    }
                    else
                    {
                        b.Encapsulate(p);
                    }
                }
            }
            return first ? b : new Bounds(Vector3.zero, Vector3.one * 0.1f);
        }
    }
}
