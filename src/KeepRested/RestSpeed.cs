/*
 * Binds a rest-speed multiplier limited to 1–10 and divides the delay of every SE_Cozy effect by
 * it after setup.
 */
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;

namespace KeepRested
{
  // Makes resting turn into the Rested buff faster.
  internal static class RestSpeed
  {
    private static ConfigEntry<float> _speed;

    internal static void Bind(ModuleConfig config)
    {
      _speed = config.Bind("Resting", "Rest speed", 2f,
        new ConfigDescription("How much faster resting turns into Rested: 2 = twice as fast (half the wait), 1 = normal. The Rested buff itself (its length and comfort) is not changed.", new AcceptableValueRange<float>(1f, 10f)));
    }

    [HarmonyPatch(typeof(SE_Cozy), "Setup")]
    [HarmonyPostfix]
    private static void Faster(SE_Cozy __instance)
    {
      // A value of 1 leaves the delay unchanged.
      if (_speed.Value > 1f)
      {
        // For example, a delay of 60 with speed 2 becomes 30.
        __instance.m_delay /= _speed.Value;
      }
    }
  }
}
