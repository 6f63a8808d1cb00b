/*
 * Adds XP-to-next-level text to each row of the Skills window and, if enabled, to the row's
 * tooltip. Awake binds the two settings and applies the patches. The Setup postfix runs after the
 * game has filled the dialog and pairs the player's skill list with the dialog's rows by index. It
 * then rewrites each row's level text and tooltip from the skill's accumulator and its next-level
 * requirement, which NextLevelXp fetches.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SkillXp
{
  /* Skill XP
   *
   * The Skills window shows after each skill's level its XP towards the
   * next level, as an amount, a percentage or both, and the skill's
   * tooltip can show the XP in full. */
  public class Plugin : FentetorModule
  {
    public enum Style { Amount, Percent, AmountAndPercent }

    static readonly AccessTools.FieldRef<SkillsDialog, List<GameObject>> Elements =
        AccessTools.FieldRefAccess<SkillsDialog, List<GameObject>>("m_elements");

    static ConfigEntry<Style> _style;
    static ConfigEntry<bool> _tooltip;

    void Awake()
    {
      _style = Config.Bind("General", "Show", Style.Amount,
          "What appears after the level in the Skills window. Amount: XP you have / "
          + "XP the next level needs, e.g. \"24  12/63\". Percent: how far you are to "
          + "the next level, e.g. \"24  19%\". AmountAndPercent: both.");
      _tooltip = Config.Bind("General", "Details in tooltip", true,
          "Hovering a skill also shows its XP in full, e.g. "
          + "\"XP to level 25: 12.3 / 63 (19%)\".");
      PatchModule(typeof(Plugin));
    }

    [HarmonyPostfix, HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
    static void Setup(SkillsDialog __instance, Player player)
    {
      if (player == null)
        return;
      List<Skills.Skill> skills = player.GetSkills().GetSkillList();
      List<GameObject> rows = Elements(__instance);
      // Rows and skills are paired by index, and the smaller count keeps either list from being
      // read past its end.
      int count = Math.Min(skills.Count, rows.Count);
      for (int i = 0; i < count; i++)
      {
        Skills.Skill skill = skills[i];
        GameObject row = rows[i];
        int level = Mathf.FloorToInt(skill.m_level);
        bool max = skill.m_level >= 100f;
        // m_accumulator is progress WITHIN the current level.
        float have = skill.m_accumulator;
        float need = max ? 0f : NextLevelXp(skill);
        // At max level need is zero, so the share is 0% instead of a division by zero, and Clamp01
        // caps it at 100%. Example: 12 of 63 XP gives 19%.
        float percent = need > 0f ? Mathf.Clamp01(have / need) * 100f : 0f;

        var levelText = Utils.FindChild(row.transform, "leveltext")?.GetComponent<TMP_Text>();
        if (levelText != null)
        {
          string tail = max ? "max"
              : _style.Value == Style.Percent ? $"{percent:0}%"
              : _style.Value == Style.AmountAndPercent ? $"{Amount(have, need)} ({percent:0}%)"
              : Amount(have, need);
          levelText.text = $"{level}  <size=70%><color=#FFFFFFB3>{tail}</color></size>";
        }

        if (_tooltip.Value)
        {
          var tooltip = row.GetComponentInChildren<UITooltip>();
          if (tooltip == null)
            continue;
          string detail = max ? "Maximum level reached."
              : $"XP to level {level + 1}: {have:0.#} / {need:0.#} ({percent:0}%)";
          // The tooltip is rebuilt from the skill's description on each call, so repeated Setup
          // calls don't pile up detail lines.
          tooltip.m_text = skill.m_info.m_description + "\n\n<color=yellow>" + detail + "</color>";
        }
      }
    }

    static string Amount(float have, float need)
    {
      // Needs under 10 keep one decimal, as in "3.4/7.5". Otherwise have is floored and need
      // rounded, so 12.7 of 63.2 shows as "12/63".
      return need < 10f ? $"{have:0.#}/{need:0.#}" : $"{Mathf.FloorToInt(have)}/{Mathf.RoundToInt(need)}";
    }

    /// <summary>
    /// Looked up by name and bound once as a delegate, so later calls skip reflection.
    /// </summary>
    static readonly Func<Skills.Skill, float> NextLevelXp =
        AccessTools.MethodDelegate<Func<Skills.Skill, float>>(
            AccessTools.Method(typeof(Skills.Skill), "GetNextLevelRequirement"));
  }
}
