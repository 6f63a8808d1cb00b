/*
 * Carries the Rested buff across sessions. The Save prefix writes the remaining time, total
 * duration and comfort level of the local player's Rested effect into the player's custom data as
 * one semicolon-separated string. The Spawned postfix reads that string once and removes it. Only
 * on the game's first spawn does it rebuild the effect and set its elapsed time to match the saved
 * remainder.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Globalization;
using UnityEngine;

namespace KeepRested
{
  // Keeps the remaining Rested time across logging out and back in.
  public class Plugin : FentetorCore.FentetorModule
  {
    /// <summary>
    /// These refs read and write private game fields directly, so the effect can be rebuilt with a
    /// chosen comfort and elapsed time.
    /// </summary>
    private static readonly AccessTools.FieldRef<Game, bool> FirstSpawn =
      AccessTools.FieldRefAccess<Game, bool>("m_firstSpawn");
    private static readonly AccessTools.FieldRef<Player, int> ComfortLevel =
      AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");
    private static readonly AccessTools.FieldRef<StatusEffect, float> EffectTime =
      AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
    private const string Key = "fentetor_keeprested";

    private void Awake()
    {
      // Binding comes before patching, so _speed is already set whenever Faster runs.
      RestSpeed.Bind(Config);
      PatchModule(typeof(Plugin));
      PatchModule(typeof(RestSpeed));
    }

    // Saves the remaining Rested time; expired or dead means there is nothing to keep.
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    [HarmonyPrefix]
    private static void Save(Player __instance)
    {
      if (__instance != Player.m_localPlayer)
      {
        return;
      }
      StatusEffect rested = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
      float time = rested != null ? rested.GetRemaningTime() : 0f;
      // With a second or less left, or a dead player, the key is removed so no stale value is
      // restored later.
      if (time > 1f && !__instance.IsDead())
      {
        // For example, 300.4 seconds left of 600 at comfort 5 is saved as "300.4;600;5".
        __instance.m_customData[Key] = string.Join(";",
          time.ToString("0.#", CultureInfo.InvariantCulture),
          rested.m_ttl.ToString("0.#", CultureInfo.InvariantCulture),
          __instance.GetComfortLevel().ToString(CultureInfo.InvariantCulture));
      }
      else
      {
        __instance.m_customData.Remove(Key);
      }
    }

    // On the first spawn of the session, restores the saved Rested buff with the comfort it had.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    [HarmonyPostfix]
    private static void Spawned(Player __instance)
    {
      // The data is consumed by the first spawn that reads it, so it is applied at most once.
      if (__instance != Player.m_localPlayer || Game.instance == null || !__instance.m_customData.TryGetValue(Key, out string data))
      {
        return;
      }
      __instance.m_customData.Remove(Key);
      if (!FirstSpawn(Game.instance))
      {
        return;
      }
      string[] parts = data.Split(';');
      // Malformed data or a non-positive time leaves the player without a restored buff.
      if (parts.Length < 3 ||
        !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float time) ||
        !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ttl) ||
        !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int comfort) ||
        time <= 0f)
      {
        return;
      }
      // The saved comfort is in place only while the effect is added, and the live value is put
      // back right after.
      int prev = ComfortLevel(__instance);
      ComfortLevel(__instance) = comfort;
      StatusEffect se = __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
      ComfortLevel(__instance) = prev;
      if (se == null)
      {
        return;
      }
      // Elapsed time is set so that the remaining time matches the saved one.
      se.m_ttl = Math.Max(ttl, time);
      // With a duration of 600 and 300.4 left, the elapsed time becomes 299.6. If the time left is
      // more than the duration, the duration is raised to match it, so the elapsed time starts at
      // 0.
      EffectTime(se) = se.m_ttl - time;
    }
  }
}
