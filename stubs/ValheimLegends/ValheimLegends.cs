// Stand-in for the Valheim Legends mod: the plug-in and its abilities on the HUD. The ability bar
// is made from its prefab "AbilityBar" under the HUD's root ("AbilityBar(Clone)") once the HUD
// exists; it holds one element per ability ("Ability1".."Ability3", listed in abilitiesStatus),
// each with its "Icon", its "Cooldown" overlay (shown while cooling down), its "TimeText" (the key
// when ready, else the seconds left) and its "Name". An ability's key (config section
// "Keybindings") casts it when ready, which starts its cooldown; the stand-in's abilities do nothing
// else.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimLegends
{
    [BepInPlugin("ValheimLegends", "Valheim Legends", "1.0.0")]
    public class ValheimLegends : BaseUnityPlugin
    {
        private static readonly float[] Cooldowns = { 10f, 20f, 40f };

        /// <summary>The ability elements on the HUD; null before it exists.</summary>
        public static List<RectTransform> abilitiesStatus;

        private static ConfigEntry<KeyboardShortcut>[] s_keys;
        private static readonly float[] s_readyAt = new float[3];
        private static Hud s_hud;
        private static RectTransform s_bar;

        private void Awake()
        {
            s_keys = new[]
            {
                Config.Bind("Keybindings", "Ability 1", new KeyboardShortcut(KeyCode.R), "Casts the first ability."),
                Config.Bind("Keybindings", "Ability 2", new KeyboardShortcut(KeyCode.F), "Casts the second ability."),
                Config.Bind("Keybindings", "Ability 3", new KeyboardShortcut(KeyCode.G), "Casts the third ability."),
            };
        }

        private void Update()
        {
            Hud hud = Hud.instance;
            if (hud == null || Player.m_localPlayer == null)
            {
                return;
            }
            if (s_hud != hud || s_bar == null)
            {
                Build(hud);
            }
            for (int i = 0; i < s_keys.Length; i++)
            {
                KeyboardShortcut key = s_keys[i].Value;
                bool pressed = key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey);
                foreach (KeyCode modifier in key.Modifiers)
                {
                    pressed &= ZInput.GetKey(modifier);
                }
                if (pressed && Time.time >= s_readyAt[i])
                {
                    s_readyAt[i] = Time.time + Cooldowns[i];
                }
                float left = s_readyAt[i] - Time.time;
                Transform element = abilitiesStatus[i];
                element.Find("Cooldown").GetComponent<Image>().enabled = left > 0f;
                element.Find("TimeText").GetComponent<TMP_Text>().text = left > 0f ? System.Math.Ceiling(left).ToString() : key.ToString();
            }
        }

        // The bar's prefab is kept with the game's prefabs of this world; the HUD gets a copy.
        private static void Build(Hud hud)
        {
            s_hud = hud;
            var centre = new Vector2(0.5f, 0.5f);
            RectTransform prefab = Rect("AbilityBar", StandInGame.Prefabs, new Vector2(0.5f, 0f), new Vector2(0f, 120f), new Vector2(200f, 64f));
            for (int i = 0; i < s_keys.Length; i++)
            {
                RectTransform element = Rect("Ability" + (i + 1), prefab, centre, new Vector2((i - 1) * 66f, 0f), new Vector2(56f, 56f));
                Rect("Icon", element, centre, Vector2.zero, new Vector2(48f, 48f)).gameObject.AddComponent<Image>();
                Image cooldown = Rect("Cooldown", element, centre, Vector2.zero, new Vector2(48f, 48f)).gameObject.AddComponent<Image>();
                cooldown.color = new Color(0f, 0f, 0f, 0.6f);
                Rect("TimeText", element, centre, Vector2.zero, new Vector2(48f, 20f)).gameObject.AddComponent<TextMeshProUGUI>().fontSize = 16f;
                TMP_Text name = Rect("Name", element, new Vector2(0.5f, 0f), new Vector2(0f, -18f), new Vector2(80f, 16f)).gameObject.AddComponent<TextMeshProUGUI>();
                name.fontSize = 12f;
                name.text = "Ability " + (i + 1);
            }
            s_bar = Object.Instantiate(prefab, hud.m_rootObject.transform, false);
            abilitiesStatus = new List<RectTransform>();
            foreach (Transform element in s_bar)
            {
                abilitiesStatus.Add((RectTransform)element);
            }
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }
    }
}
