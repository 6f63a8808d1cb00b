using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace EffectDetails
{
  // Lines the UI leaves out: attack and skill-XP modifiers, per-tick health, drain, wind,
  // effect durations in minutes, and a damage total for items.
  public class Plugin : FentetorCore.FentetorModule
  {
    private static ConfigEntry<bool> _hidden;
    private static ConfigEntry<bool> _minutes;
    private static ConfigEntry<bool> _damageTotal;

    // One damage line: value and "(min-max)" range.
    private static readonly Regex DamageLine = new Regex(
      @"\$inventory_(?:damage|blunt|slash|pierce|fire|frost|lightning|poison|spirit): <color=[^>]*>(-?\d+)</color> <color=[^>]*>\((-?\d+)-(-?\d+)\) ?</color>",
      RegexOptions.Compiled);

    private void Awake()
    {
      _hidden = Config.Bind("General", "Show hidden values", true,
        "Effect tooltips also show the values the game leaves out: damage bonus (all attacks or one weapon skill), skill XP bonus, health or damage per tick, stamina drain per second and wind modifiers. Example: Aesir mead shows \"All damage: +10%\".");
      _minutes = Config.Bind("General", "Duration in minutes", true,
        "Effect durations show minutes and seconds, e.g. \"300 (5:00)\" instead of only \"300\".");
      _damageTotal = Config.Bind("General", "Damage total", true,
        "Weapon and ammo tooltips with two or more damage types show their sum under them, e.g. \"Total: 255 (82-158)\" (with your skill, like the lines above it).");
      PatchModule(typeof(Plugin));
    }

    // Item tooltips: with two or more damage lines, their sum is added after the last one.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void DamageTotal(ref string __result)
    {
      // Cheap substring test before the regex runs on every tooltip.
      if (!_damageTotal.Value || __result == null || __result.IndexOf("$inventory_", System.StringComparison.Ordinal) < 0)
      {
        return;
      }
      MatchCollection matches = DamageLine.Matches(__result);
      // With a single damage type the total would only repeat that line.
      if (matches.Count < 2)
      {
        return;
      }
      int sum = 0, min = 0, max = 0;
      foreach (Match match in matches)
      {
        sum += int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        min += int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        max += int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
      }
      Match last = matches[matches.Count - 1];
      // Placed right after the last damage line. Priority.Last lets this run after other postfixes
      // have altered the text.
      __result = __result.Insert(last.Index + last.Length,
        string.Format("\nTotal: <color=orange>{0}</color> <color=yellow>({1}-{2})</color>", sum, min, max));
    }

    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
    [HarmonyPostfix]
    private static void Tooltip(SE_Stats __instance, ref string __result)
    {
      if (__result == null)
      {
        return;
      }

      // Duration: minutes and seconds are added after the value.
      string pattern = string.Format("$se_ttl: <color=orange>{0}</color>", __instance.m_ttl);
      int pos = __result.IndexOf(pattern, System.StringComparison.Ordinal);
      // Below 60 s the clock adds nothing to the seconds value.
      if (pos >= 0 && _minutes.Value && __instance.m_ttl >= 60f)
      {
        System.TimeSpan ts = System.TimeSpan.FromSeconds(__instance.m_ttl);
        // Hours appear only from one hour up: 300 s gives "5:00", 3725 s gives "1:02:05".
        string clock = ts.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds) : string.Format("{0}:{1:00}", ts.Minutes, ts.Seconds);
        __result = __result.Substring(0, pos)
          + string.Format("$se_ttl: <color=orange>{0} ({1})</color>", __instance.m_ttl, clock)
          + __result.Substring(pos + pattern.Length);
      }

      if (!_hidden.Value)
      {
        return;
      }

      SE_Stats se = __instance;
      StringBuilder extra = new StringBuilder();
      if (se.m_modifyAttackSkill != Skills.SkillType.None && Mathf.Abs(se.m_damageModifier - 1f) > 0.001f)
      {
        // Skill type 999 is handled as all skills in this tooltip.
        Line(extra, (int)se.m_modifyAttackSkill == 999 ? "All damage" : SkillName(se.m_modifyAttackSkill) + " damage", Percent(se.m_damageModifier - 1f));
      }
      if (se.m_raiseSkill != Skills.SkillType.None && Mathf.Abs(se.m_raiseSkillModifier) > 0.001f)
      {
        Line(extra, (int)se.m_raiseSkill == 999 ? "All skills XP" : SkillName(se.m_raiseSkill) + " XP", Percent(se.m_raiseSkillModifier));
      }
      if (se.m_tickInterval > 0f && Mathf.Abs(se.m_healthPerTick) > 0.001f)
      {
        string every = se.m_tickInterval.ToString("0.#", CultureInfo.InvariantCulture);
        if (se.m_healthPerTick > 0f)
        {
          Line(extra, "Health every " + every + "s", "+" + Number(se.m_healthPerTick));
        }
        else
        {
          Line(extra, "Damage every " + every + "s", Number(-se.m_healthPerTick));
        }
      }
      // Only positive drain is shown.
      if (se.m_staminaDrainPerSec > 0f)
      {
        Line(extra, "Stamina drain", Number(se.m_staminaDrainPerSec) + "/s");
      }
      if (Mathf.Abs(se.m_windMovementModifier) > 0.001f)
      {
        Line(extra, "Speed with the wind", Percent(se.m_windMovementModifier));
      }
      if (Mathf.Abs(se.m_windRunStaminaModifier) > 0.001f)
      {
        Line(extra, "Run stamina with the wind", Percent(se.m_windRunStaminaModifier));
      }
      if (extra.Length == 0)
      {
        return;
      }

      // The extra lines go before the duration line, or at the end when there is none, with a
      // newline first so they never join the last line.
      int at = __result.IndexOf("$se_ttl:", System.StringComparison.Ordinal);
      if (at >= 0)
      {
        __result = __result.Insert(at, extra.ToString());
      }
      else
      {
        if (__result.Length > 0 && !__result.EndsWith("\n"))
        {
          __result += "\n";
        }
        __result += extra.ToString();
      }
    }

    // One line: label, then the value in orange.
    private static void Line(StringBuilder sb, string label, string value)
    {
      sb.Append(label).Append(": <color=orange>").Append(value).Append("</color>\n");
    }

    private static string Percent(float fraction)
    {
      // Always signed: 0.1 gives "+10%", -0.25 gives "-25%".
      return (fraction * 100f).ToString("+0.#;-0.#", CultureInfo.InvariantCulture) + "%";
    }

    private static string Number(float value)
    {
      return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    private static string SkillName(Skills.SkillType skill)
    {
      return global::Localization.instance.Localize("$skill_" + skill.ToString().ToLowerInvariant());
    }
  }
}
