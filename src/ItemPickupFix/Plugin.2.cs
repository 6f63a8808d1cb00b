using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ItemPickupFix
{
  // A dropped item whose solid MeshCollider has no mesh neither falls nor counts as a hit for
  // the pickup raycast, so the item floats and cannot be picked up. Such meshless colliders get
  // a box that matches the visible model. Colliders with a shape are left alone.
  public class Plugin : FentetorCore.FentetorModule
  {
    private static ManualLogSource _log;
    /// <summary>
    /// Cached per prefab name, so each prefab's colliders are scanned and logged once, while every
    /// instance is still fixed.
    /// </summary>
    private static readonly Dictionary<string, bool> Broken = new Dictionary<string, bool>();

    private void Awake()
    {
      _log = Logger;
      PatchModule(typeof(Plugin));
      // Covers drops that already exist when the mod loads, before the Awake patch applies.
      foreach (ItemDrop found in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
      {
        Check(found);
      }
    }

    // Drops that are already in the scene when the mod loads were awake before this patch,
    // so ItemDrop.Awake is also handled for objects instantiated later.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    [HarmonyPostfix]
    private static void Spawned(ItemDrop __instance)
    {
      Check(__instance);
    }

    private static void Check(ItemDrop drop)
    {
      if (drop == null)
      {
        return;
      }
      string name = global::Utils.GetPrefabName(drop.gameObject);
      if (!Broken.TryGetValue(name, out bool broken))
      {
        broken = IsBroken(drop.gameObject);
        Broken[name] = broken;
        if (broken)
        {
          _log.LogInfo(name + " (" + drop.m_itemData?.m_shared?.m_name + ") has a collider without a shape: it gets a box, so it can be picked up and stops falling through floors.");
        }
      }
      if (broken)
      {
        Fix(drop.gameObject);
      }
    }

    private static bool IsBroken(GameObject item)
    {
      foreach (MeshCollider mc in item.GetComponentsInChildren<MeshCollider>(true))
      {
        // Triggers are skipped: they never block falling or raycasts, so an empty trigger mesh
        // needs no box.
        if (!mc.isTrigger && mc.sharedMesh == null)
        {
          return true;
        }
      }
      return false;
    }

    private static void Fix(GameObject item)
    {
      foreach (MeshCollider mc in item.GetComponentsInChildren<MeshCollider>(true))
      {
        if (mc.isTrigger || mc.sharedMesh != null)
        {
          continue;
        }
        Bounds visual = VisualBounds(item, mc.transform);
        BoxCollider box = mc.gameObject.AddComponent<BoxCollider>();
        // The bounds are in the collider's local space, which is where BoxCollider.center and size
        // are measured.
        box.center = visual.center;
        // Never below 5 cm, so tiny models are still hittable by the pickup ray.
        box.size = Vector3.Max(visual.size, Vector3.one * 0.05f);
        // Keeps the physics material, so bounce and friction stay as before.
        box.sharedMaterial = mc.sharedMaterial;
        // Destroy is deferred to the end of the frame; for that short time the box and the empty
        // mesh collider both exist.
        UnityEngine.Object.Destroy(mc);
      }
    }

    // Bounds of all meshes under this item, converted into the collider's local space
    // (scale and rotation of the visual parts included).
    private static Bounds VisualBounds(GameObject item, Transform space)
    {
      // Marks whether any corner has been seen yet; the first corner starts the bounds so the
      // origin is never included by mistake.
      bool first = false;
      Bounds result = new Bounds();
      foreach (MeshFilter mf in item.GetComponentsInChildren<MeshFilter>(true))
      {
        Mesh mesh = mf.sharedMesh;
        if (mesh == null)
        {
          continue;
        }
        // All eight corners of the local bounds cover rotated parts, not just the extreme vertices.
        Bounds local = mesh.bounds;
        for (int c = 0; c < 8; c++)
        {
          // Bits 0, 1 and 2 of c pick -1 or +1 per axis, giving the eight corners of the box.
          Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
          // Mesh space to world to collider space, so scale and rotation of both transforms are
          // applied.
          Vector3 point = space.InverseTransformPoint(mf.transform.TransformPoint(corner));
          if (!first)
          {
            result = new Bounds(point, Vector3.zero);
            first = true;
          }
          else
          {
            result.Encapsulate(point);
          }
        }
      }
      // No mesh at all: a small box in the middle, so the item can at least lie on the ground.
      return first ? result : new Bounds(Vector3.zero, Vector3.one * 0.1f);
    }
  }
}
