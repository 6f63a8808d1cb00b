/*
 * Adds details to tooltips. Item tooltips with several damage lines get a summed damage line. Stat
 * effect tooltips get a duration in minutes and seconds, plus lines for values the tooltip
 * otherwise leaves out. Both parts are Harmony postfixes that rewrite the finished tooltip string
 * by searching for the game's untranslated tokens, such as $inventory_ and $se_ttl, so they only
 * work on text where those tokens are still present. Three config switches, read on every call,
 * turn each part on or off.
 */
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace EffectDetails
{
    public class Plugin : FentetorModule
    {
        static ConfigEntry<bool> _hidden;
        static ConfigEntry<bool> _minutes;
        static ConfigEntry<bool> _damageTotal;

        void Awake()
        {
            _hidden = Config.Bind("General", "Show hidden values", true,
                "Effect tooltips also show the values the game leaves out: damage bonus (all "
                + "attacks or one weapon skill), skill XP bonus, health or damage per tick, "
                + "stamina drain per second and wind modifiers. Example: Aesir mead shows "
                + "\"All damage: +10%\".");
            _minutes = Config.Bind("General", "Duration in minutes", true,
                "Effect durations show minutes and seconds, e.g. \"300 (5:00)\" instead of only "
                + "\"300\".");
            _damageTotal = Config.Bind("General", "Damage total", true,
                "Weapon and ammo tooltips with two or more damage types show their sum under them, "
                + "e.g. \"Total: 255 (82-158)\" (with your skill, like the lines above it).");

            PatchModule(typeof(Plugin));
        }

        /// <summary>
        /// Matches one damage line: group 1 is its value and groups 2 and 3 the low and high ends
        /// of its range, each of which may be negative.
        /// </summary>
        static readonly Regex DamageLine = new Regex(
            @"\$inventory_(?:damage|blunt|slash|pierce|fire|frost|lightning|poison|spirit): " +
            @"<color=[^>]*>(-?\d+)</color> <color=[^>]*>\((-?\d+)-(-?\d+)\) ?</color>",
            RegexOptions.Compiled);

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void DamageTotal(ref string __result)
        {
            // The substring check skips the regex for tooltips without inventory tokens.
            if (!_damageTotal.Value || __result == null
                || __result.IndexOf("$inventory_", StringComparison.Ordinal) < 0)
                return;
            var matches = DamageLine.Matches(__result);
            // A single damage type gets no total.
            if (matches.Count < 2)
                return;
            int total = 0, lo = 0, hi = 0;
            foreach (Match m in matches)
            {
                total += int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                lo += int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                hi += int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            }
            // behind the last damage line
            var last = matches[matches.Count - 1];
            __result = __result.Insert(last.Index + last.Length,
                "\nTotal: <color=orange>" + total + "</color> <color=yellow>(" + lo + "-" + hi + ")</color>");
        }

        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
        [HarmonyPostfix]
        static void Tooltip(SE_Stats __instance, ref string __result)
        {
            // the game prints the raw duration in seconds; the minutes go next to it
            if (__result == null)
                return;
            // The duration is rewritten only when this exact text is found; any other formatting
            // of m_ttl leaves it unchanged.
            string label = "$se_ttl: <color=orange>" + __instance.m_ttl + "</color>";
            int at = __result.IndexOf(label, StringComparison.Ordinal);
            if (at >= 0 && _minutes.Value && __instance.m_ttl >= 60.0f)
            {
                var time = TimeSpan.FromSeconds(__instance.m_ttl);
                // Example: 300 s → "5:00" and 3725 s → "1:02:05"; durations under 60 s keep only
                // the seconds.
                string min = time.TotalHours >= 1.0
                    ? string.Format("{0}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds)
                    : string.Format("{0}:{1:00}", time.Minutes, time.Seconds);
                __result = __result.Substring(0, at)
                    + "$se_ttl: <color=orange>" + __instance.m_ttl + " (" + min + ")</color>"
                    + __result.Substring(at + label.Length);
            }

            if (!_hidden.Value)
                return;
            var se = __instance;
            var sb = new StringBuilder();
            // A damage modifier of 1.1 reads "+10%"; SkillType.All becomes "All damage", and any
            // other skill uses its localized name.
            if (se.m_modifyAttackSkill != Skills.SkillType.None && Mathf.Abs(se.m_damageModifier - 1.0f) > 0.001f)
                Line(sb, se.m_modifyAttackSkill == Skills.SkillType.All
                    ? "All damage" : SkillName(se.m_modifyAttackSkill) + " damage",
                    Percent(se.m_damageModifier - 1.0f));
            if (se.m_raiseSkill != Skills.SkillType.None && Mathf.Abs(se.m_raiseSkillModifier) > 0.001f)
                Line(sb, se.m_raiseSkill == Skills.SkillType.All
                    ? "All skills XP" : SkillName(se.m_raiseSkill) + " XP",
                    Percent(se.m_raiseSkillModifier));
            // Positive health per tick is shown as healing; a negative value is shown as damage
            // with the sign dropped.
            if (se.m_tickInterval > 0.0f && Mathf.Abs(se.m_healthPerTick) > 0.001f)
            {
                string each = se.m_tickInterval.ToString("0.#", CultureInfo.InvariantCulture);
                if (se.m_healthPerTick > 0.0f)
                    Line(sb, "Health every " + each + "s", "+" + Number(se.m_healthPerTick));
                else
                    Line(sb, "Damage every " + each + "s", Number(-se.m_healthPerTick));
            }
            if (se.m_staminaDrainPerSec > 0.0f)
                Line(sb, "Stamina drain", Number(se.m_staminaDrainPerSec) + "/s");
            if (Mathf.Abs(se.m_windMovementModifier) > 0.001f)
                Line(sb, "Speed with the wind", Percent(se.m_windMovementModifier));
            if (Mathf.Abs(se.m_windRunStaminaModifier) > 0.001f)
                Line(sb, "Run stamina with the wind", Percent(se.m_windRunStaminaModifier));
            if (sb.Length == 0)
                return;
            // The new lines go in front of the duration, so the duration stays at the bottom;
            // without a duration they are appended after a line break.
            int end = __result.IndexOf("$se_ttl:", StringComparison.Ordinal);
            if (end >= 0) __result = __result.Insert(end, sb.ToString());
            else
            {
                if (__result.Length > 0 && !__result.EndsWith("\n")) __result += "\n";
                __result += sb.ToString();
            }
        }

        static void Line(StringBuilder sb, string label, string value)
        {
            sb.Append(label).Append(": <color=orange>").Append(value).Append("</color>\n");
        }

        static string Percent(float fraction)
        {
            // Example: 0.1 → "+10%" and −0.25 → "-25%", with at most one decimal; the invariant
            // culture always uses a dot as the decimal point.
            return (fraction * 100.0f).ToString("+0.#;-0.#", CultureInfo.InvariantCulture) + "%";
        }

        static string Number(float value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        static string SkillName(Skills.SkillType skill)
        {
            // Localizes "$skill_" followed by the lower-cased enum name.
            return Localization.instance.Localize("$skill_" + skill.ToString().ToLowerInvariant());
        }
    }
}
