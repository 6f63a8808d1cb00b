using System;
using System.Linq;
using System.Reflection;
using AdventureBackpacks;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NorvaRex.Tests
{
    /// <summary>Backpack Quick Open and Backpack At Stations, on Adventure Backpacks' stand-in.</summary>
    public class BackpackTests
    {
        private static InventoryGui Gui => InventoryGui.instance;

        // What the container panel shows; null while it shows nothing.
        private static Inventory Shown => Gui.m_currentContainer != null ? Gui.m_currentContainer.GetInventory() : null;

        // A fresh world with two backpacks (4 x 2 and 3 x 1) and wood (2 a piece) to carry.
        private static Player Start(string config = null, byte[] player = null)
        {
            Loader.Start(config, prefabs: () =>
            {
                StandInBackpacks.Item("BackpackA", 4, 2);
                StandInBackpacks.Item("BackpackB", 3, 1);
                StandInGame.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50).m_itemData.m_shared.m_weight = 2f;
            }, player: player);
            return Player.m_localPlayer;
        }

        private static ItemDrop.ItemData Add(Player player, string name, int amount = 1) =>
            player.GetInventory().AddItem(name, amount, 1, 0, 0L, "", false, false);

        // The Inventory key (it opens or closes the window), then a frame to draw it.
        private static void InventoryKey()
        {
            ZInput.PressButton("Inventory");
            StandIn.Frame();
        }

        // A click (0 left, 2 middle) on the grid's slot at the item's place, then a frame.
        private static void Click(InventoryGrid grid, ItemDrop.ItemData item, int button)
        {
            grid.m_elements.First(e => e.m_pos.x == item.m_gridPos.x && e.m_pos.y == item.m_gridPos.y)
                .GetComponent<UIInputHandler>().Click(button);
            StandIn.Frame();
        }

        // A workbench at the position, and the Use press on it (the nearest usable thing).
        private static void UseStation(Vector3 position)
        {
            var go = new GameObject("piece_workbench");
            go.transform.position = position;
            go.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            ZInput.PressButton("Use");
            StandIn.Frames(2);
        }

        private static BepInEx.Configuration.ConfigEntryBase MiddleClickSetting() =>
            Loader.Setting("Backpack Quick Open - General", "Middle-click opens backpacks");

        // Stands for an Adventure Backpacks without OpenBackpack: looking it up finds nothing.
        private static bool NoOpenBackpack(string name, ref MethodInfo __result)
        {
            if (name != "OpenBackpack")
                return true;
            __result = null;
            return false;
        }

        [Fact]
        public void AMiddleClickOpensACarriedBackpackWithoutWearingIt()
        {
            Player player = Start();
            ItemDrop.ItemData bag = Add(player, "BackpackA");
            InventoryKey();

            Click(Gui.m_playerGrid, bag, 2);

            Assert.False(bag.m_equipped);
            Assert.Equal("$vapok_mod_backpack", Shown.GetName());
            Assert.Equal(4 * 2, Gui.m_containerGrid.m_elements.Count);
        }

        [Fact]
        public void EachChangeInTheOpenBagIsSavedAtOnceAndWeighsOnThePlayer()
        {
            Player player = Start();
            ItemDrop.ItemData bag = Add(player, "BackpackA");
            ItemDrop.ItemData wood = Add(player, "Wood", 10);
            InventoryKey();
            Click(Gui.m_playerGrid, bag, 2);

            // The wood dragged into the bag: the bag (1) weighs 21 with it.
            Click(Gui.m_playerGrid, wood, 0);
            Gui.m_containerGrid.m_elements[0].GetComponent<UIInputHandler>().Click(0);
            Assert.Equal(10, Shown.CountItems("$item_wood"));
            Assert.Equal(21f, player.GetInventory().GetTotalWeight());
            byte[] saved = StandInGame.Logout();

            // Take all: the player's inventory changes first, while the bag still holds the wood;
            // the bag's change that follows sets the player's weight right at once.
            Gui.m_takeAllButton.Press();
            Assert.Equal(0, Shown.NrOfItems());
            Assert.Equal(21f, player.GetInventory().GetTotalWeight());

            // The game saved while the bag was open, after the wood went in: the bag holds it.
            player = Start(player: saved);
            InventoryKey();
            Click(Gui.m_playerGrid, player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_backpacka"), 2);
            Assert.Equal(10, Shown.CountItems("$item_wood"));
        }

        [Theory]
        [InlineData("middle click")]
        [InlineData("another backpack")]
        [InlineData("window")]
        [InlineData("chest")]
        [InlineData("drop")]
        [InlineData("wear")]
        public void TheOpenBagClosesEveryWayItShouldAndOpensAgainAfter(string way)
        {
            Player player = Start();
            ItemDrop.ItemData bag = Add(player, "BackpackA");
            ItemDrop.ItemData other = Add(player, "BackpackB");
            InventoryKey();
            Click(Gui.m_playerGrid, bag, 2);
            Inventory inside = Shown;

            switch (way)
            {
                case "middle click": Click(Gui.m_playerGrid, bag, 2); break;
                case "another backpack": Click(Gui.m_playerGrid, other, 2); break;
                case "window": InventoryKey(); InventoryKey(); break;
                case "chest": Gui.Show(StandInGame.Chest(new Vector3(1f, 0f, 0f))); break;
                // The stand-in window has no dropping: the game's drop takes the bag out so.
                case "drop": player.GetInventory().RemoveItem(bag); break;
                case "wear": player.EquipItem(other); break;
            }
            StandIn.Frames(2);

            Assert.NotNull(inside);
            Assert.NotSame(inside, Shown);
            if (way == "another backpack")
                Assert.Equal(3, Shown.GetWidth());
            if (way == "drop")
                return;
            // Nothing of the closed bag is left behind: one middle click opens it again.
            player.UnequipItem(other);
            Click(Gui.m_playerGrid, bag, 2);
            Assert.Same(inside, Shown);
        }

        [Fact]
        public void WhileABackpackIsWornOnlyThatOneOpensThroughAdventureBackpacks()
        {
            Player player = Start();
            ItemDrop.ItemData worn = Add(player, "BackpackA");
            ItemDrop.ItemData other = Add(player, "BackpackB");
            player.EquipItem(worn);
            InventoryKey();

            Click(Gui.m_playerGrid, other, 2);
            Assert.Null(Gui.m_currentContainer);
            Assert.Equal("Take off your backpack to open another one", MessageHud.instance.m_messageCenterText.text);

            Click(Gui.m_playerGrid, worn, 2);
            Assert.Equal("AdventureBackpack", Gui.m_currentContainer.name);
            Assert.Equal(4, Shown.GetWidth());
        }

        [Fact]
        public void OnlyABackpackOpensAndTheSettingTurnsItOff()
        {
            Player player = Start();
            ItemDrop.ItemData wood = Add(player, "Wood", 5);
            ItemDrop.ItemData bag = Add(player, "BackpackA");
            InventoryKey();

            Click(Gui.m_playerGrid, wood, 2);
            Assert.Null(Gui.m_currentContainer);
            Assert.DoesNotContain("Could not open", Loader.Log);

            MiddleClickSetting().BoxedValue = false;
            Click(Gui.m_playerGrid, bag, 2);
            Assert.Null(Gui.m_currentContainer);

            MiddleClickSetting().BoxedValue = true;
            Click(Gui.m_playerGrid, bag, 2);
            Assert.NotNull(Gui.m_currentContainer);
        }

        [Fact]
        public void AtACraftingStationTheWornBackpackOpensWithTheInventory()
        {
            Player player = Start();
            player.EquipItem(Add(player, "BackpackA"));

            UseStation(new Vector3(1f, 0f, 0f));

            Assert.True(InventoryGui.IsVisible());
            Assert.Equal("AdventureBackpack", Gui.m_currentContainer.name);
            Assert.Equal(4 * 2, Gui.m_containerGrid.m_elements.Count);
        }

        [Fact]
        public void WithoutAWornBackpackOrAwayFromAStationTheInventoryOpensAlone()
        {
            Player player = Start();
            ItemDrop.ItemData bag = Add(player, "BackpackA");
            UseStation(new Vector3(1f, 0f, 0f));
            Assert.True(InventoryGui.IsVisible());
            Assert.Null(Gui.m_currentContainer);

            InventoryKey();
            player.EquipItem(bag);
            InventoryKey();
            Assert.True(InventoryGui.IsVisible());
            Assert.Null(Gui.m_currentContainer);
        }

        [Fact]
        public void AnAdventureBackpacksWithoutTheMembersNeededLeavesBothOffWithAWarning()
        {
            // Both start switched off; while a test-local patch hides OpenBackpack from the lookups
            // (no second copy of the companion needed), they are switched on.
            Player player = Start("[Modules]\nBackpack Quick Open = false\nBackpack At Stations = false\n");
            var harmony = new Harmony("NorvaRex.Tests.Backpacks");
            harmony.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.Method),
                    new[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) }),
                prefix: new HarmonyMethod(typeof(BackpackTests), nameof(NoOpenBackpack)));
            try
            {
                Loader.Setting("Modules", "Backpack Quick Open").BoxedValue = true;
                Loader.Setting("Modules", "Backpack At Stations").BoxedValue = true;
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }

            Assert.Contains("Backpack Quick Open is off: this Adventure Backpacks version has no backpack code we know.", Loader.Log);
            Assert.Contains("Backpack At Stations is off: this Adventure Backpacks version has no backpack code we know.", Loader.Log);
            // Neither patched the game: a middle click and a station open no backpack.
            ItemDrop.ItemData bag = Add(player, "BackpackA");
            InventoryKey();
            Click(Gui.m_playerGrid, bag, 2);
            Assert.Null(Gui.m_currentContainer);
            InventoryKey();
            player.EquipItem(bag);
            UseStation(new Vector3(1f, 0f, 0f));
            Assert.Null(Gui.m_currentContainer);
        }
    }
}
