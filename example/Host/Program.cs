using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

// The loader's part, and no more: a game folder in a temporary directory, the plug-in and the
// companion stand-ins handed to the Chainloader, the game's world made, frames run for a moment;
// then the log (which modules started, which were left off and why) and the config file's path.
string game = Path.Combine(Path.GetTempPath(), "norvarex-" + Guid.NewGuid().ToString("N"));
string plugins = Path.Combine(game, "BepInEx", "plugins");
Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
Directory.CreateDirectory(plugins);
Directory.CreateDirectory(Paths.ConfigPath);

string[] names = { "NorvaRex", "AdventureBackpacks", "LocalCraftFromStoragePrime", "EpicLoot", "EquipmentSlots", "ValheimLegends", "BetterArchery" };
foreach (string name in names)
    File.Copy(Path.Combine(AppContext.BaseDirectory, name + ".dll"), Path.Combine(plugins, name + ".dll"));

Chainloader.Start(names.Select(name => Path.Combine(plugins, name + ".dll")).ToArray());
StandInGame.Start();
StandIn.Frames(50);

Console.WriteLine();
Console.WriteLine("Config file: " + Chainloader.PluginInfos["fentetor.valheim.qol"].Instance.Config.ConfigFilePath);
