/*
 * Drives the store jobs (Store Nearby, Store In Backpacks, Store Nearby Plus and its backpack
 * deposit) through the loaded plug-in. Start registers the item prefabs through Items. Give, Chest
 * and Backpack then place items at exact grid cells. OpenInventory or Open shows the window. Press
 * clicks a button by name, and the test checks item counts, messages and button states. Frames are
 * stepped after each UI action because the buttons' checks and the chest requests finish over
 * later frames. Config changes go through Set on the live settings.
 */
using System.Collections.Generic;
using System.Linq;
using AdventureBackpacks.Components;
using AdventureBackpacks.Extensions;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Vapok.Common.Managers;
using Xunit;
using Item = ItemDrop.ItemData;
using Kind = ItemDrop.ItemData.ItemType;

namespace NorvaRex.Tests;

/// <summary>The store jobs, through the plug-in as the loader starts it.</summary>
public class StoreTests
{
    // Store Nearby switches Local Craft From Storage Prime off: that mod's jobs run without it.
    private const string NoStoreNearby = "[Modules]\nStore Nearby = false";
    /// <summary>
    /// Section and button names must match what the modules register, or Set and Find hit nothing.
    /// </summary>
    private const string What = "Store Nearby - 2 - What goes";
    private const string Range = "Store Nearby - 1 - Store Nearby";
    private const string Sn = "FentetorStoreNearbyButton";
    private const string Sib = "FentetorStoreInBackpacks";
    private const string Auto = "FentetorBackpackAutoMode";

    private static Player Me => Player.m_localPlayer;

    private static Inventory Mine => Me.GetInventory();

    private static InventoryGui Gui => InventoryGui.instance;

    private static string Message => MessageHud.instance.m_messageCenterText.text;

    /// <summary>
    /// Passing Items as prefabs registers the test items before the world is built, so Give and
    /// Chest can create them by name.
    /// </summary>
    private static void Start(string config = null) => Loader.Start(config, prefabs: Items);

    // Cooked food and mead are made by recipes, which tells them from raw food.
    private static void Items()
    {
        // The third argument is the stack size. Stack sizes matter for how many items fit in a
        // chest, e.g. 500 wood at 50 a stack fills ten slots.
        StandInGame.Item("Wood", Kind.Material, 50);
        StandInGame.Item("Stone", Kind.Material, 50);
        StandInGame.Item("TrophyBoar", Kind.Trophy, 20);
        StandInGame.Item("Raspberry", Kind.Consumable, 50, food: 7f);
        ItemDrop meat = StandInGame.Item("CookedMeat", Kind.Consumable, 20, food: 30f);
        ItemDrop mead = StandInGame.Item("MeadHealth", Kind.Consumable, 10);
        // A consume status effect marks the mead as a potion, separate from food with a food
        // value.
        mead.m_itemData.m_shared.m_consumeStatusEffect = new SE_Stats();
        StandInGame.Item("SwordIron", Kind.OneHandedWeapon);
        // Flagged as a quest item, so the store jobs must leave it in the inventory.
        StandInGame.Item("Vegvisir", Kind.Material, 10).m_itemData.m_shared.m_questItem = true;
        ObjectDB.instance.m_recipes.Add(new Recipe { m_item = meat });
        ObjectDB.instance.m_recipes.Add(new Recipe { m_item = mead });
        AdventureBackpacks.StandInBackpacks.Item("BackpackMeadow", 4, 2);
    }

    // Items at (x, y) of the inventory (the player's unless given; row 0 is the hotbar).
    private static Item Give(string name, int stack, int x, int y, Inventory into = null)
    {
        // A throwaway 1 by 1 inventory creates the item, then MoveItemToThis puts the whole stack
        // at exactly (x, y). Adding straight to the target would pick the first free cell.
        var hand = new Inventory("hand", null, 1, 1);
        Item item = hand.AddItem(name, stack, 1, 0, 0L, "", false, false);
        (into ?? Mine).MoveItemToThis(hand, item, stack, x, y);
        return item;
    }

    private static Item MagicSword(int x, int y, Inventory into = null)
    {
        Item sword = Give("SwordIron", 1, x, y, into);
        // This custom data key is what makes the sword count as magic gear for the store jobs and
        // the loot backpack mode.
        sword.m_customData["randyknapp.mods.epicloot#EpicLoot.MagicItemComponent"] = "{\"Rarity\":1}";
        return sword;
    }

    private static Container Chest(float x, params string[] names)
    {
        Container chest = StandInGame.Chest(new Vector3(x, 0f, 0f));
        foreach (string name in names)
            chest.GetInventory().AddItem(name, 1, 1, 0, 0L, "", false, false);
        return chest;
    }

    /// <summary>
    /// Items are counted by shared name, "$item_" plus the lower-cased prefab name, e.g. "Wood"
    /// becomes "$item_wood".
    /// </summary>
    private static int Count(Inventory inventory, string name) => inventory.CountItems("$item_" + name.ToLowerInvariant());

    private static int Count(Container chest, string name) => Count(chest.GetInventory(), name);

    private static void Set(string section, string key, object value) => Loader.Setting(section, key).BoxedValue = value;

    private static Button Find(string name) =>
        Gui.m_inventoryRoot.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == name);

    /// <summary>
    /// A button that was never created counts as not shown rather than throwing.
    /// </summary>
    private static bool Shown(string button) => Find(button)?.gameObject.activeInHierarchy ?? false;

    // The window opens; the buttons' checks run within a quarter second.
    private static void OpenInventory()
    {
        Gui.Show(null, 1);
        StandIn.Frames(15);
    }

    private static void Open(Container chest)
    {
        chest.Interact(Me, false, false);
        StandIn.Frame();
    }

    // Worn and shown in the container panel, as Adventure Backpacks does.
    private static Inventory OpenBackpack(Item backpack)
    {
        Me.EquipItem(backpack);
        Me.OpenBackpack(Gui);
        StandIn.Frames(15);
        return Bag(backpack);
    }

    private static Item Backpack(int x, string mode = null)
    {
        // Backpacks go in row 3, the last grid row, at column x. The mode, when given, is written
        // into the item's own custom data.
        Item backpack = Give("BackpackMeadow", 1, x, 3);
        if (mode != null)
            backpack.m_customData["fentetor.storeinbackpacks.mode"] = mode;
        return backpack;
    }

    /// <summary>
    /// Goes through the backpack mod's component, so the inventory read here is the one it keeps
    /// for that item.
    /// </summary>
    private static Inventory Bag(Item backpack) => backpack.Data().GetOrCreate<BackpackComponent>().GetInventory();

    private static void Press(string button, int frames = 0)
    {
        Find(button).Press();
        // Some actions finish over later frames, e.g. chests that must first be requested; frames
        // gives them time before the asserts.
        StandIn.Frames(frames);
    }

    private static List<Container> _after;

    /// <summary>
    /// Used as a Harmony postfix on AfterStore. ToList copies the list, so later changes by the
    /// plug-in do not alter what the test checks.
    /// </summary>
    private static void AfterStore(List<Container> chests) => _after = chests.ToList();

    // ---- Store Nearby

    [Fact]
    public void StoreNearbyPutsYourItemsIntoTheChestsNearbyThatHoldThem()
    {
        Start();
        Container wood = Chest(3f, "Wood");
        Chest(5f, "TrophyBoar");
        Give("Wood", 30, 0, 2);
        Give("Stone", 5, 1, 2);
        OpenInventory();

        Press(Sn);
        // The chest held 1 wood and takes all 30. The stone stays, since no chest nearby holds
        // stone, and the trophy chest takes nothing.
        Assert.Equal(31, Count(wood, "Wood"));
        Assert.Equal(5, Count(Mine, "Stone"));
        Assert.Equal("Stored 30 items in 1 chest", Message);
    }

    [Fact]
    public void TheButtonIsGreyedWithoutAChestInRangeAndHidesWhileAChestIsOpen()
    {
        Start();
        // 25 m away, beyond the 20 m range, so the button is shown but greyed.
        Chest(25f, "Wood");
        OpenInventory();
        Button button = Find(Sn);
        Assert.Same(Gui.m_player, button.transform.parent);
        Assert.True(button.gameObject.activeSelf);
        // Range: the 20 m taken over from Local Craft From Storage Prime.
        Assert.False(button.interactable);

        Container near = Chest(3f, "Wood");
        // The range check runs on later frames, so the new chest 3 m away only ungreys the button
        // after they pass.
        StandIn.Frames(30);
        Assert.True(button.interactable);
        Open(near);
        Assert.False(button.gameObject.activeSelf);
    }

    [Fact]
    public void TheMessageSaysWhatHappenedAndAfterStoreGetsTheChestsThatTookItems()
    {
        Start();
        new Harmony("NorvaRex.Tests").Patch(AccessTools.Method(typeof(StoreNearby.Plugin), "AfterStore"),
            postfix: new HarmonyMethod(typeof(StoreTests), nameof(AfterStore)));
        Container chest = Chest(3f, "Stone");
        // 500 wood at a stack of 50 fills this chest, so the 5 wood have a chest that holds wood
        // but no room.
        Chest(4f).GetInventory().AddItem("Wood", 500, 1, 0, 0L, "", false, false);
        Item wood = Give("Wood", 5, 0, 2);
        OpenInventory();

        Press(Sn);
        Assert.Equal("The chests with these items are full", Message);
        // A run where every chest was full passes AfterStore an empty list.
        Assert.Empty(_after);
        Mine.RemoveItem(wood);
        Give("Raspberry", 5, 0, 2);
        Press(Sn);
        Assert.Equal("No chest nearby holds these items", Message);
        Give("Stone", 1, 1, 2);
        Press(Sn);
        Assert.Equal("Stored 1 item in 1 chest", Message);
        // Only the stone chest took something, so it is the single chest passed on; the full wood
        // chest is not included.
        Assert.Equal(new[] { chest }, _after);
    }

    [Fact]
    public void MaterialsTrophiesAndRawFoodAlwaysGoCookedFoodAndPotionsAsTheirSettingsSay()
    {
        Start();
        string[] all = { "Wood", "TrophyBoar", "Raspberry", "CookedMeat", "MeadHealth", "SwordIron" };
        // One chest holds every kind, so whether an item leaves depends only on the What goes
        // settings.
        Chest(3f, all);
        for (int i = 0; i < all.Length; i++)
            Give(all[i], 1, i, 2);
        Set(What, "Store food", false);
        Set(What, "Store potions", false);
        OpenInventory();

        Press(Sn);
        // With food and potions off, cooked meat and mead stay. Raw raspberries still go, and the
        // sword stays because weapons are not stored by default.
        Assert.Equal(new[] { "CookedMeat", "MeadHealth", "SwordIron" }, all.Where(n => Count(Mine, n) > 0));
        Set(What, "Store food", true);
        Set(What, "Store potions", true);
        Press(Sn);
        Assert.Equal(new[] { "SwordIron" }, all.Where(n => Count(Mine, n) > 0));
    }

    [Fact]
    public void TheHotbarKeptRowsWornGearQuestItemsAndExtraSlotsStay()
    {
        Start();
        Container chest = Chest(3f, "Wood", "Stone", "TrophyBoar", "SwordIron", "Vegvisir", "Raspberry");
        // Keep rows 1 keeps row 1 as well as the hotbar row 0, so the wood and the stone both
        // stay.
        Set(What, "Keep rows", 1);
        Set(What, "Always store", "SwordIron");
        Give("Wood", 5, 0, 0);
        Give("Stone", 5, 0, 1);
        Give("TrophyBoar", 1, 0, 2);
        // The worn sword stays. The second sword, at (2, 3), goes because Always store names
        // SwordIron, so the chest ends with 1 + 1.
        Me.EquipItem(Give("SwordIron", 1, 1, 2));
        Give("SwordIron", 1, 2, 3);
        Give("Vegvisir", 1, 3, 3);
        // A quick slot, below the grid.
        Give("Raspberry", 5, 4, 3).m_gridPos = new Vector2i(0, 4);
        OpenInventory();

        Press(Sn);
        Assert.Equal(new[] { "Wood", "Stone", "SwordIron", "Vegvisir", "Raspberry" },
            Mine.GetAllItems().Select(i => i.m_dropPrefab.name));
        Assert.Equal(2, Count(chest, "SwordIron"));
        Set(What, "Leave extra slots alone", false);
        Press(Sn);
        // With extra slots no longer left alone, the quick-slot raspberries go too: 1 + 5 = 6.
        Assert.Equal(6, Count(chest, "Raspberry"));
    }

    [Theory]
    [InlineData("Wood", "", false, false)]
    [InlineData("materials", "", false, false)]
    [InlineData("", "Sword Iron", true, true)]
    [InlineData("$item_swordiron", "SwordIron", true, false)]
    public void AlwaysKeepAndAlwaysStoreNameItemsOrKindsAndKeepWins(string keep, string store, bool woodGoes, bool swordGoes)
    {
        Start();
        Chest(3f, "Wood", "SwordIron");
        Set(What, "Always keep", keep);
        Set(What, "Always store", store);
        Give("Wood", 5, 0, 2);
        Give("SwordIron", 1, 1, 2);
        OpenInventory();

        Press(Sn);
        Assert.Equal(woodGoes, Count(Mine, "Wood") == 0);
        Assert.Equal(swordGoes, Count(Mine, "SwordIron") == 0);
    }

    [Fact]
    public void EpicLootGearGoesIntoChestsWithEpicLootGearButNotFavouritesOrWornPieces()
    {
        Start();
        Container plain = Chest(3f, "SwordIron");
        Container magic = Chest(4f);
        MagicSword(0, 0, magic.GetInventory());
        Item loot = MagicSword(0, 2);
        // This custom data flag marks the sword as a favourite, which keeps it from being stored.
        MagicSword(1, 2).m_customData["randyknapp.mods.epicloot#EpicLoot.Favorite"] = "true";
        Me.EquipItem(MagicSword(2, 2));
        Set(What, "Store magic gear", false);
        OpenInventory();

        Press(Sn);
        // With magic gear off, the plain-sword chest does not take the magic loose one, so nothing
        // moves.
        Assert.Equal("Nothing to store", Message);
        Set(What, "Store magic gear", true);
        Press(Sn);
        Assert.Contains(loot, magic.GetInventory().GetAllItems());
        // The favourite and the worn sword stay. The loose magic one went to the chest that
        // already holds magic gear, not to the plain one.
        Assert.Equal(2, Count(Mine, "SwordIron"));
        Assert.Equal(1, Count(plain, "SwordIron"));
    }

    [Fact]
    public void AChestWhoseCheckboxIsUntickedIsSkipped()
    {
        Start();
        Container chest = Chest(3f, "Wood");
        Chest(4f, "Stone");
        Give("Wood", 5, 0, 2);
        Open(chest);
        // Store Nearby's box has a label; Store Nearby Plus's, beside Place stacks, has none.
        Toggle box = Gui.m_container.GetComponentsInChildren<Toggle>(false).Single(t => t.transform.Find("Label") != null);
        // While the box shows, it hides the container name text.
        Assert.False(Gui.m_containerName.enabled);

        box.isOn = false;
        Gui.Hide();
        OpenInventory();
        Press(Sn);
        // The only chest with wood is unticked and skipped, so no chest nearby holds the wood.
        Assert.Equal("No chest nearby holds these items", Message);
        Set("Store Nearby - 3 - Chests", "Chest checkbox", false);
        Open(chest);
        // Turning the setting off hides the box and gives the name text back.
        Assert.False(box.gameObject.activeSelf);
        Assert.True(Gui.m_containerName.enabled);

        // A stopped Store Nearby draws no box when the setting is turned on again.
        Set("Modules", "Store Nearby", false);
        StandIn.Frame();
        Set("Store Nearby - 3 - Chests", "Chest checkbox", true);
        Assert.True(Gui.m_containerName.enabled);
        Assert.DoesNotContain(Gui.m_container.GetComponentsInChildren<Toggle>(false), t => t.transform.Find("Label") != null);
    }

    [Fact]
    public void AChestNotReadyIsRequestedAndFilledButOneSomeoneElseHasOpenIsLeftAlone()
    {
        Start();
        Container theirs = Chest(3f, "Wood");
        Container open = Chest(4f, "Stone");
        // Another peer owns both and has the second one open.
        theirs.GetComponent<ZNetView>().GetZDO().SetOwner(99);
        open.SetInUse(true);
        open.GetComponent<ZNetView>().GetZDO().SetOwner(99);
        Give("Wood", 5, 0, 2);
        Give("Stone", 5, 1, 2);
        OpenInventory();

        Press(Sn);
        Assert.True(theirs.IsOwner());
        // The chest owned elsewhere was requested, became the player's and took the wood: 1 + 5 =
        // 6.
        Assert.Equal(6, Count(theirs, "Wood"));
        Assert.False(open.IsOwner());
        // The chest in use elsewhere keeps its owner and gets nothing, so the 5 stone stay.
        Assert.Equal(5, Count(Mine, "Stone"));
    }

    // The owner's answer is slow: a chest in Slow is not ready yet (the stand-in grants a request at once).
    private static readonly HashSet<Container> Slow = new HashSet<Container>();

    /// <summary>
    /// A Harmony prefix on Chests.Ready. For a chest in Slow the assignment sets the result to
    /// false and yields false, so the original method is skipped. For any other chest it returns
    /// true and the original runs.
    /// </summary>
    private static bool Answering(Container chest, ref bool __result) => !Slow.Contains(chest) || (__result = false);

    [Fact]
    public void RequestedChestsAreWaitedForAtMost2Point5SecondsWithTheButtonGreyed()
    {
        Start();
        new Harmony("NorvaRex.Tests").Patch(AccessTools.Method(typeof(FentetorStorage.Chests), nameof(FentetorStorage.Chests.Ready)),
            prefix: new HarmonyMethod(typeof(StoreTests), nameof(Answering)));
        Container slow = Chest(3f, "Wood");
        Slow.Clear();
        Slow.Add(slow);
        Give("Wood", 5, 0, 2);
        OpenInventory();

        // 50 frames in, the slow chest is still waited for: nothing is stored and the button stays
        // greyed.
        Press(Sn, 50);
        Assert.Equal(5, Count(Mine, "Wood"));
        Assert.False(Find(Sn).interactable);
        Slow.Clear();
        StandIn.Frames(30);
        // Once the chest answers, the waiting run fills it: 1 + 5 = 6.
        Assert.Equal(6, Count(slow, "Wood"));

        // A chest that never gets ready is skipped once 2.5 s have passed.
        Slow.Add(slow);
        Give("Wood", 5, 0, 2);
        Press(Sn, 120);
        // After 120 frames the message is still the one from the previous run, so the new run is
        // still waiting.
        Assert.Equal("Stored 5 items in 1 chest", Message);
        StandIn.Frames(10);
        Assert.Equal(5, Count(Mine, "Wood"));
        // Ten frames later the wait has given up. The chest that never got ready is skipped, and
        // the wood stays.
        Assert.Equal("No chest nearby holds these items", Message);
    }

    [Fact]
    public void OnItsFirstStartItTakesOverTheReplacedSettingsOnceAndSwitchesThatModOff()
    {
        // The config holds only the replaced mod's section, so the first start takes over its
        // Store food = false and its 20 m range into this module's settings.
        Loader.Start("[Store Nearby Plus - 1 - Store Nearby]\nStore food = false", prefabs: Items);
        Assert.Equal(20f, Loader.Setting(Range, "Range (m)").BoxedValue);
        Assert.Equal(false, Loader.Setting(What, "Store food").BoxedValue);
        Assert.False(Chainloader.PluginInfos["LuminairPrime.valheim.localcraftfromstorageprime"].Instance.enabled);
        OpenInventory();
        // The replaced mod is switched off, so its DepositButton was never built.
        Assert.Null(Find("DepositButton"));

        Set(Range, "Range (m)", 40f);
        Set("Modules", "Store Nearby", false);
        StandIn.Frame();
        // Stopped, it switches that mod back on, and its button shows again.
        Assert.True(Chainloader.PluginInfos["LuminairPrime.valheim.localcraftfromstorageprime"].Instance.enabled);
        StandIn.Frame();
        // The replaced mod's button only shows one frame after that mod is switched back on.
        Assert.True(Shown("DepositButton"));
        Set("Modules", "Store Nearby", true);
        StandIn.Frame();
        Assert.False(Chainloader.PluginInfos["LuminairPrime.valheim.localcraftfromstorageprime"].Instance.enabled);
        // The 40 m set in between survives a restart of the module, and the log shows a single
        // takeover, so the takeover happens only once.
        Assert.Equal(40f, Loader.Setting(Range, "Range (m)").BoxedValue);
        Assert.Single(Loader.Log.Split('\n'), line => line.Contains("Took over the settings"));
    }

    [Fact]
    public void WithABackpackOpenTheButtonSitsUnderItAndStoresTheBagToo()
    {
        Start();
        Container chest = Chest(3f, "Wood", "Stone");
        Inventory bag = OpenBackpack(Backpack(7));
        Give("Wood", 5, 0, 0, bag);
        Give("Stone", 5, 0, 2);
        StandIn.Frame();
        // With a backpack open, the button is parented to the container panel instead of the
        // player panel.
        Assert.Same(Gui.m_container, Find(Sn).transform.parent);

        Press(Sn);
        Assert.Equal(6, Count(chest, "Wood"));
        Assert.Equal(6, Count(chest, "Stone"));
        // Both the bag's wood and the inventory's stone went to the chest, leaving the bag empty.
        Assert.Equal(0, bag.NrOfItems());
    }

    // ---- Store In Backpacks

    [Fact]
    public void ToBackpacksPutsYourItemsIntoTheBackpacksYouCarryThatHoldThem()
    {
        Start();
        Item backpack = Backpack(7);
        Give("Wood", 5, 0, 0, Bag(backpack));
        Give("Wood", 20, 0, 2);
        Give("Stone", 5, 1, 2);
        OpenInventory();
        Assert.True(Shown(Sib));
        // The To Backpacks button sits to the left of the Store Nearby button.
        Assert.True(Find(Sib).transform.localPosition.x < Find(Sn).transform.localPosition.x);

        Press(Sib);
        Assert.Equal("Stored 20 items in your backpacks", Message);
        // The backpack already holding wood takes all 20. No backpack holds stone, so the stone
        // stays.
        Assert.Equal(5, Count(Mine, "Stone"));
        // Saved through Adventure Backpacks: a copy of the item reads it back.
        Assert.Equal(25, Count(Bag(backpack.Clone()), "Wood"));
    }

    [Fact]
    public void NoBackpackNoButtonAndHoldersComeFirstThenMaterialsAndLootBackpacksWornLast()
    {
        Start();
        OpenInventory();
        Assert.False(Shown(Sib));
        // Backpacks in columns 4 to 7: a materials-mode one, one holding stone, a loot-mode one
        // and the worn one, which also holds stone and wood.
        Item materials = Backpack(4, "materials");
        Item stone = Backpack(5);
        Item loot = Backpack(6, "loot");
        Item worn = Backpack(7);
        Me.EquipItem(worn);
        Give("Stone", 1, 0, 0, Bag(stone));
        Give("Stone", 1, 0, 0, Bag(worn));
        Give("Wood", 1, 1, 0, Bag(worn));
        Give("Wood", 5, 0, 0);
        Give("Stone", 5, 0, 2);
        Give("Raspberry", 5, 1, 2);
        Item sword = MagicSword(2, 2);
        StandIn.Frames(15);

        Press(Sib);
        // 11 items: 5 stone, 5 raspberries and 1 magic sword. The wood on the hotbar stays.
        Assert.Equal("Stored 11 items in your backpacks (1 Epic Loot piece)", Message);
        // The stone went to the carried holder (1 + 5) rather than the worn bag, which also holds
        // stone. So carried holders are filled before the worn backpack.
        Assert.Equal(6, Count(Bag(stone), "Stone"));
        Assert.Equal(5, Count(Bag(materials), "Raspberry"));
        Assert.Contains(sword, Bag(loot).GetAllItems());
        Assert.Equal(5, Count(Mine, "Wood"));

        Set("Store In Backpacks - General", "Fill the worn backpack", false);
        Give("Wood", 5, 0, 2);
        StandIn.Frames(15);
        Press(Sib);
        Assert.Equal(5, Count(Bag(materials), "Wood"));
        // With the worn backpack off, new wood goes to the materials backpack even though the worn
        // one holds wood.
        Assert.Equal(1, Count(Bag(worn), "Wood"));
        Press(Sib);
        // The second run finds nothing left that any backpack holds or takes.
        Assert.Equal("Nothing to store: no backpack holds or takes any of these items", Message);
    }

    [Fact]
    public void TheAutoButtonInABackpacksWindowCyclesItsModeKeptInTheItem()
    {
        Start();
        Item backpack = Backpack(7);
        OpenBackpack(backpack);
        TMPro.TMP_Text label = Find(Auto).GetComponentInChildren<TMPro.TMP_Text>(true);
        Assert.Equal("Auto: Off", label.text);
        // While a backpack window is open, the container name is hidden and the To Backpacks
        // button is not shown.
        Assert.False(Gui.m_containerName.enabled);
        Assert.False(Shown(Sib));

        string Tooltip() => Item.GetTooltip(backpack, 1, false, 0f, -1, true);
        Press(Auto);
        Assert.Equal("Auto: Materials", label.text);
        Assert.EndsWith("To Backpacks:</color> takes new materials", Tooltip());
        Press(Auto);
        // The second press stores the mode as "loot" in the item's custom data, which is also what
        // the tooltip reads.
        Assert.Equal("loot", backpack.m_customData["fentetor.storeinbackpacks.mode"]);
        Assert.EndsWith("To Backpacks:</color> takes Epic Loot gear", Tooltip());
        Press(Auto);
        Assert.Equal("Auto: Off", label.text);
        Assert.DoesNotContain("To Backpacks", Tooltip());
        Gui.Hide();
        StandIn.Frame();
        // Hiding the window brings the container name back.
        Assert.True(Gui.m_containerName.enabled);
    }

    // ---- Store Nearby Plus

    [Fact]
    public void StoreNearbyPlusLetsTheReplacedModsStoreNearbyStoreCookedFood()
    {
        // Store Nearby stays off, so the replaced mod keeps running and its DepositButton is what
        // is pressed.
        Start(NoStoreNearby);
        Container chest = Chest(3f, "CookedMeat");
        Give("CookedMeat", 2, 0, 2);
        OpenInventory();

        Press("DepositButton", 2);
        // Cooked food is stored through the replaced mod's button: 1 + 2 = 3.
        Assert.Equal(3, Count(chest, "CookedMeat"));
    }

    [Fact]
    public void FoodAndPotionsFollowTheirSettingsNeverFromTheHotbarAndExtraSlotsStay()
    {
        Start(NoStoreNearby);
        Container chest = Chest(3f, "CookedMeat", "MeadHealth", "Wood");
        Give("CookedMeat", 2, 0, 0);
        Give("CookedMeat", 2, 0, 2);
        Give("MeadHealth", 2, 1, 2);
        Give("Wood", 5, 2, 2).m_gridPos = new Vector2i(0, 4);
        const string section = "Store Nearby Plus - 1 - Store Nearby";
        Set(section, "Store food", false);
        Set(section, "Store potions", false);
        OpenInventory();

        Press("DepositButton", 2);
        // With food and potions off, the hotbar meat never goes and the wood sits in an extra
        // slot, so nothing is stored.
        Assert.Equal("Nothing to store", Message);
        Set(section, "Store food", true);
        Set(section, "Store potions", true);
        Press("DepositButton", 2);
        // Only the meat in row 2 went (1 + 2 = 3), not the meat on the hotbar.
        Assert.Equal(3, Count(chest, "CookedMeat"));
        Assert.Equal(3, Count(chest, "MeadHealth"));
        Assert.Equal(5, Count(Mine, "Wood"));
        Set(section, "Leave extra slots alone", false);
        Press("DepositButton", 2);
        // With extra slots no longer left alone, the wood at y = 4 goes: 1 + 5 = 6.
        Assert.Equal(6, Count(chest, "Wood"));
    }

    [Fact]
    public void ItsCheckboxLeftOfPlaceStacksFollowsItsSettingsAndAnUntickedChestIsSkipped()
    {
        Start(NoStoreNearby);
        Container chest = Chest(3f, "Wood");
        Container cart = Chest(2f);
        // A Vagon component makes this container a cart, and a cart gets no checkbox.
        cart.m_wagon = cart.gameObject.AddComponent<Vagon>();
        Give("Wood", 5, 0, 2);
        Open(cart);
        Assert.Empty(Gui.m_container.GetComponentsInChildren<Toggle>(false));
        Open(chest);
        Toggle box = Gui.m_container.GetComponentsInChildren<Toggle>(false).Single();
        Assert.True(box.transform.localPosition.x < Gui.m_stackAllButton.transform.localPosition.x);

        const string section = "Store Nearby Plus - 2 - Chest checkbox";
        Set(section, "Size", 40f);
        // The Size setting applies at once to the open box, as both width and height.
        Assert.Equal(new Vector2(40f, 40f), ((RectTransform)box.transform).sizeDelta);
        Set(section, "Show checkbox", false);
        Assert.False(box.gameObject.activeSelf);
        Set(section, "Show checkbox", true);
        box.isOn = false;
        Gui.Hide();
        OpenInventory();
        Press("DepositButton", 2);
        Assert.Equal(5, Count(Mine, "Wood"));
    }

    // ---- Backpack Store Nearby

    [Fact]
    public void WithABackpackOpenTheDepositButtonStoresYourInventoryThenTheBag()
    {
        // Store Nearby is off, so the backpack deposit comes from the replaced mod's button with a
        // bag open.
        Start(NoStoreNearby);
        Container chest = Chest(3f, "Wood", "Stone");
        Inventory bag = OpenBackpack(Backpack(7));
        Give("Wood", 5, 0, 0, bag);
        Give("Stone", 5, 0, 1, bag);
        Give("Wood", 10, 0, 2);
        Give("Stone", 3, 0, 0);
        StandIn.Frame();
        Button button = Find("DepositButton");
        Assert.Same(Gui.m_container, button.transform.parent);

        Press("DepositButton", 4);
        // Wood: 1 in the chest + 5 from the bag + 10 from the inventory = 16. Stone: 1 + 5 from
        // the bag = 6. The 3 stone on the hotbar stay.
        Assert.Equal(16, Count(chest, "Wood"));
        Assert.Equal(6, Count(chest, "Stone"));
        Assert.Equal(0, bag.NrOfItems());
        Assert.Equal(3, Count(Mine, "Stone"));
        Gui.Hide();
        OpenInventory();
        // After the backpack window closes, the same button goes back under the player panel.
        Assert.Same(Gui.m_player, button.transform.parent);
    }
}
