using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The engine and the game are one static world: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvaRex.Tests
{
    /// <summary>Loads the plug-in as the host does: a fresh game folder, the Chainloader, then the game's world.</summary>
    internal static class Loader
    {
        public static readonly string[] Companions =
            { "AdventureBackpacks", "LocalCraftFromStoragePrime", "EpicLoot", "EquipmentSlots", "ValheimLegends", "BetterArchery" };

        private static string _game;

        /// <summary>
        /// A fresh world with the plug-in and every companion but those left out; config holds lines
        /// of the plug-in's config file written before it loads ("[Modules]", "Store Nearby = false").
        /// prefabs makes item prefabs before the player is loaded.
        /// </summary>
        public static void Start(string config = null, string[] leftOut = null, Action prefabs = null, byte[] player = null)
        {
            // Patches of an earlier world are removed, as a fresh game process would have none.
            new Harmony("NorvaRex.Tests").UnpatchAll();
            StandIn.Reset();
            BepInEx.Logging.Logger.Clear();
            if (_game != null && Directory.Exists(_game))
                Directory.Delete(_game, true);
            _game = Path.Combine(Path.GetTempPath(), "norvarex-tests-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(_game, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (config != null)
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), config);

            var paths = Companions.Except(leftOut ?? new string[0])
                .Select(name => Path.Combine(AppContext.BaseDirectory, name + ".dll"))
                .Prepend(typeof(Plugin).Assembly.Location);
            Chainloader.Start(paths.ToArray());
            StandInGame.Start(player, prefabs);
            StandIn.Frame();
        }

        public static Plugin Plugin => (Plugin)Chainloader.PluginInfos[Plugin.Guid].Instance;

        /// <summary>A setting of the plug-in's config file, by its full section name.</summary>
        public static ConfigEntryBase Setting(string section, string key) =>
            Plugin.Config.First(pair => pair.Key.Section == section && pair.Key.Key == key).Value;

        public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);
    }
}
