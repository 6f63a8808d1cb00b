// Stand-in for the Local Craft From Storage Prime mod: the plug-in and its settings. Of the mod the
// stand-in has its Store Nearby: a deposit button under the player's inventory that puts the
// player's items into the chests nearby that already hold them (see Deposit.cs), run as a storage
// operation that holds those chests while it works (see ContainerAccess.cs).
using BepInEx;
using BepInEx.Configuration;

namespace LocalCraftFromStoragePrime
{
    [BepInPlugin("LuminairPrime.valheim.localcraftfromstorageprime", "Local Craft From Storage Prime", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static RuntimeSettings Settings { get; private set; }

        private void Awake()
        {
            Settings = new RuntimeSettings(Config);
        }

        // The inventory window is made after the plug-ins load, so the button follows it from here:
        // made when the window exists, shown while it may be used. The operation under way runs on.
        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null)
            {
                DepositButton.RefreshVisibility(gui);
            }
            ContainerAccessService.Tick();
            DepositButton.RefreshOperationState();
        }
    }

    /// <summary>The settings as they are now (read from the config entries each time).</summary>
    public class RuntimeSettings
    {
        private readonly ConfigEntry<bool> m_enabled;
        private readonly ConfigEntry<bool> m_depositEnabled;
        internal readonly ConfigEntry<float> Distance;
        internal readonly ConfigEntry<string> AlwaysKeep;
        internal readonly ConfigEntry<string> AlwaysSend;
        internal readonly ConfigEntry<int> KeepInventoryRows;

        internal RuntimeSettings(ConfigFile config)
        {
            m_enabled = config.Bind("01 - General", "Enabled", true, "The whole mod on or off.");
            m_depositEnabled = config.Bind("05 - Store Nearby", "Enabled", true, "The Store Nearby button under your inventory.");
            Distance = config.Bind("05 - Store Nearby", "Distance", 20f, "How far (m) a chest may be.");
            AlwaysKeep = config.Bind("05 - Store Nearby", "AlwaysKeep", "", "Item or prefab names that always stay with you, comma-separated.");
            AlwaysSend = config.Bind("05 - Store Nearby", "AlwaysSend", "", "Item or prefab names that go even when their kind stays, comma-separated.");
            KeepInventoryRows = config.Bind("05 - Store Nearby", "KeepInventoryRows", 0, "Rows below the hotbar that stay with you (the hotbar always stays).");
        }

        public bool Enabled => m_enabled.Value;

        public bool DepositEnabled => m_depositEnabled.Value;
    }
}
