using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace CameraClipFix;

// How far the camera may come to a floor above you, a roof, a chest or a wall standing between you and it.
// After the game has placed the camera, a sphere of the configured gap is cast from the eye toward it, and the
// camera stops where that sphere hits something.
public class Plugin : FentetorModule
{
    private static ConfigEntry<float> _gap = null!;

    private void Awake()
    {
        _gap = Config.Bind("General", "Gap to floors and walls (m)", 0.2f,
            new ConfigDescription("How close the camera may come to a floor above you, a roof or a wall, in meters. The " +
                "game itself keeps about 0.15 (where it finds them in time); more brings the camera closer to you under " +
                "low ceilings.", new AcceptableValueRange<float>(0.1f, 1f)));
        PatchModule(typeof(Plugin));
    }

    // Runs after the game has put the camera where it wants: keep it off anything between it and the player's eye.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
    [HarmonyPostfix]
    private static void KeepClear(GameCamera __instance, float dt, ref Vector3 pos)
    {
        var player = Player.m_localPlayer;
        // A distance of zero or less is first person, with nothing to keep clear.
        if (player == null || player.InIntro() || __instance.m_distance <= 0f) return;

        var mask = __instance.m_blockCameraMask;
        var gap = _gap.Value;                       // the size of the sphere
        var eye = __instance.GetOffsetedEyePos();
        var from = eye;                             // the player's own eye when the offset eye is already inside something
        // A cast that starts inside a collider does not report that collider, so an offset eye
        // already inside something falls back to the player's own eye.
        if (Physics.CheckSphere(from, gap, mask, QueryTriggerInteraction.Ignore)) from = player.m_eye.position;
        var dir = pos - from;
        var dist = dir.magnitude;
        // The camera sits at the start point, so there is no direction to cast in.
        if (dist < 0.001f) return;
        dir /= dist;

        // a clear start casts the sphere; a start inside something casts a ray and keeps the near clip distance off the hit
        if (!Physics.CheckSphere(from, gap, mask, QueryTriggerInteraction.Ignore))
        {
            if (!Physics.SphereCast(from, gap, dir, out var hit, dist, mask, QueryTriggerInteraction.Ignore)) return;
            // The sphere's centre stops at the hit, so the camera keeps the gap from the surface.
            pos = from + dir * hit.distance;
        }
        else
        {
            if (!Physics.Raycast(from, dir, out var hit, dist, mask, QueryTriggerInteraction.Ignore)) return;
            // Pulled back by the near clip distance, and never past the start point.
            pos = from + dir * Mathf.Max(0f, hit.distance - __instance.m_nearClipPlaneMin);
        }

        // Near clipping follows the moved position, measured from the offset eye.
        __instance.UpdateNearClipping(eye, pos, dt);
    }
}
