using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FentetorCore
{
    /// <summary>
    /// The base of every module: a component the plugin adds and destroys as the module's switch
    /// says. Config, Logger and ModuleHarmony are set before the module's own Awake runs. The
    /// Unity messages (Awake, Start, Update, OnDestroy, ...) are the modules' own.
    /// </summary>
    public abstract class FentetorModule : MonoBehaviour
    {
        private FentetorPlugin _plugin;
        private ModuleInfo _info;

        /// <summary>The module's settings, in the plugin's config file under "&lt;module name&gt; - &lt;section&gt;".</summary>
        public ModuleConfig Config { get; private set; }

        /// <summary>The log, named after the module.</summary>
        public ManualLogSource Logger { get; private set; }

        /// <summary>One Harmony per module, with the module's id, so switching it off removes exactly its patches.</summary>
        public Harmony ModuleHarmony { get; private set; }

        // The plugin that SwitchOffReplaced switched off, switched on again when this module stops.
        private BaseUnityPlugin _replaced;

        internal void Setup(FentetorPlugin plugin, ModuleInfo info)
        {
            _plugin = plugin;
            _info = info;
            Config = new ModuleConfig(plugin.Config, info.Name);
            Logger = new ManualLogSource(info.Name);
            ModuleHarmony = new Harmony(info.Id);
        }

        /// <summary>Applies the [HarmonyPatch] methods of <paramref name="type"/> through ModuleHarmony.</summary>
        protected Harmony PatchModule(Type type)
        {
            ModuleHarmony.CreateClassProcessor(type).Patch();
            return ModuleHarmony;
        }

        /// <summary>
        /// True the first time this module asks for <paramref name="key"/> on this install, false ever
        /// after: the keys asked for are kept in a file beside the config file.
        /// </summary>
        protected bool FirstTime(string key)
        {
            string path = Path.ChangeExtension(_plugin.Config.ConfigFilePath, "firsttime");
            string line = _info.Id + "|" + key;
            if (File.Exists(path) && File.ReadAllLines(path).Contains(line))
            {
                return false;
            }
            File.AppendAllLines(path, new[] { line });
            return true;
        }

        /// <summary>Switches off the plugin with <paramref name="guid"/>, when it is loaded, because this module replaces it.</summary>
        protected void SwitchOffReplaced(string guid, string name)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null)
            {
                return;
            }
            info.Instance.enabled = false;
            _replaced = info.Instance;
            Logger.LogInfo($"{name} is switched off: {_info.Name} replaces it.");
        }

        /// <summary>Switches the plugin that this module switched off back on, as the module stops.</summary>
        internal void SwitchOnReplaced()
        {
            if (_replaced != null)
            {
                _replaced.enabled = true;
            }
        }
    }
}
