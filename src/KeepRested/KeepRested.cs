using System;
using System.Globalization;
using BepInEx;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace KeepRested
{
    public class Plugin : FentetorModule
    {
        const string Key = "fentetor_keeprested";

        void Awake()
        {
            // Bound before patching, so _speed is set before Faster can run.
            RestSpeed.Bind(Config);
            PatchModule(typeof(Plugin));
            PatchModule(typeof(RestSpeed));
        }

        // The Rested buff is not saved with the character: its remaining time, length and the
        // comfort level are kept in the character's custom data instead.
        [HarmonyPatch(typeof(Player), nameof(Player.Save)), HarmonyPrefix]
        static void Save(Player __instance)
        {
            // Other players' characters are left alone.
            if (__instance != Player.m_localPlayer) return;

            StatusEffect rested = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
            float remaining = rested != null ? rested.GetRemaningTime() : 0f;

            // Anything at 1 s or less, or on death, removes the key, so an old entry cannot come
            // back on a later load.
            if (remaining > 1f && !__instance.IsDead())
                __instance.m_customData[Key] = string.Join(";", remaining.ToString("0.#", CultureInfo.InvariantCulture), rested.m_ttl.ToString("0.#", CultureInfo.InvariantCulture), __instance.GetComfortLevel().ToString(CultureInfo.InvariantCulture));
            else
                __instance.m_customData.Remove(Key);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned)), HarmonyPostfix]
        static void Spawned(Player __instance)
        {
            // Without a Game instance the entry is kept for a later spawn.
            if (__instance != Player.m_localPlayer || Game.instance == null || !__instance.m_customData.TryGetValue(Key, out string saved)) return;

            // Always consume it, whether or not the buff comes back.
            __instance.m_customData.Remove(Key);

            // Only the first spawn restores it.
            if (!FirstSpawn(Game.instance)) return;

            string[] parts = saved.Split(';');
            // A malformed entry restores nothing; it has already been removed.
            if (parts.Length < 3 ||
                !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float remaining) ||
                !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float duration) ||
                !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int saveComfort) ||
                remaining <= 0f) return;

            // The buff is set up with the saved comfort level; the current one is put back afterwards.
            int comfort = ComfortLevel(__instance);
            ComfortLevel(__instance) = saveComfort;

            StatusEffect rested = __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
            ComfortLevel(__instance) = comfort;
            if (rested == null) return;

            // The saved length, with the time already spent counted in.
            rested.m_ttl = Math.Max(duration, remaining);
            EffectTime(rested) = rested.m_ttl - remaining;
        }

        /// <summary>
        /// Private game fields, read and written by name.
        /// </summary>
        static readonly AccessTools.FieldRef<Game, bool> FirstSpawn = AccessTools.FieldRefAccess<Game, bool>("m_firstSpawn");
        static readonly AccessTools.FieldRef<Player, int> ComfortLevel = AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");
        static readonly AccessTools.FieldRef<StatusEffect, float> EffectTime = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
    }

    // Resting turns into Rested this many times faster. Only the wait to reach it is shortened;
    // the buff itself is the game's.
    static class RestSpeed
    {
        static BepInEx.Configuration.ConfigEntry<float> _speed;

        internal static void Bind(FentetorCore.ModuleConfig config)
        {
            _speed = config.Bind("Resting", "Rest speed", 2f,
                new BepInEx.Configuration.ConfigDescription(
                    "How much faster resting turns into Rested: 2 = twice as fast (half the wait), 1 = normal. " +
                    "The Rested buff itself (its length and comfort) is not changed.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 10f)));
        }

        [HarmonyPatch(typeof(SE_Cozy), nameof(SE_Cozy.Setup)), HarmonyPostfix]
        static void Faster(SE_Cozy __instance)
        {
            // Only values above 1 change anything, and the range is 1–10. At speed 2, a delay of
            // 20 becomes 10.
            if (_speed.Value > 1f)
                __instance.m_delay /= _speed.Value;
        }
    }
}
