/*
 * Shrinks the status effect icons at the top right of the HUD and leaves chosen effects out of
 * that row. A prefix on Hud.UpdateStatusEffects removes hidden effects from the list handed to it.
 * It uses the equipment effects gathered in Filter and the names parsed by ReadNames. A postfix
 * then lays the game's icons out again at the configured scale. Both patches do nothing unless
 * _running is set; Awake sets it after patching, and OnDestroy clears it before putting the icons
 * back at full size with names shown.
 */
using BepInEx;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CompactStatusEffects
{
    public class Plugin : FentetorModule
    {
        static ConfigEntry<float> _size;
        static ConfigEntry<bool> _names;
        static ConfigEntry<bool> _gear;
        static ConfigEntry<bool> _powers;
        static ConfigEntry<string> _hideNames;

        // always-on passives (Passive Forsaken Powers): named GP_<Name> and without a duration
        const string PowerPrefix = "GP_";

        /// <summary>
        /// Gates both patches; set only once the config and the patches are in place.
        /// </summary>
        static bool _running;

        void Awake()
        {
            _size = Config.Bind("General", "Icon size (%)", 70.0f,
                new ConfigDescription("How big the effect icons top right are (100 = the game's size); "
                + "the row gets tighter with them.",
                new AcceptableValueRange<float>(40.0f, 100.0f)));
            _names = Config.Bind("General", "Show names", false,
                "The effect's name under its icon. Off: only the icon and its timer or counter.");
            _gear = Config.Bind("General", "Hide gear effects", true,
                "Effects that come from what you wear are not shown (feather fall from the "
                + "feather cape, the wisp's light, set bonuses, ...).");
            _powers = Config.Bind("General", "Hide passive forsaken powers", true,
                "Forsaken powers that are always on (Passive Forsaken Powers) are not shown. "
                + "A power you use still shows while it runs.");
            _hideNames = Config.Bind("General", "Also hide", "",
                "More effects to leave out, by name, separated by commas (as shown under the "
                + "icon, e.g. \"Shelter, Wet\").");
            // The name set is rebuilt whenever the setting changes, so edits take effect without a
            // restart.
            _hideNames.SettingChanged += (s, e) => ReadNames();
            ReadNames();

            PatchModule(typeof(Plugin));
            _running = true;
        }

        void OnDestroy()
        {
            // disabling puts the game's row back
            _running = false;
            var hud = Hud.instance;
            if (hud == null)
                return;
            // Each icon gets scale 1 and its name label enabled.
            for (int i = 0; i < hud.m_statusEffects.Count; i++)
                Place(hud, hud.m_statusEffects[i], i, 1.0f, true);
        }

        static HashSet<string> _hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // built per call in Filter - the list is only alive inside this update, never kept
        static readonly HashSet<int> Gear = new HashSet<int>();

        /// <summary>
        /// Example: " Shelter, ,Wet" gives {Shelter, Wet}, compared without case. An empty setting
        /// gives an empty set, and Hidden then returns before checking names.
        /// </summary>
        static void ReadNames()
        {
            _hidden = new HashSet<string>(
                (_hideNames.Value ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        // before the game paints them
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
        [HarmonyPrefix]
        static void Filter(List<StatusEffect> statusEffects)
        {
            if (!_running || statusEffects == null || statusEffects.Count == 0)
                return;
            // Gear is refilled on every call before RemoveAll runs Hidden, which reads it; with
            // the option off or no local player it stays empty.
            Gear.Clear();
            var me = Player.m_localPlayer;
            if (_gear.Value && me != null)
                foreach (var gear in me.m_equipmentStatusEffects)
                    if (gear != null) Gear.Add(gear.NameHash());
            statusEffects.RemoveAll(Hidden);
        }

        static bool Hidden(StatusEffect se)
        {
            if (se == null)
                return false;
            // A passive power has no duration (m_ttl at or below zero) and an internal name
            // starting with the prefix, compared case-sensitively; a power with a running timer is
            // kept.
            if (_powers.Value && se.m_ttl <= 0.0f && se.name.StartsWith(PowerPrefix, StringComparison.Ordinal))
                return true;
            if (_gear.Value && Gear.Contains(se.NameHash()))
                return true;
            if (_hidden.Count == 0)
                return false;
            // A listed name matches either the effect's internal object name or its localized
            // display name.
            return _hidden.Contains(se.name)
                || Localization.instance != null && _hidden.Contains(Localization.instance.Localize(se.m_name));
        }

        // every game update puts the row back, so the layout is re-applied at the end of each update
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
        [HarmonyPostfix]
        static void Shrink(Hud __instance)
        {
            if (!_running)
                return;
            // Example: 70 % gives scale 0.7.
            float scale = _size.Value / 100.0f;
            for (int i = 0; i < __instance.m_statusEffects.Count; i++)
            {
                Place(__instance, __instance.m_statusEffects[i], i, scale, _names.Value);
            }
        }

        // the game's Hud.UpdateStatusEffects arrangement, scaled: icon, spacing, names
        static void Place(Hud hud, RectTransform icon, int index, float scale, bool name)
        {
            if (icon == null)
                return;
            // At least one per row, so the division below never divides by zero. Example: 6 per
            // row and index 8 give row 1, column 2; with spacing 50 and scale 0.7 the step is 35
            // and the icon goes to (−74, −35).
            int per = Mathf.Max(1, hud.m_effectsPerRow);
            int row = index / per, col = index - row * per;
            float step = hud.m_statusEffectSpacing * scale;
            var want = new Vector3(scale, scale, 1.0f);
            // Scale and position are written only when they differ from the wanted values.
            if (icon.localScale != want) icon.localScale = want;
            var position = new Vector2(-4.0f - col * step, -row * step);
            if (icon.anchoredPosition != position) icon.anchoredPosition = position;
            // Inactive children are included. The first label not named TimeText is taken as the
            // name label and the loop stops there, so the timer text keeps showing.
            foreach (var label in icon.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label.name == "TimeText")
                    continue;
                if (label.enabled != name)
                    label.enabled = name;
                break;
            }
        }
    }
}
