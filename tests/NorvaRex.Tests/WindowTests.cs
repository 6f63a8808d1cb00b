using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace NorvaRex.Tests
{
    /// <summary>The tooltip and window jobs: Effect Details, Skill XP, Sell To Haldor, Lighter Inventory.</summary>
    public class WindowTests
    {
        // The tip a player sees resting the pointer on the element, localized.
        private static string Tip(Component element)
        {
            element.GetComponent<UITooltip>().Hover();
            return StandInGame.Canvas.transform.Find("Tooltip(Clone)/Text").GetComponent<TMP_Text>().text;
        }

        // ----- Effect Details -----

        // The player drinks a mead from Equipment Slots' quick slot 1 (key Z); the tip of its HUD icon.
        private static string EffectTip(SE_Stats effect)
        {
            effect.name = "TestMead";
            var mead = new ItemDrop.ItemData { m_gridPos = new Vector2i(0, 4) };
            mead.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            mead.m_shared.m_consumeStatusEffect = effect;
            Player.m_localPlayer.GetInventory().m_inventory.Add(mead);
            ZInput.PressKey(KeyCode.Z);
            StandIn.Frames(2);
            return Tip(Hud.instance.m_statusEffects.Single());
        }

        [Fact]
        public void EffectDetailsShowsAMeadsDamageBonusBeforeItsDurationInMinutes()
        {
            Loader.Start();

            string tip = EffectTip(new SE_Stats { m_tooltip = "Strong", m_ttl = 300f, m_modifyAttackSkill = Skills.SkillType.All, m_damageModifier = 1.1f });

            Assert.Equal("Strong\nAll damage: <color=orange>+10%</color>\n$se_ttl: <color=orange>300 (5:00)</color>\n", tip);
        }

        [Fact]
        public void EffectDetailsShowsEachHiddenValueOnlyWhenItChangesSomething()
        {
            Loader.Start();
            Localization.instance.AddWord("skill_swords", "Swords");
            Localization.instance.AddWord("skill_bows", "Bows");

            string tip = EffectTip(new SE_Stats
            {
                m_modifyAttackSkill = Skills.SkillType.Swords, m_damageModifier = 0.75f,
                m_raiseSkill = Skills.SkillType.Bows, m_raiseSkillModifier = 0.25f,
                m_tickInterval = 1.5f, m_healthPerTick = -3f, m_staminaDrainPerSec = 2.5f,
                m_windMovementModifier = 0.2f, m_windRunStaminaModifier = -0.3f,
            });

            // Without a duration line the values close the tip.
            Assert.Equal("Swords damage: <color=orange>-25%</color>\nBows XP: <color=orange>+25%</color>\n"
                + "Damage every 1.5s: <color=orange>3</color>\nStamina drain: <color=orange>2.5/s</color>\n"
                + "Speed with the wind: <color=orange>+20%</color>\nRun stamina with the wind: <color=orange>-30%</color>\n", tip);

            Loader.Start();
            // A modifier of 1, no interval or no skill changes nothing: no line; healing is "+".
            tip = EffectTip(new SE_Stats
            {
                m_tooltip = "Calm", m_modifyAttackSkill = Skills.SkillType.All, m_damageModifier = 1f,
                m_raiseSkill = Skills.SkillType.None, m_raiseSkillModifier = 0.5f, m_tickInterval = 0f, m_healthPerTick = 5f,
            });
            Assert.Equal("Calm\n", tip);
            Loader.Start();
            tip = EffectTip(new SE_Stats { m_tooltip = "Calm", m_raiseSkill = Skills.SkillType.All, m_raiseSkillModifier = 0.5f, m_tickInterval = 2f, m_healthPerTick = 5f });
            Assert.Equal("Calm\nAll skills XP: <color=orange>+50%</color>\nHealth every 2s: <color=orange>+5</color>\n", tip);
        }

        [Theory]
        [InlineData(59f, true, true, "Calm\nAll damage: <color=orange>+10%</color>\n$se_ttl: <color=orange>59</color>\n")]
        [InlineData(3900f, true, true, "Calm\nAll damage: <color=orange>+10%</color>\n$se_ttl: <color=orange>3900 (1:05:00)</color>\n")]
        [InlineData(600f, false, false, "Calm\n$se_ttl: <color=orange>600</color>\n")]
        public void EffectDetailsDurationAndValuesFollowTheirSettings(float ttl, bool minutes, bool hidden, string expected)
        {
            Loader.Start();
            Loader.Setting("Effect Details - General", "Duration in minutes").BoxedValue = minutes;
            Loader.Setting("Effect Details - General", "Show hidden values").BoxedValue = hidden;

            string tip = EffectTip(new SE_Stats { m_tooltip = "Calm", m_ttl = ttl, m_modifyAttackSkill = Skills.SkillType.All, m_damageModifier = 1.1f });

            Assert.Equal(expected, tip);
        }

        // A weapon in the bag: the tip of its slot in the inventory window.
        private static string WeaponTip(string name, float blunt, float fire)
        {
            ItemDrop club = StandInGame.Item(name, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            club.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_blunt = blunt, m_fire = fire };
            club.m_itemData.m_shared.m_skillType = Skills.SkillType.Clubs;
            ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().AddItem(name, 1, 1, 0, 0L, "", false, false);
            ZInput.PressKey(KeyCode.Tab);
            StandIn.Frames(2);
            return Tip(InventoryGui.instance.m_playerGrid.m_elements.Single(e => e.m_pos.x == item.m_gridPos.x && e.m_pos.y == item.m_gridPos.y));
        }

        [Fact]
        public void EffectDetailsAddsTheDamageTotalUnderAWeaponsDamageLines()
        {
            Loader.Start();

            string tip = WeaponTip("FireClub", 100f, 40f);

            Assert.EndsWith("$inventory_blunt: <color=orange>38</color> <color=yellow>(25-50)</color>\n"
                + "$inventory_fire: <color=orange>15</color> <color=yellow>(10-20)</color>\n"
                + "Total: <color=orange>53</color> <color=yellow>(35-70)</color>", tip);
        }

        [Fact]
        public void EffectDetailsLeavesOneDamageTypeAndASwitchedOffTotalAlone()
        {
            Loader.Start();
            Assert.DoesNotContain("Total", WeaponTip("Club", 100f, 0f));

            Loader.Start();
            Loader.Setting("Effect Details - General", "Damage total").BoxedValue = false;
            Assert.DoesNotContain("Total", WeaponTip("FireClub", 100f, 40f));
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
            ZInput.PressKey(KeyCode.Tab);
            StandIn.Frames(2);
            InventoryGui.instance.m_player.Find("Skills").GetComponent<UnityEngine.UI.Button>().Press();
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
        [InlineData(SkillXp.Plugin.Style.Percent, true, 24f, 12f, "24  <size=70%><color=#FFFFFFB3>19%</color></size>", "\n\n<color=yellow>XP to level 25: 12 / 63 (19%)</color>")]
        [InlineData(SkillXp.Plugin.Style.AmountAndPercent, false, 24f, 12.3f, "24  <size=70%><color=#FFFFFFB3>12/63 (20%)</color></size>", "")]
        [InlineData(SkillXp.Plugin.Style.Amount, true, 0f, 0.55f, "0  <size=70%><color=#FFFFFFB3>0.6/1</color></size>", "\n\n<color=yellow>XP to level 1: 0.6 / 1 (55%)</color>")]
        [InlineData(SkillXp.Plugin.Style.Percent, true, 100f, 0f, "100  <size=70%><color=#FFFFFFB3>max</color></size>", "\n\n<color=yellow>Maximum level reached.</color>")]
        public void SkillXpFollowsItsSettingsAndShowsMaxAtLevel100(SkillXp.Plugin.Style style, bool tooltip, float level, float xp, string text, string tail)
        {
            Loader.Start();
            Loader.Setting("Skill XP - General", "Show").BoxedValue = style;
            Loader.Setting("Skill XP - General", "Details in tooltip").BoxedValue = tooltip;

            GameObject row = SkillRow(Skills.SkillType.Bows, level, xp);

            Assert.Equal(text, LevelText(row));
            Assert.Equal("$skill_bows_description" + tail, Tip(row.transform));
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

        // Puts a stack at that slot of the player's inventory (row 0 is the hotbar, row 4 an extra slot).
        private static void Put(string name, int stack, int x, int y)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            item.m_gridPos = new Vector2i(x, y);
            Player.m_localPlayer.GetInventory().m_inventory.Add(item);
            Player.m_localPlayer.GetInventory().Changed();
        }

        // The player walks up to the trader and presses Use.
        private static StoreGui OpenStore(string trader = "$npc_haldor")
        {
            Localization.instance.AddWord("msg_sold", "Sold $1 for $2 coins");
            Localization.instance.AddWord("npc_haldor_randomsell1", "Pleasure doing business!");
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

        private static int Coins() => Player.m_localPlayer.GetInventory().CountItems("$item_coins");

        private static UnityEngine.UI.Toggle Box(StoreGui store, string label) =>
            store.m_sellButton.transform.parent.Find("FentetorSell" + label + "Checkbox").GetComponent<UnityEngine.UI.Toggle>();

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
            string said = Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Single().transform.Find("Speech").GetComponent<TMP_Text>().text;
            Assert.Equal("", said);

            // The game sells the amber first; then the hides at 2 each, then the meat at 6 each.
            store.m_sellButton.Press();
            Assert.Equal(10, Coins());
            store.m_sellButton.Press();
            Assert.Equal(16, Coins());
            Assert.Equal("Sold 3x$item_deerhide for 6 coins", MessageHud.instance.m_messageText.text);
            Assert.Equal("$npc_haldor_randomsell2", Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Single().transform.Find("Speech").GetComponent<TMP_Text>().text);
            store.m_sellButton.Press();
            Assert.Equal(28, Coins());
            Assert.Equal("Sold 2x$item_cookedmeat for 12 coins", MessageHud.instance.m_messageText.text);

            // The hotbar, the extra slot and the quest item stay, and the button is off.
            Assert.False(store.m_sellButton.interactable);
            Inventory bag = Player.m_localPlayer.GetInventory();
            Assert.Equal(new[] { "$item_coins", "$item_cookedmeat", "$item_deerhide", "$item_questhide" },
                bag.GetAllItems().Select(i => i.m_shared.m_name).OrderBy(n => n));
        }

        [Fact]
        public void SellToHaldorPricesHidesByTheListElseOtherHidesAndFoodByWhatItRestores()
        {
            Loader.Start(prefabs: SaleItems);
            // An entry that is not Prefab:coins leaves that hide at the "Other hides" price (3).
            Loader.Setting("Sell To Haldor - General", "Hide prices").BoxedValue = "DeerHide:4, WolfPelt:x";
            Put("BearPelt", 1, 0, 1);
            Put("Feast", 1, 1, 1);
            Put("Berries", 3, 2, 1);
            Put("WolfPelt", 2, 3, 1);
            Put("DeerHide", 1, 4, 1);
            StoreGui store = OpenStore();

            // Hides first, in bag order; then the first food: the feast's 10 servings, and berries
            // (2 health) at least 1 coin each.
            int[] paid = { 3, 6, 4, 70, 3 };
            foreach (int coins in paid)
            {
                int before = Coins();
                store.m_sellButton.Press();
                Assert.Equal(coins, Coins() - before);
            }
            Assert.False(store.m_sellButton.interactable);

            // Food price 2: a cooked meat's 65 points give 13 coins.
            Loader.Setting("Sell To Haldor - General", "Food price").BoxedValue = 2f;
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
            UnityEngine.UI.Toggle food = Box(store, "Food"), hides = Box(store, "Hides");
            Assert.True(food.isOn && hides.isOn);

            // The player unticks Hides: the hide stays, the food is sold, and then nothing is left.
            hides.isOn = false;
            Assert.False((bool)Loader.Setting("Sell To Haldor - General", "Sell hides").BoxedValue);
            store.m_sellButton.Press();
            Assert.Equal(6, Coins());
            Put("CookedMeat", 1, 0, 1);
            Loader.Setting("Sell To Haldor - General", "Sell food").BoxedValue = false;
            Assert.False(food.isOn);
            Reopen(store);
            Assert.False(store.m_sellButton.interactable);

            // At another trader the boxes are hidden and only valuables sell.
            Loader.Setting("Sell To Haldor - General", "Sell food").BoxedValue = true;
            Loader.Setting("Sell To Haldor - General", "Sell hides").BoxedValue = true;
            store.Hide();
            Object.Destroy(Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Single().gameObject);
            store = OpenStore("$npc_hildir");
            Assert.False(food.gameObject.activeSelf);
            Assert.False(store.m_sellButton.interactable);
        }
    }
}
