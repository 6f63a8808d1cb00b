using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using CDEV.EquipmentSlots;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorvaRex.Tests
{
    /// <summary>The HUD jobs: HUD Grid and Compact Status Effects, on the 1920 x 1080 overlay canvas.</summary>
    public class HudTests
    {
        // HUD Grid finds the companions' types once, at its first layout in this process. In the game
        // a missing mod's assembly is absent; here a left-out one is only not started, so its types
        // are loaded up front to keep that first layout from depending on which test runs first.
        [ModuleInitializer]
        internal static void LoadCompanions()
        {
            RuntimeHelpers.RunClassConstructor(typeof(QuickBar).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(ValheimLegends.ValheimLegends).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(BetterArchery.QuiverHud).TypeHandle);
        }

        // The stand-in HUD at scale 1: food squares 40 px at y 40, 88 and 136 (8 px apart), food0's
        // right edge 12 px left of the health border (92..122), so the grid starts at 122 + 12.
        private const float Left = 134f, Food = 40f, FoodGap = 8f;
        private static readonly float[] FoodRows = { 40f, 88f, 136f };

        private static Rect OnScreen(Transform t)
        {
            var c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        private static void Same(Rect expected, Rect actual)
        {
            Assert.Equal(expected.x, actual.x, 2);
            Assert.Equal(expected.y, actual.y, 2);
            Assert.Equal(expected.width, actual.width, 2);
            Assert.Equal(expected.height, actual.height, 2);
        }

        private static Transform[] QuickSlots() => QuickBar.Widgets.Select(w => (Transform)w.Root).ToArray();
        private static Transform[] Abilities() => ValheimLegends.ValheimLegends.abilitiesStatus.Cast<Transform>().ToArray();
        private static Transform QuiverBar() => Hud.instance.m_healthPanel.Find("QuiverHotkeyBar");
        private static Transform[] QuiverSlots() => QuiverBar().Find("Slots").Cast<Transform>().ToArray();
        private static Transform AbilityBar() => Hud.instance.m_rootObject.transform.Find("AbilityBar(Clone)");
        private static string Text(Transform t, string child) => t.Find(child).GetComponent<TMP_Text>().text;
        private static void Bind(string mod, string key, KeyboardShortcut value) =>
            BepInEx.Bootstrap.Chainloader.PluginInfos[mod].Instance.Config.First(pair => pair.Key.Key == key).Value.BoxedValue = value;

        // A quick slot or ability: its dark slot fills the cell, its icon 80% of it, centred.
        private static void InCell(Transform element, Rect cell)
        {
            Same(cell, OnScreen(element.Find("FentetorHudGridSlot")));
            Rect icon = OnScreen(element.Find("Icon"));
            Assert.Equal(cell.width * 0.8f, icon.width, 2);
            Assert.Equal(cell.center.x, icon.center.x, 2);
            Assert.Equal(cell.center.y, icon.center.y, 2);
        }

        private static Rect Cell(float left, float y, float size, float gap, int column) =>
            new Rect(left + column * (size + gap), y, size, size);

        // Lays the rows bottom-up; each a list of elements, null for the quiver's slots, which fill their cells.
        private static void Rows(float left, float[] rows, float size, float gap, params Transform[][] elements)
        {
            for (int r = 0; r < elements.Length; r++)
            {
                for (int i = 0; i < elements[r].Length; i++)
                {
                    Rect cell = Cell(left, rows[r], size, gap, i);
                    if (elements[r][i].Find("FentetorHudGridSlot") != null)
                        InCell(elements[r][i], cell);
                    else
                        Same(cell, OnScreen(elements[r][i]));
                }
            }
        }

        private static void Put(string prefab, int stack, int x, int y)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            item.m_gridPos = new Vector2i(x, y);
            Player.m_localPlayer.GetInventory().m_inventory.Add(item);
        }

        private static void Items()
        {
            StandInGame.Item("MeadHealth", ItemDrop.ItemData.ItemType.Consumable, 10);
            StandInGame.Item("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, 100);
        }

        [Fact]
        public void TheGridPutsEachModsElementsInARowOnFoodsRowsWithLegendsBarOnTop()
        {
            Loader.Start();
            StandIn.Frames(2);

            Rows(Left, FoodRows, Food, FoodGap, QuickSlots(), Abilities(), QuiverSlots());
            Assert.Equal(new Vector2(Left, FoodRows[2] + Food + FoodGap), OnScreen(AbilityBar()).min);
        }

        [Fact]
        public void QuickSlotsAndAbilitiesGetASlotKeyAndCountAndTheQuiverShortTexts()
        {
            Loader.Start(prefabs: Items);
            int height = Player.m_localPlayer.GetInventory().GetHeight();
            Put("MeadHealth", 5, 0, height);
            Put("ArrowWood", 20, 0, height + 1);
            ZInput.PressKey(KeyCode.R);
            StandIn.Frames(2);

            Transform quick = QuickSlots()[0];
            Rect cell = OnScreen(quick.Find("FentetorHudGridSlot"));
            Image slot = quick.Find("FentetorHudGridSlot").GetComponent<Image>();
            Assert.Equal(new Color(0f, 0f, 0f, 0.55f), slot.color);
            Assert.Same(slot.transform, quick.Cast<Transform>().First());
            Assert.False(quick.Find("Bkg").GetComponent<Image>().enabled);
            Assert.False(quick.Find("Name").GetComponent<TMP_Text>().enabled);
            Assert.False(quick.Find("TimeText").GetComponent<TMP_Text>().enabled);
            // The key on top, the count at the bottom.
            Assert.Equal("Z", Text(quick, "FentetorHudGridKey"));
            Assert.Equal(cell.yMax, OnScreen(quick.Find("FentetorHudGridKey")).yMax, 2);
            Assert.Equal("5", Text(quick, "FentetorHudGridCount"));
            Assert.Equal(cell.yMin + 1f, OnScreen(quick.Find("FentetorHudGridCount")).yMin, 2);
            // An empty quick slot shows no count; a key with a modifier stays as the mod writes it.
            Assert.False(QuickSlots()[1].Find("FentetorHudGridCount").gameObject.activeSelf);
            Bind("cdev.equipmentslots", "Quick slot 2", new KeyboardShortcut(KeyCode.Alpha1, KeyCode.LeftShift));
            Bind("ValheimLegends", "Ability 2", new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt));
            StandIn.Frame();
            Assert.Equal("Alpha1 + LeftShift", Text(QuickSlots()[1], "FentetorHudGridKey"));
            Assert.Equal("F + LeftAlt", Text(Abilities()[1], "FentetorHudGridKey"));

            // An ability's key is its time text: the seconds left while it cools down; it has no count.
            Transform ability = Abilities()[0];
            Assert.Equal("10", Text(ability, "FentetorHudGridKey"));
            Assert.False(ability.Find("Name").GetComponent<TMP_Text>().enabled);
            Assert.Null(ability.Find("FentetorHudGridCount"));

            // The quiver's slot keeps its own texts, shortened.
            Transform quiver = QuiverSlots()[0];
            Assert.Equal("Shift1", Text(quiver, "binding"));
            Assert.Equal("20", Text(quiver, "amount"));
            Assert.Null(quiver.Find("FentetorHudGridSlot"));
        }

        public static IEnumerable<object[]> MissingOrHidden() => new[]
        {
            new object[] { "EquipmentSlots", false },
            new object[] { "ValheimLegends", false },
            new object[] { "BetterArchery", false },
            new object[] { "EquipmentSlots", true },
            new object[] { "ValheimLegends", true },
            new object[] { "BetterArchery", true },
        };

        [Theory]
        [MemberData(nameof(MissingOrHidden))]
        public void AMissingOrHiddenModLeavesNoRow(string mod, bool hidden)
        {
            Loader.Start(leftOut: hidden ? null : new[] { mod });
            if (hidden)
            {
                Transform bar = mod == "EquipmentSlots" ? QuickSlots()[0].parent : mod == "ValheimLegends" ? AbilityBar() : QuiverBar();
                bar.gameObject.SetActive(false);
            }
            StandIn.Frames(2);

            var rows = new List<Transform[]>();
            if (mod != "EquipmentSlots")
                rows.Add(QuickSlots());
            if (mod != "ValheimLegends")
                rows.Add(Abilities());
            if (mod != "BetterArchery")
                rows.Add(QuiverSlots());
            Rows(Left, FoodRows, Food, FoodGap, rows.ToArray());
            if (mod != "ValheimLegends")
                Assert.Equal(new Vector2(Left, FoodRows[1] + Food + FoodGap), OnScreen(AbilityBar()).min);
        }

        [Fact]
        public void UseSlotSizeStandsTheGridOnTheHealthPanelAtTheHudsScaleAndTheGamepadHintStaysUncovered()
        {
            // The HUD is scaled before the grid first measures it.
            Loader.Start("[Modules]\nHUD Grid = false\n[HUD Grid - General]\nUse slot size = true\nSlot size = 40\n");
            StandInGame.Canvas.scaleFactor = 1.5f;
            Loader.Setting("Modules", "HUD Grid").BoxedValue = true;
            StandIn.Frames(2);

            // 40 px at scale 1.5 is 60 px, 6 px apart, from 12 px right of the health panel (x 60..360, y from 60).
            Rect health = OnScreen(Hud.instance.m_healthPanel);
            Assert.Equal(360f, health.xMax, 2);
            float[] rows = { 60f, 126f, 192f };
            Rows(372f, rows, 60f, 6f, QuickSlots(), Abilities(), QuiverSlots());
            Assert.Equal(new Vector2(372f, 258f), OnScreen(AbilityBar()).min);

            // With a gamepad the hint (x up to 555) shows, and the grid starts 6 px right of it.
            ZInput.SetGamepadActive(true);
            StandIn.Frames(2);
            Assert.Equal(555f, OnScreen(Hud.instance.m_gpRoot).xMax, 2);
            Rows(561f, rows, 60f, 6f, QuickSlots(), Abilities(), QuiverSlots());

            // Back on food's rows right away; the hint still uncovered, food's gap right of it.
            Loader.Setting("HUD Grid - General", "Use slot size").BoxedValue = false;
            StandIn.Frames(2);
            Rows(555f + 12f, new[] { 60f, 132f, 204f }, 60f, 12f, QuickSlots(), Abilities(), QuiverSlots());

            // The HUD's scale set back to 1 after the layout: the cells follow it, the hint now up to x 370.
            StandInGame.Canvas.scaleFactor = 1f;
            StandIn.Frames(2);
            Rows(370f + FoodGap, FoodRows, Food, FoodGap, QuickSlots(), Abilities(), QuiverSlots());
        }

        [Fact]
        public void SwitchingTheGridOffPutsEveryElementBackAndRemovesItsParts()
        {
            Loader.Start("[Modules]\nHUD Grid = false\n", prefabs: Items);
            int height = Player.m_localPlayer.GetInventory().GetHeight();
            Put("MeadHealth", 5, 1, height);
            Put("ArrowWood", 20, 2, height + 1);
            StandIn.Frame();
            Transform[] elements = QuickSlots().Concat(Abilities()).Concat(QuiverSlots()).Append(AbilityBar()).ToArray();
            string State() => string.Join("\n", elements.Select(e => $"{OnScreen(e)} {e.localScale} " + string.Join(" ",
                e.GetComponentsInChildren<Component>(true).Select(c => $"{c.name}:{(c as Behaviour)?.enabled}:{(c as TMP_Text)?.text}"))));
            string before = State();

            Loader.Setting("Modules", "HUD Grid").BoxedValue = true;
            StandIn.Frames(2);
            Assert.NotEqual(before, State());
            Assert.Equal("Shift3", Text(QuiverSlots()[2], "binding"));

            Loader.Setting("Modules", "HUD Grid").BoxedValue = false;
            StandIn.Frames(2);
            Assert.Equal(before, State());
            Assert.Equal("LeftShift + 3", Text(QuiverSlots()[2], "binding"));
            Assert.Equal("20 / 100", Text(QuiverSlots()[2], "amount"));
        }

        // ---- Compact Status Effects ----

        // The effect list's top right is at (1880, 1040); icon i at (-4 - column * spacing, -row * spacing) from it.
        private const float EffectsRight = 1876f, EffectsTop = 1040f, Spacing = 55f, IconSize = 48f;

        private static StatusEffect Effect(string name, string displayName, float ttl = 0f)
        {
            var effect = new SE_Stats { name = name, m_name = displayName, m_ttl = ttl };
            ObjectDB.instance.m_StatusEffects.Add(effect);
            return effect;
        }

        private static List<RectTransform> Icons() => Hud.instance.m_statusEffects;

        private static void IconAt(int index, int row, int column, float scale, bool name)
        {
            Rect icon = OnScreen(Icons()[index]);
            Assert.Equal(IconSize * scale, icon.width, 2);
            Assert.Equal(EffectsRight - column * Spacing * scale, icon.xMax, 2);
            Assert.Equal(EffectsTop - row * Spacing * scale, icon.yMax, 2);
            Assert.Equal(name, Icons()[index].Find("Name").GetComponent<TMP_Text>().enabled);
            Assert.True(Icons()[index].Find("TimeText").GetComponent<TMP_Text>().enabled);
        }

        [Fact]
        public void EffectIconsAreDrawnAtIconSizeWithTheirSpacingScaledAndNoNames()
        {
            Loader.Start();
            Hud.instance.m_effectsPerRow = 2;
            SEMan seman = Player.m_localPlayer.GetSEMan();
            seman.AddStatusEffect(SEMan.s_statusEffectRested);
            seman.AddStatusEffect(Effect("Warm", "$se_warm_name", 60f));
            seman.AddStatusEffect(Effect("Shelter", "$se_shelter_name"));
            StandIn.Frame();

            // 70% by default: 48 px icons are 33.6 px, 38.5 px apart; the third wraps to the next row.
            IconAt(0, 0, 0, 0.7f, false);
            IconAt(1, 0, 1, 0.7f, false);
            IconAt(2, 1, 0, 0.7f, false);

            Loader.Setting("Compact Status Effects - General", "Icon size (%)").BoxedValue = 50f;
            Loader.Setting("Compact Status Effects - General", "Show names").BoxedValue = true;
            StandIn.Frame();
            IconAt(1, 0, 1, 0.5f, true);
            IconAt(2, 1, 0, 0.5f, true);
        }

        [Fact]
        public void GearEffectsPassivePowersAndAlsoHiddenNamesAreLeftOutEachByItsSetting()
        {
            Loader.Start("[Compact Status Effects - General]\nAlso hide = Shelter, , wet,\n", prefabs: () =>
            {
                ItemDrop cape = StandInGame.Item("CapeFeather", ItemDrop.ItemData.ItemType.Shoulder);
                cape.m_itemData.m_shared.m_equipStatusEffect = Effect("SlowFall", "$se_slowfall_name");
            });
            Localization.instance.AddWord("se_wet_name", "Wet");
            SEMan seman = Player.m_localPlayer.GetSEMan();
            seman.AddStatusEffect(SEMan.s_statusEffectRested);
            seman.AddStatusEffect(Effect("GP_Eikthyr", "$se_eikthyr_name"));
            seman.AddStatusEffect(Effect("GP_Moder", "$se_moder_name", 300f));
            seman.AddStatusEffect(Effect("SE_Soaked", "$se_wet_name", 60f));
            seman.AddStatusEffect(Effect("Shelter", "$se_shelter_name"));
            // The feather cape, put on with Equipment Slots' first quick slot key.
            Put("CapeFeather", 1, 0, Player.m_localPlayer.GetInventory().GetHeight());
            ZInput.PressKey(KeyCode.Z);
            StandIn.Frames(2);
            Assert.Contains("SlowFall", Player.m_localPlayer.m_equipmentStatusEffects.Select(e => e.name));

            string Shown() => string.Join(",", Icons().Select(i => Text(i, "Name")).OrderBy(n => n));
            // A power in use (it has a duration) shows; "Wet" is hidden by its shown name, Shelter by its own.
            Assert.Equal("$se_moder_name,$se_rested_name", Shown());

            Loader.Setting("Compact Status Effects - General", "Hide gear effects").BoxedValue = false;
            StandIn.Frame();
            Assert.Equal("$se_moder_name,$se_rested_name,$se_slowfall_name", Shown());
            Loader.Setting("Compact Status Effects - General", "Hide passive forsaken powers").BoxedValue = false;
            StandIn.Frame();
            Assert.Equal("$se_eikthyr_name,$se_moder_name,$se_rested_name,$se_slowfall_name", Shown());
            Loader.Setting("Compact Status Effects - General", "Also hide").BoxedValue = "wet";
            StandIn.Frame();
            Assert.Equal("$se_eikthyr_name,$se_moder_name,$se_rested_name,$se_shelter_name,$se_slowfall_name", Shown());
        }

        [Fact]
        public void SwitchingCompactStatusEffectsOffGivesTheIconsTheirGameSizeAndNamesBack()
        {
            Loader.Start();
            SEMan seman = Player.m_localPlayer.GetSEMan();
            seman.AddStatusEffect(SEMan.s_statusEffectRested);
            seman.AddStatusEffect(Effect("GP_Eikthyr", "$se_eikthyr_name"));
            StandIn.Frame();
            Assert.Single(Icons());
            IconAt(0, 0, 0, 0.7f, false);

            Loader.Setting("Modules", "Compact Status Effects").BoxedValue = false;
            StandIn.Frame();
            Assert.Equal(2, Icons().Count);
            IconAt(0, 0, 0, 1f, true);
            IconAt(1, 0, 1, 1f, true);
        }
    }
}
