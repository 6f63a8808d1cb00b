using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace NorvaRex.Tests
{
    /// <summary>The chest jobs: Chest Fill Order, Chest Sorter, Chest Window Fit and Safe Item Move.</summary>
    public class ChestTests
    {
        private static InventoryGui Gui => InventoryGui.instance;
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Every test registers these seven prefabs through Start. The counts the layouts below
        /// rely on include Wood's 50: a 40 and a 20 stack merge to fill 50, leaving the 10 that the
        /// Safe Item Move test loses.
        /// </summary>
        private static void Items()
        {
            StandInGame.Item("Wood", Type.Material, 50);
            StandInGame.Item("Stone", Type.Material, 50);
            StandInGame.Item("Raspberry", Type.Consumable, 50, food: 10f);
            StandInGame.Item("Mead", Type.Consumable, 10);
            StandInGame.Item("Sword", Type.OneHandedWeapon);
            StandInGame.Item("Axe", Type.OneHandedWeapon);
            StandInGame.Item("Trophy", Type.Trophy, 20);
        }

        /// <summary>
        /// config is text in the config file's format, such as "[Modules]\nChest Sorter = false\n";
        /// null is passed on as it is. Items runs as the prefabs step, so the names above resolve
        /// in every test.
        /// </summary>
        private static void Start(string config = null) => Loader.Start(config, prefabs: Items);

        // Added as the game adds it, or put on the slot (x, y) from the hand.
        private static ItemDrop.ItemData Add(Inventory inventory, string name, int stack, int x = -1, int y = -1)
        {
            // When x < 0, hand is the target inventory itself and the game picks the slot.
            // Otherwise the item is made in a fresh 1 by 1 inventory, so MoveItemToThis can put
            // the whole stack on (x, y). Example: Add(bag, "Wood", 40, 0, 1) leaves 40 wood on (0,
            // 1).
            Inventory hand = x < 0 ? inventory : new Inventory("hand", null, 1, 1);
            ItemDrop.ItemData item = hand.AddItem(name, stack, 1, 0, 0L, "", false, false);
            if (x >= 0)
                inventory.MoveItemToThis(hand, item, stack, x, y);
            return item;
        }

        // The items row by row from the top left: "wood20@0,1 stone5@1,1".
        private static string Layout(Inventory inventory) => string.Join(" ", inventory.GetAllItems()
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .Select(i => $"{i.m_shared.m_name.Substring(6)}{i.m_stack}@{i.m_gridPos.x},{i.m_gridPos.y}"));

        // The player stands at the origin; E opens the nearest chest.
        private static void PressUse()
        {
            ZInput.PressButton("Use");
            StandIn.Frames(2);
        }

        /// <summary>
        /// First throws when no element has that position. A click on a filled slot picks its stack
        /// up onto the cursor, and a click on another slot puts it down; Drag and the sorter test's
        /// two clicks on (0, 0) rely on this.
        /// </summary>
        private static void Click(InventoryGrid grid, int x, int y) =>
            grid.m_elements.First(e => e.m_pos.x == x && e.m_pos.y == y).GetComponent<UIInputHandler>().Click(0);

        // Drags what lies at (x, y) to (toX, toY), each in its grid.
        private static void Drag(InventoryGrid from, int x, int y, InventoryGrid to, int toX, int toY)
        {
            Click(from, x, y);
            Click(to, toX, toY);
        }

        /// <summary>
        /// The value is boxed as given, so callers pass the setting's own type. The sorter theory
        /// turns its order name into the enum with Enum.Parse rather than passing the string.
        /// </summary>
        private static void Set(string section, string key, object value) =>
            Loader.Setting(section, key).BoxedValue = value;

        // ---- Chest Fill Order --------------------------------------------------------------------

        [Fact]
        public void WhatGoesIntoAChestTakesTheFirstFreeSlotFromTheTopLeft()
        {
            // Chest Sorter is off, so the asserted slot is where the fill order put the wood, not
            // where a sort moved it.
            Start("[Modules]\nChest Sorter = false\n");
            Container chest = StandInGame.Chest(new Vector3(1f, 0f, 0f));
            Add(Me.GetInventory(), "Wood", 20, 3, 2);
            PressUse();

            // Ctrl is held through one frame before the click, so the click is a Ctrl+click that
            // sends the stack on the player's (3, 2) into the open chest.
            ZInput.HoldKey(KeyCode.LeftControl);
            StandIn.Frame();
            Click(Gui.m_playerGrid, 3, 2);

            Assert.Equal("wood20@0,0", Layout(chest.GetInventory()));
            // With no local player every inventory counts as storage.
            Player.m_localPlayer = null;
            var cart = new Inventory("cart", null, 3, 3);
            // Only the row is checked: 0 is the top row.
            Assert.Equal(0, Add(cart, "Stone", 1).m_gridPos.y);
        }

        // ---- Chest Sorter ------------------------------------------------------------------------

        // A chest holding, from the top left: trophy3 sword1 mead2 raspberry5 wood25 / stone10 wood15.
        private static Container Mixed(Vector3 at)
        {
            Container chest = StandInGame.Chest(at);
            Inventory inventory = chest.GetInventory();
            foreach (var (name, stack) in new[] { ("Trophy", 3), ("Sword", 1), ("Mead", 2), ("Raspberry", 5), ("Wood", 40), ("Stone", 10) })
                Add(inventory, name, stack);
            // Moves 15 of the 40 wood on (4, 0) to (1, 1), leaving 25 behind. These two wood
            // stacks are what the merging cases join back into 40.
            inventory.MoveItemToThis(inventory, inventory.GetItemAt(4, 0), 15, 1, 1);
            return chest;
        }

        // Another peer saves these items into the chest's ZDO; the chest loads them in its next Update.
        private static void Write(Container chest, params (string, int, int, int)[] items)
        {
            // The positions are set after Add, so they override where AddItem put each item. This
            // lets Write place an item on a slot the chest lacks: the full-chest test writes (2,
            // 0) into a chest two wide.
            var inventory = new Inventory("peer", null, 3, 1);
            foreach (var (name, stack, x, y) in items)
                Add(inventory, name, stack).m_gridPos = new Vector2i(x, y);
            var pkg = new ZPackage();
            inventory.Save(pkg);
            chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        }

        // A storing rule of the test's own that keeps the slot (4, 0) in place.
        private static void Protect(ref Func<int, int, bool> __result) => __result = (x, y) => x == 4 && y == 0;

        /// <summary>
        /// Case 1 merges wood 25 + 15 into 40 and sorts by type, wrapping trophy3 to row 1. Case 2
        /// sorts by name only, keeping wood25 and wood15 apart. Case 3 leaves wood25 on the
        /// protected (4, 0) and sorts the rest around it; wood15 does not merge into that stack,
        /// and sword and trophy move to row 1.
        /// </summary>
        [Theory]
        [InlineData("TypeThenName", true, false, "stone10@0,0 wood40@1,0 raspberry5@2,0 mead2@3,0 sword1@4,0 trophy3@0,1")]
        [InlineData("Name", false, false, "mead2@0,0 raspberry5@1,0 stone10@2,0 sword1@3,0 trophy3@4,0 wood25@0,1 wood15@1,1")]
        [InlineData("TypeThenName", true, true, "stone10@0,0 wood15@1,0 raspberry5@2,0 mead2@3,0 wood25@4,0 sword1@0,1 trophy3@1,1")]
        public void AChestIsSortedWhenOpened(string order, bool merge, bool protect, string sorted)
        {
            Start();
            // The patch is applied after Start and before the chest is filled and opened.
            if (protect)
                new Harmony("NorvaRex.Tests").Patch(AccessTools.Method(typeof(FentetorCore.StoreRules), "ProtectedSlots"),
                    postfix: new HarmonyMethod(typeof(ChestTests), nameof(Protect)));
            Set("Chest Sorter - General", "Sort order", Enum.Parse<ChestSorter.Plugin.Order>(order));
            Set("Chest Sorter - General", "Merge stacks", merge);
            Container chest = Mixed(new Vector3(1f, 0f, 0f));

            PressUse();

            Assert.True(Gui.IsContainerOpen());
            Assert.Equal(sorted, Layout(chest.GetInventory()));
        }

        [Fact]
        public void AChestNotReadyWhenOpenedIsRetriedForASecond()
        {
            Start();
            Container chest = StandInGame.Chest(new Vector3(1f, 0f, 0f));
            Write(chest, ("Wood", 5, 0, 0), ("Stone", 5, 1, 0));
            // Opened before the chest has loaded what the other peer saved: sorted once it has.
            ZInput.PressButton("Use");
            StandIn.Frame();
            // One frame after the press, the chest shows the written layout unsorted. The sort
            // only lands a frame later, once the chest has loaded the peer's save.
            Assert.Equal("wood5@0,0 stone5@1,0", Layout(chest.GetInventory()));
            StandIn.Frame();
            Assert.Equal("stone5@0,0 wood5@1,0", Layout(chest.GetInventory()));

            ZInput.PressButton("Inventory");
            StandIn.Frames(2);
            Write(chest, ("Wood", 5, 0, 0), ("Stone", 5, 1, 0));
            ZInput.PressButton("Use");
            StandIn.Frame();
            // This frame moves game time on by 1.5 s at once. The test expects that after this the
            // written layout stays as it is, however many frames follow.
            StandIn.Frame(1.5f);
            StandIn.Frames(5);
            Assert.Equal("wood5@0,0 stone5@1,0", Layout(chest.GetInventory()));
        }

        [Fact]
        public void AChestIsSortedWhenClosedAndWithThatSettingAfterEachSettledChangeWhileOpen()
        {
            Start();
            Container chest = StandInGame.Chest(new Vector3(1f, 0f, 0f));
            Add(chest.GetInventory(), "Wood", 5);
            Add(Me.GetInventory(), "Stone", 5, 0, 1);
            Add(Me.GetInventory(), "Mead", 1, 1, 1);
            PressUse();

            // Off (the default): what is put in stays where it is until the chest closes.
            Drag(Gui.m_playerGrid, 0, 1, Gui.m_containerGrid, 4, 1);
            // Twenty frames with the chest open and the setting off leave the stone where it was
            // dropped.
            StandIn.Frames(20);
            Assert.Equal("wood5@0,0 stone5@4,1", Layout(chest.GetInventory()));
            ZInput.PressButton("Inventory");
            StandIn.Frames(2);
            Assert.Equal("stone5@0,0 wood5@1,0", Layout(chest.GetInventory()));

            // On: sorted once the change has settled, and never while an item is on the cursor.
            Set("Chest Sorter - General", "Sort after each change while open", true);
            PressUse();
            Drag(Gui.m_playerGrid, 1, 1, Gui.m_containerGrid, 4, 1);
            // Five frames after this drop are not yet enough for the change to count as settled,
            // so mead stays on (4, 1).
            StandIn.Frames(5);
            Assert.Equal("stone5@0,0 wood5@1,0 mead1@4,1", Layout(chest.GetInventory()));
            // Picks stone up onto the cursor. The 20 frames that follow sort nothing while it is
            // held there.
            Click(Gui.m_containerGrid, 0, 0);
            StandIn.Frames(20);
            Assert.Equal("stone5@0,0 wood5@1,0 mead1@4,1", Layout(chest.GetInventory()));
            // Puts the stone back on (0, 0). One frame later the chest is sorted and mead moves up
            // to (2, 0), the first free slot after stone and wood.
            Click(Gui.m_containerGrid, 0, 0);
            StandIn.Frame();
            Assert.Equal("stone5@0,0 wood5@1,0 mead1@2,0", Layout(chest.GetInventory()));
        }

        [Fact]
        public void ChestsStoreNearbyFilledAreSortedUnlessSomeoneElseUsesThem()
        {
            Start();
            Container mine = StandInGame.Chest(new Vector3(2f, 0f, 0f));
            Add(mine.GetInventory(), "Trophy", 1);
            Add(mine.GetInventory(), "Wood", 1);
            Container used = StandInGame.Chest(new Vector3(3f, 0f, 0f));
            Add(used.GetInventory(), "Trophy", 1);
            Add(used.GetInventory(), "Stone", 1);
            // Marks this chest as in use by someone, through the same ZDO value a peer would set.
            used.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1);
            Add(Me.GetInventory(), "Wood", 10, 0, 1);
            Add(Me.GetInventory(), "Stone", 10, 1, 1);
            ZInput.PressButton("Inventory");
            StandIn.Frames(2);

            // Press runs the button's handlers at once, so the layouts are asserted with no frame
            // in between.
            Gui.m_player.Find("FentetorStoreNearbyButton").GetComponent<UnityEngine.UI.Button>().Press();

            // mine gains 10 wood (1 + 10 = 11) and is sorted with wood before trophy. used gets
            // the 10 stone but keeps its order, with trophy1 still first.
            Assert.Equal("wood11@0,0 trophy1@1,0", Layout(mine.GetInventory()));
            Assert.Equal("trophy1@0,0 stone11@1,0", Layout(used.GetInventory()));
        }

        [Fact]
        public void ChestsAreSortedAfterLocalCraftFromStoragesOwnStoreNearby()
        {
            Start("[Modules]\nStore Nearby = false\n");
            Container chest = StandInGame.Chest(new Vector3(2f, 0f, 0f));
            Add(chest.GetInventory(), "Trophy", 1);
            Add(chest.GetInventory(), "Wood", 1);
            Add(Me.GetInventory(), "Wood", 10, 0, 1);
            ZInput.PressButton("Inventory");
            StandIn.Frames(2);

            // With Store Nearby off, the deposit goes through DepositButton, and one frame passes
            // before the layout is read.
            Gui.m_player.Find("DepositButton").GetComponent<UnityEngine.UI.Button>().Press();
            StandIn.Frame();

            Assert.Equal("wood11@0,0 trophy1@1,0", Layout(chest.GetInventory()));
        }

        [Fact]
        public void NothingMovesInAChestNoPlayerPlacedNotOwnedHereOrWhoseSortedItemsWouldNotFit()
        {
            Start();
            Container unplaced = StandInGame.Chest(new Vector3(1f, 0f, 0f));
            // A creator of 0 marks the chest as not placed by a player.
            unplaced.GetComponent<Piece>().SetCreator(0L);
            Container others = StandInGame.Chest(new Vector3(1f, 0f, 0f));
            Container full = StandInGame.Chest(new Vector3(1f, 0f, 0f), 2, 1);
            foreach (Container chest in new[] { unplaced, others })
            {
                Add(chest.GetInventory(), "Trophy", 1);
                Add(chest.GetInventory(), "Wood", 1);
            }
            // Owner 99 is not the local peer, so this chest is not owned here.
            others.GetComponent<ZNetView>().GetZDO().SetOwner(99L);
            // Three items in two slots, as a bigger chest saved them.
            Write(full, ("Trophy", 1, 0, 0), ("Wood", 1, 1, 0), ("Stone", 1, 2, 0));
            // Lets full load the three written items, one more than its two slots hold.
            StandIn.Frame();

            foreach (Container chest in new[] { unplaced, others, full })
            {
                Gui.Show(chest);
                StandIn.Frames(3);
            }
            Gui.Hide();
            StandIn.Frames(3);

            // trophy1 before wood1 is the unsorted order; a sort would put wood first, as in the
            // store nearby test.
            Assert.Equal("trophy1@0,0 wood1@1,0", Layout(unplaced.GetInventory()));
            Assert.Equal("trophy1@0,0 wood1@1,0", Layout(others.GetInventory()));
            Assert.Equal("trophy1@0,0 wood1@1,0 stone1@2,0", Layout(full.GetInventory()));
        }

        // ---- Chest Window Fit --------------------------------------------------------------------

        private static float Bottom(RectTransform rect)
        {
            // GetWorldCorners fills the corners clockwise from the bottom left, so corners[0].y is
            // the bottom edge in world space.
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return corners[0].y;
        }

        /// <summary>
        /// The cast throws for a part whose transform is not a RectTransform.
        /// </summary>
        private static float Height(Component part) => ((RectTransform)part.transform).rect.height;

        [Fact]
        public void AChestWithMoreRowsOpensInAWindowThatShowsEveryRow()
        {
            // Lighter Inventory off, so the game draws the chest's grid for the player each frame.
            Start("[Modules]\nLighter Inventory = false\n");
            // The window's grid shows 4 rows of 70; this chest has 6.
            StandInGame.Chest(new Vector3(1f, 0f, 0f), 8, 6, "$piece_chest_blackmetal");
            // The part is parented with worldPositionStays false, so it keeps its local layout. at
            // records its world height before the window grows.
            var part = (RectTransform)new GameObject("Part", typeof(RectTransform)).transform;
            part.SetParent(Gui.m_container, false);
            float at = part.position.y;

            PressUse();

            Assert.Equal(422f, Height(Gui.m_containerGrid));
            // The window grew for the extra rows, yet the part is still at the world height it had
            // before opening.
            Assert.Equal(at, part.position.y);
            // A rebuild that puts the part back where it was laid out: it is lifted again.
            part.anchoredPosition = Vector2.zero;
            StandIn.Frame();
            Assert.Equal(at, part.position.y);
            // No hotbar keys in the chest's grid; the player's own still has them.
            Assert.All(Gui.m_containerGrid.m_elements, e => Assert.False(e.m_binding.enabled));
            Assert.True(Gui.m_playerGrid.m_elements[0].m_binding.enabled);

            ZInput.PressButton("Inventory");
            StandIn.Frames(2);
            // Closing puts the window back to 400 high and the part back to its laid-out zero
            // offset.
            Assert.Equal(400f, Gui.m_container.sizeDelta.y);
            Assert.Equal(Vector2.zero, part.anchoredPosition);
        }

        [Fact]
        public void TheWindowGrowsNoFurtherThanTheScreensBottomAndAnotherChestOrLeavingPutsItBack()
        {
            Start();
            Container tall = StandInGame.Chest(new Vector3(1f, 0f, 0f), 8, 8);
            Container small = StandInGame.Chest(new Vector3(1f, 0f, 1f));
            PressUse();
            // The tall chest's window is expected to stop at a bottom edge of 8 in world space
            // rather than grow further.
            Assert.Equal(8f, Bottom(Gui.m_container));

            Gui.Show(small);
            StandIn.Frame();
            Assert.Equal(400f, Gui.m_container.sizeDelta.y);

            Gui.Show(tall);
            StandIn.Frame();
            // Moves the player out of the chest's reach, so the open chest closes.
            Me.transform.position = new Vector3(-5f, 0f, 0f);
            // The frame the chest closes in leaves the window as it is; the next puts it back.
            StandIn.Frame();
            Assert.Equal(8f, Bottom(Gui.m_container));
            StandIn.Frame();
            Assert.Equal(400f, Gui.m_container.sizeDelta.y);
        }

        // ---- Safe Item Move ----------------------------------------------------------------------

        // The test's own fault in the game's drop: run after the drop, before Safe Item Move checks it.
        private static Action _fault;

        /// <summary>
        /// Harmony postfix with no parameters, run after every InventoryGrid.DropItem.
        /// </summary>
        private static void Fault() => _fault?.Invoke();

        private static void StartFaulty()
        {
            Start();
            new Harmony("NorvaRex.Tests").Patch(AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.DropItem)),
                postfix: new HarmonyMethod(typeof(ChestTests), nameof(Fault)));
            // _fault is static, so it is cleared here; a fault set by an earlier test would
            // otherwise still run.
            _fault = null;
        }

        [Fact]
        public void ItemsADragInYourInventoryLosesComeBack()
        {
            StartFaulty();
            Inventory bag = Me.GetInventory();
            Add(bag, "Wood", 40, 0, 1);
            Add(bag, "Wood", 20, 1, 1);
            ZInput.PressButton("Inventory");
            StandIn.Frames(2);
            // The merge loses the 10 left over.
            _fault = () => bag.RemoveItem(bag.GetItemAt(1, 1));

            // Dropping 20 wood on 40 fills (0, 1) to 50 and would leave 10 on (1, 1). The fault
            // removes those 10, and the assert expects all 60 back, with a log line naming the 10.
            Drag(Gui.m_playerGrid, 1, 1, Gui.m_playerGrid, 0, 1);

            Assert.Equal(60, bag.CountItems("$item_wood"));
            Assert.Contains("$item_wood x10 vanished while moving", Loader.Log);
        }

        [Fact]
        public void ItemsLostInAFullInventoryAreDroppedAtYourFeetAndAMoveWithAChestIsOnlyLogged()
        {
            StartFaulty();
            Inventory bag = Me.GetInventory();
            Add(bag, "Axe", 1, 0, 1);
            Add(bag, "Sword", 1, 1, 1);
            while (bag.HaveEmptySlot())
                Add(bag, "Trophy", 20);
            ZInput.PressButton("Inventory");
            StandIn.Frames(2);
            // The swap writes the sword over the axe.
            _fault = () =>
            {
                // After the swap the sword is on (0, 1). Its clone, moved to (1, 1), replaces the
                // axe in the list, so the axe is gone and nothing is removed through the
                // inventory.
                ItemDrop.ItemData copy = bag.GetItemAt(0, 1).Clone();
                copy.m_gridPos = new Vector2i(1, 1);
                bag.m_inventory[bag.m_inventory.IndexOf(bag.GetItemAt(1, 1))] = copy;
            };

            Drag(Gui.m_playerGrid, 1, 1, Gui.m_playerGrid, 0, 1);

            // The bag has no empty slot, so the axe must come back as a single ItemDrop within 2
            // units of the player at the origin.
            Assert.Single(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_shared.m_name == "$item_axe" && d.transform.position.magnitude < 2f);
            Assert.Contains("No room for $item_axe x1; dropped it at your feet.", Loader.Log);

            Container chest = StandInGame.Chest(new Vector3(1f, 0f, 0f));
            Add(chest.GetInventory(), "Stone", 20);
            // Frees the slot (0, 3) for the stone from the chest.
            bag.RemoveItem(bag.GetItemAt(0, 3));
            Gui.Show(chest);
            StandIn.Frame();
            // The drop from the chest puts 20 stone on (0, 3), and the fault takes 5. Because the
            // move involves a chest, the 15 left are not topped up, and only the log mentions the
            // missing 5.
            _fault = () => bag.RemoveItem(bag.GetItemAt(0, 3), 5);
            Drag(Gui.m_containerGrid, 0, 0, Gui.m_playerGrid, 0, 3);
            Assert.Equal(15, bag.CountItems("$item_stone"));
            Assert.Contains("$item_stone x5 not back yet after moving", Loader.Log);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HoldingEOnAChestStacksIntoItOnlyWithHoldToStackOn(bool on)
        {
            Start();
            Set("Safe Item Move - General", "Hold E to stack", on);
            Container chest = StandInGame.Chest(new Vector3(1f, 0f, 0f));
            Add(chest.GetInventory(), "Wood", 5);
            Add(Me.GetInventory(), "Wood", 10, 0, 1);
            StandIn.Frames(2);
            // The hover text offers the stack-all action only when the setting is on.
            Assert.Equal(on, Hud.instance.m_hoverName.text.Contains("$msg_stackall_hover"));

            ZInput.HoldButton("Use");
            StandIn.Frames(40);

            // When on, holding Use for 40 frames stacks all 10 wood into the chest without opening
            // it. When off, it opens the chest as a plain use and the wood stays.
            Assert.Equal(!on, Gui.IsContainerOpen());
            Assert.Equal(on ? 0 : 10, Me.GetInventory().CountItems("$item_wood"));
        }

        [Theory]
        [InlineData(true, 10)]
        [InlineData(false, 0)]
        public void PlaceStacksLeavesTheHotbarWithThatSetting(bool keep, int left)
        {
            Start();
            Set("Safe Item Move - General", "Place stacks keeps the hotbar", keep);
            Container chest = StandInGame.Chest(new Vector3(1f, 0f, 0f));
            Add(chest.GetInventory(), "Wood", 5);
            // Row 0 is the hotbar, so one wood stack sits there and one in the row below.
            Add(Me.GetInventory(), "Wood", 10, 0, 0);
            Add(Me.GetInventory(), "Wood", 10, 0, 1);
            PressUse();

            Gui.m_stackAllButton.Press();

            Assert.Equal(left, Me.GetInventory().CountItems("$item_wood"));
            // Keeping the hotbar leaves its 10 wood, so the chest holds 5 + 10 = 15, which is 25 -
            // 10. Without keeping it, all 20 go and the chest holds 25.
            Assert.Equal(25 - left, chest.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void OpeningAChestDrawsItsGridAtOnceAndHidesThePanelForOneNotOwnedHere()
        {
            Start();
            StandInGame.Chest(new Vector3(1f, 0f, 0f));
            Container other = StandInGame.Chest(new Vector3(1f, 0f, 1f), name: "$piece_chestprivate");
            Add(other.GetInventory(), "Stone", 5);
            Container theirs = StandInGame.Chest(new Vector3(1f, 0f, 2f));
            theirs.GetComponent<ZNetView>().GetZDO().SetOwner(99L);
            PressUse();

            Gui.Show(other);
            // Asserted straight after Show with no frame, so the grid must be drawn during Show
            // itself.
            Assert.Equal("Stone", Gui.m_containerGrid.m_elements[0].m_icon.sprite?.name);
            Assert.Equal("$piece_chestprivate", Gui.m_containerName.text);

            Gui.Show(theirs);
            // For a chest owned by another peer, Show leaves the container panel inactive.
            Assert.False(Gui.m_container.gameObject.activeSelf);
        }
    }
}
