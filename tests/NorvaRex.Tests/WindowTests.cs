using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorvaRex.Tests
{
    /// <summary>The tooltip and window jobs: Effect Details, Skill XP, Sell To Haldor, Lighter Inventory.</summary>
    public class WindowTests
    {
        private static Inventory Bag => Player.m_localPlayer.GetInventory();

        // A setting of the module's "General" section.
        private static void Set(string module, string key, object value) => Loader.Setting(module + " - General", key).BoxedValue = value;

        // The tip a player sees resting the pointer on the element, localized.
        private static string Tip(Component element)
        {
            element.GetComponent<UITooltip>().Hover();
            return StandInGame.Canvas.transform.Find("Tooltip(Clone)/Text").GetComponent<TMP_Text>().text;
        }

        private static InventoryGui OpenInventory()
        {
            ZInput.PressKey(KeyCode.Tab);
            StandIn.Frames(2);
            return InventoryGui.instance;
        }

        // Puts a stack at that slot of the player's inventory (row 0 is the hotbar, row 4 an extra slot).
        private static void Put(string name, int stack, int x, int y)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            item.m_gridPos = new Vector2i(x, y);
            Bag.m_inventory.Add(item);
            Bag.Changed();
        }

        // ----- Effect Details -----

        // The player drinks a mead from Equipment Slots' quick slot 1 (key Z); the tip of its HUD icon.
        private static string EffectTip(SE_Stats effect)
        {
            effect.name = "TestMead";
            var mead = new ItemDrop.ItemData { m_gridPos = new Vector2i(0, 4) };
            mead.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            mead.m_shared.m_consumeStatusEffect = effect;
            Bag.m_inventory.Add(mead);
            ZInput.PressKey(KeyCode.Z);
            StandIn.Frames(2);
            return Tip(Hud.instance.m_statusEffects.Single());
        }

        [Fact]
        public void EffectDetailsShowsAMeadsHiddenValuesBeforeItsDurationInMinutes()
        {
            Loader.Start();

            string tip = EffectTip(new SE_Stats { m_tooltip = "Strong", m_ttl = 300f, m_modifyAttackSkill = Skills.SkillType.All, m_damageModifier = 1.1f, m_tickInterval = 2f, m_healthPerTick = 5f });

            Assert.Equal("Strong\nAll damage: <color=orange>+10%</color>\nHealth every 2s: <color=orange>+5</color>\n"
                + "$se_ttl: <color=orange>300 (5:00)</color>\n", tip);
        }

        [Fact]
        public void EffectDetailsShowsEachHiddenValueOnlyWhenItChangesSomething()
        {
            Loader.Start();
            Localization.instance.AddWord("skill_swords", "Swords");
            Localization.instance.AddWord("skill_bows", "Bows");

            // Without a duration line the values close the tip; damage per tick is positive.
            Assert.Equal("Swords damage: <color=orange>-25%</color>\nBows XP: <color=orange>+25%</color>\n"
                + "Damage every 1.5s: <color=orange>3</color>\nStamina drain: <color=orange>2.5/s</color>\n"
                + "Speed with the wind: <color=orange>+20%</color>\nRun stamina with the wind: <color=orange>-30%</color>\n",
                EffectTip(new SE_Stats
                {
                    m_modifyAttackSkill = Skills.SkillType.Swords, m_damageModifier = 0.75f,
                    m_raiseSkill = Skills.SkillType.Bows, m_raiseSkillModifier = 0.25f,
                    m_tickInterval = 1.5f, m_healthPerTick = -3f, m_staminaDrainPerSec = 2.5f,
                    m_windMovementModifier = 0.2f, m_windRunStaminaModifier = -0.3f,
                }));

            // A damage modifier of 1 or a tick without an interval changes nothing: no line.
            Loader.Start();
            Assert.Equal("Calm\nAll skills XP: <color=orange>+50%</color>\n", EffectTip(new SE_Stats
            {
                m_tooltip = "Calm", m_modifyAttackSkill = Skills.SkillType.All, m_damageModifier = 1f,
                m_raiseSkill = Skills.SkillType.All, m_raiseSkillModifier = 0.5f, m_healthPerTick = 5f,
            }));
        }

        [Theory]
        [InlineData(59f, true, true, "59")]
        [InlineData(3900f, true, true, "3900 (1:05:00)")]
        [InlineData(600f, false, false, "600")]
        public void EffectDetailsDurationAndValuesFollowTheirSettings(float ttl, bool minutes, bool hidden, string shown)
        {
            Loader.Start();
            Set("Effect Details", "Duration in minutes", minutes);
            Set("Effect Details", "Show hidden values", hidden);

            // An XP bonus for no skill shows nothing.
            string tip = EffectTip(new SE_Stats { m_tooltip = "Calm", m_ttl = ttl, m_modifyAttackSkill = Skills.SkillType.All, m_damageModifier = 1.1f, m_raiseSkillModifier = 0.5f });

            Assert.Equal("Calm\n" + (hidden ? "All damage: <color=orange>+10%</color>\n" : "") + "$se_ttl: <color=orange>" + shown + "</color>\n", tip);
        }

        // A club in the bag: the tip of its slot in the inventory window.
        private static string WeaponTip(float blunt, float fire)
        {
            StandInGame.Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon).m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_blunt = blunt, m_fire = fire };
            Put("Club", 1, 0, 1);
            return Tip(OpenInventory().m_playerGrid.m_elements[8]);
        }

        [Fact]
        public void EffectDetailsAddsTheDamageTotalUnderAWeaponsDamageLines()
        {
            Loader.Start();

            Assert.EndsWith("$inventory_blunt: <color=orange>38</color> <color=yellow>(25-50)</color>\n"
                + "$inventory_fire: <color=orange>15</color> <color=yellow>(10-20)</color>\n"
                + "Total: <color=orange>53</color> <color=yellow>(35-70)</color>", WeaponTip(100f, 40f));
        }

        [Fact]
        public void EffectDetailsLeavesOneDamageTypeAndASwitchedOffTotalAlone()
        {
            Loader.Start();
            Assert.DoesNotContain("Total", WeaponTip(100f, 0f));

            Loader.Start();
            Set("Effect Details", "Damage total", false);
            Assert.DoesNotContain("Total", WeaponTip(100f, 40f));
        }

        // ----- Skill XP -----

        // A player with this skill (its level and the XP gathered in it) opens the Skills window
        // from the inventory: the skill's row.
        private static GameObject SkillRow(Skills.SkillType type, float level, float xp)
        {
            Player.m_localPlayer.GetSkills().RaiseSkill(type, 0f);
            Skills.Skill skill = Player.m_localPlayer.GetSkills().GetSkillList().Single();
            skill.m_level = level;
            skill.m_accumulator = xp;
            OpenInventory().m_player.Find("Skills").GetComponent<Button>().Press();
            return InventoryGui.instance.m_skillsDialog.m_elements.Single();
        }

        private static string LevelText(GameObject row) => row.transform.Find("leveltext").GetComponent<TMP_Text>().text;

        [Fact]
        public void SkillXpShowsTheXpTowardsTheNextLevelInTheSkillsWindow()
        {
            Loader.Start();

            GameObject row = SkillRow(Skills.SkillType.Swords, 24f, 12f);

            Assert.Equal("24  <size=70%><color=#FFFFFFB3>12/63</color></size>", LevelText(row));
            Assert.Equal("$skill_swords_description\n\n<color=yellow>XP to level 25: 12 / 63 (19%)</color>", Tip(row.transform));
        }

        [Theory]
        [InlineData(SkillXp.Plugin.Style.Percent, true, 24f, 12f, "19%", "XP to level 25: 12 / 63 (19%)")]
        [InlineData(SkillXp.Plugin.Style.AmountAndPercent, false, 24f, 12.3f, "12/63 (20%)", null)]
        [InlineData(SkillXp.Plugin.Style.Amount, true, 0f, 0.55f, "0.6/1", "XP to level 1: 0.6 / 1 (55%)")]
        [InlineData(SkillXp.Plugin.Style.Percent, true, 100f, 0f, "max", "Maximum level reached.")]
        public void SkillXpFollowsItsSettingsAndShowsMaxAtLevel100(SkillXp.Plugin.Style style, bool tooltip, float level, float xp, string text, string detail)
        {
            Loader.Start();
            Set("Skill XP", "Show", style);
            Set("Skill XP", "Details in tooltip", tooltip);

            GameObject row = SkillRow(Skills.SkillType.Bows, level, xp);

            Assert.Equal(level + "  <size=70%><color=#FFFFFFB3>" + text + "</color></size>", LevelText(row));
            Assert.Equal("$skill_bows_description" + (detail != null ? "\n\n<color=yellow>" + detail + "</color>" : ""), Tip(row.transform));
        }

        // ----- Sell To Haldor -----

        private static readonly ItemDrop.ItemData.ItemType Material = ItemDrop.ItemData.ItemType.Material;
        private static readonly ItemDrop.ItemData.ItemType Food = ItemDrop.ItemData.ItemType.Consumable;

        // The items Haldor's tests sell, and a feast of 10 servings of 30 + 30 + 10 points.
        private static void SaleItems()
        {
            StandInGame.Item("Amber", ItemDrop.ItemData.ItemType.Misc, 20, 5);
            StandInGame.Item("DeerHide", Material, 50);
            StandInGame.Item("WolfPelt", Material, 50);
            StandInGame.Item("BearPelt", Material, 50);
            StandInGame.Item("QuestHide", Material).m_itemData.m_shared.m_questItem = true;
            StandInGame.Item("CookedMeat", Food, 20, 0, 50f, 15f);
            StandInGame.Item("Berries", Food, 50, 0, 2f);
            ItemDrop table = StandInGame.Item("FeastTable", ItemDrop.ItemData.ItemType.Misc, 1, 0, 30f, 30f, 10f);
            table.gameObject.AddComponent<Feast>();
            StandInGame.Item("Feast", Material).m_itemData.m_shared.m_appendToolTip = table;
        }

        // The player walks up to the trader and presses Use.
        private static StoreGui OpenStore(string trader = "$npc_haldor")
        {
            Localization.instance.AddWord("msg_sold", "Sold $1 for $2 coins");
            StandInGame.Trader(new Vector3(1f, 0f, 0f), trader);
            StandIn.Frame();
            ZInput.PressButton("Use");
            StandIn.Frames(2);
            return StoreGui.instance;
        }

        // The player closes the store and presses Use again.
        private static void Reopen(StoreGui store)
        {
            store.Hide();
            ZInput.PressButton("Use");
            StandIn.Frames(2);
        }

        private static int Coins() => Bag.CountItems("$item_coins");

        private static Toggle Box(StoreGui store, string label) =>
            store.m_sellButton.transform.parent.Find("FentetorSell" + label + "Checkbox").GetComponent<Toggle>();

        [Fact]
        public void SellToHaldorSellsHidesThenFoodFromTheBagOnceOnlyCoinsAreLeft()
        {
            Loader.Start(prefabs: SaleItems);
            Put("CookedMeat", 2, 0, 1);
            Put("Amber", 2, 1, 1);
            Put("DeerHide", 3, 2, 1);
            Put("CookedMeat", 1, 0, 0);
            Put("DeerHide", 1, 0, 4);
            Put("QuestHide", 1, 3, 1);
            StoreGui store = OpenStore();
            TMP_Text said = Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Single().GetComponentInChildren<TMP_Text>(true);

            // The game sells the amber first; then the hides at 2 each, then the meat at 6 each.
            store.m_sellButton.Press();
            Assert.Equal(10, Coins());
            store.m_sellButton.Press();
            Assert.Equal(16, Coins());
            Assert.Equal("Sold 3x$item_deerhide for 6 coins", MessageHud.instance.m_messageText.text);
            Assert.Equal("$npc_haldor_randomsell2", said.text);
            store.m_sellButton.Press();
            Assert.Equal(28, Coins());
            Assert.Equal("Sold 2x$item_cookedmeat for 12 coins", MessageHud.instance.m_messageText.text);

            // The hotbar, the extra slot and the quest item stay, and the button is off.
            Assert.False(store.m_sellButton.interactable);
            Assert.Equal(new[] { "$item_coins", "$item_cookedmeat", "$item_deerhide", "$item_questhide" },
                Bag.GetAllItems().Select(i => i.m_shared.m_name).OrderBy(n => n));
        }

        [Fact]
        public void SellToHaldorPricesHidesByTheListElseOtherHidesAndFoodByWhatItRestores()
        {
            Loader.Start(prefabs: SaleItems);
            // An entry that is not Prefab:coins leaves that hide at the "Other hides" price (3).
            Set("Sell To Haldor", "Hide prices", "DeerHide:4, WolfPelt:x");
            Put("BearPelt", 1, 0, 1);
            Put("Feast", 1, 1, 1);
            Put("Berries", 3, 2, 1);
            Put("WolfPelt", 2, 3, 1);
            Put("DeerHide", 1, 4, 1);
            StoreGui store = OpenStore();

            // Hides first, in bag order; then the first food: the feast's 10 servings, and berries
            // (2 health) at least 1 coin each.
            foreach (int coins in new[] { 3, 6, 4, 70, 3 })
            {
                int before = Coins();
                store.m_sellButton.Press();
                Assert.Equal(coins, Coins() - before);
            }
            Assert.False(store.m_sellButton.interactable);

            // Food price 2: a cooked meat's 65 points give 13 coins.
            Set("Sell To Haldor", "Food price", 2f);
            Put("CookedMeat", 1, 0, 2);
            Reopen(store);
            store.m_sellButton.Press();
            Assert.Equal(99, Coins());
        }

        [Fact]
        public void SellToHaldorsBoxesAndSettingsSwitchEachOtherAndOtherTradersAreLeftAlone()
        {
            Loader.Start(prefabs: SaleItems);
            Put("CookedMeat", 1, 0, 1);
            Put("DeerHide", 1, 1, 1);
            StoreGui store = OpenStore();
            Toggle food = Box(store, "Food"), hides = Box(store, "Hides");
            Assert.True(food.isOn && hides.isOn);

            // The player unticks Hides: the hide stays, the food is sold, and then nothing is left.
            hides.isOn = false;
            Assert.False((bool)Loader.Setting("Sell To Haldor - General", "Sell hides").BoxedValue);
            store.m_sellButton.Press();
            Assert.Equal(6, Coins());
            Put("CookedMeat", 1, 0, 1);
            Set("Sell To Haldor", "Sell food", false);
            Assert.False(food.isOn);
            Reopen(store);
            Assert.False(store.m_sellButton.interactable);
            // Ticking Food again with the window open turns the button on at the next frame.
            food.isOn = true;
            StandIn.Frame();
            Assert.True(store.m_sellButton.interactable);

            // At another trader the boxes are hidden and hides and food do not sell.
            Set("Sell To Haldor", "Sell hides", true);
            store.Hide();
            Object.Destroy(Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Single().gameObject);
            store = OpenStore("$npc_hildir");
            Assert.False(food.gameObject.activeSelf);
            Assert.False(store.m_sellButton.interactable);
        }

        // ----- Lighter Inventory -----

        [Fact]
        public void LighterInventoryRedrawsTheGridAtOnceOnAChangeElseAfterTheInterval()
        {
            Loader.Start(prefabs: () => StandInGame.Item("Wood", Material, 50));
            Put("Wood", 5, 0, 1);
            ItemDrop.ItemData wood = Bag.GetItemAt(0, 1);
            InventoryElement slot = OpenInventory().m_playerGrid.m_elements[8];

            // A change the inventory is not told of shows within 100 ms; one it is told of, at once.
            wood.m_stack = 6;
            StandIn.Frame();
            Assert.Equal("5/50", slot.m_amount.text);
            StandIn.Frames(5);
            Assert.Equal("6/50", slot.m_amount.text);
            wood.m_stack = 7;
            Bag.AddItem("Wood", 1, 1, 0, 0L, "", false, false);
            StandIn.Frame();
            Assert.Equal("8/50", slot.m_amount.text);
            // Picking the wood up fades it at once.
            slot.GetComponent<UIInputHandler>().Click(0);
            StandIn.Frame();
            Assert.Equal(0.5f, slot.m_icon.color.a);

            // With a gamepad, and with an interval of 0, every frame draws.
            ZInput.SetGamepadActive(true);
            wood.m_stack = 9;
            StandIn.Frame();
            Assert.Equal("9/50", slot.m_amount.text);
            ZInput.SetGamepadActive(false);
            Set("Lighter Inventory", "Redraw at least every (ms)", 0);
            wood.m_stack = 10;
            StandIn.Frame();
            Assert.Equal("10/50", slot.m_amount.text);
        }

        // Wood, and 30 things made by hand of 5 wood each.
        private static void Recipes()
        {
            ItemDrop wood = StandInGame.Item("Wood", Material, 50);
            for (int i = 0; i < 30; i++)
            {
                var recipe = new Recipe { m_item = StandInGame.Item("Thing" + i, Material, 50) };
                recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 5 } };
                ObjectDB.instance.m_recipes.Add(recipe);
            }
        }

        [Fact]
        public void LighterInventoryDrawsTheRecipePanelWhenDueAndOnlyTheRowsInView()
        {
            Loader.Start(prefabs: Recipes);
            Put("Wood", 3, 0, 1);
            InventoryGui gui = OpenInventory();
            GameObject[] rows = gui.m_availableRecipes.Select(p => p.InterfaceElement).ToArray();
            Assert.EndsWith("$item_wood: 3/5", gui.m_recipeDecription.text);
            Assert.Equal(19, rows.Count(r => r.activeSelf));

            // The unchanged list is not rebuilt; an untold change shows after 100 ms, another recipe at once.
            TMP_Text first = rows[0].GetComponentInChildren<TMP_Text>();
            first.text = "kept";
            Bag.GetItemAt(0, 1).m_stack = 4;
            StandIn.Frame();
            Assert.EndsWith("$item_wood: 3/5", gui.m_recipeDecription.text);
            Assert.Equal("kept", first.text);
            StandIn.Frames(5);
            Assert.EndsWith("$item_wood: 4/5", gui.m_recipeDecription.text);
            rows[1].GetComponent<Button>().Press();
            StandIn.Frame();
            Assert.Equal("$item_thing1", gui.m_recipeName.text);

            // The craft timer runs every frame: the thing is made after 1 s.
            Bag.AddItem("Wood", 1, 1, 0, 0L, "", false, false);
            StandIn.Frame();
            gui.m_craftButton.Press();
            StandIn.Frames(52);
            Assert.Equal(1, Bag.CountItems("$item_thing1"));

            // Scrolled to the bottom, the top rows go; closed and switched off, all rows are back.
            gui.m_recipeListRoot.parent.parent.GetComponent<ScrollRect>().verticalNormalizedPosition = 0f;
            Assert.Equal(Enumerable.Range(12, 18), Enumerable.Range(0, 30).Where(i => rows[i].activeSelf));
            ZInput.PressKey(KeyCode.Tab);
            StandIn.Frames(2);
            Loader.Setting("Modules", "Lighter Inventory").BoxedValue = false;
            StandIn.Frame();
            Assert.All(rows, r => Assert.True(r.activeSelf));
        }

        [Fact]
        public void LighterInventoryDrawsEquipmentSlotsPanelWhenDueAndItsPreviewWithIt()
        {
            Loader.Start(prefabs: () => StandInGame.Item("Helmet", ItemDrop.ItemData.ItemType.Helmet));
            Put("Helmet", 1, 0, 4);
            InventoryGui gui = OpenInventory();
            Transform panel = gui.m_player.Find("EquipmentSlots");
            TMP_Text preview = panel.Find("Preview").GetComponent<TMP_Text>();
            Image worn = panel.Find("Helmet").GetComponent<InventoryElement>().m_equiped;

            // Worn with quick slot 1's key: the panel and the preview show it after the interval.
            ZInput.PressKey(KeyCode.Z);
            StandIn.Frames(2);
            Assert.False(worn.enabled);
            Assert.Equal("", preview.text);
            StandIn.Frames(5);
            Assert.True(worn.enabled);
            Assert.Equal("$item_helmet", preview.text);

            // On the info tab the preview is drawn every frame.
            panel.Find("InfoTab").GetComponent<Button>().Press();
            ZInput.PressKey(KeyCode.Z);
            StandIn.Frames(2);
            Assert.Equal("", preview.text);
            panel.Find("InfoTab").GetComponent<Button>().Press();
        }
    }
}
