using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace FentetorCore
{
    /// <summary>
    /// A plugin made of modules: each listed module gets an on/off switch in the plugin's config and
    /// runs while it is on and every mod it needs is loaded. Switching it off while the game runs
    /// destroys the module and removes its patches; switching it on starts it again.
    /// </summary>
    public abstract class FentetorPlugin : BaseUnityPlugin
    {
        protected abstract ModuleInfo[] Modules { get; }

        private readonly Dictionary<ModuleInfo, FentetorModule> _running = new Dictionary<ModuleInfo, FentetorModule>();

        private void Awake()
        {
            foreach (ModuleInfo module in Modules)
            {
                ConfigEntry<bool> on = Config.Bind("Modules", module.Name, true, module.Description);
                on.SettingChanged += (_, _) => Switch(module, on.Value);
                Switch(module, on.Value);
            }
        }

        private void Switch(ModuleInfo module, bool on)
        {
            _running.TryGetValue(module, out FentetorModule running);
            if (!on)
            {
                if (running == null)
                {
                    Logger.LogInfo($"{module.Name} is off: switched off in the config.");
                    return;
                }
                // The patches go at once; the component's OnDestroy runs when Unity destroys it.
                running.ModuleHarmony.UnpatchAll(running.ModuleHarmony.Id);
                running.SwitchOnReplaced();
                Destroy(running.gameObject);
                _running.Remove(module);
                Logger.LogInfo($"{module.Name} stopped.");
                return;
            }
            if (running != null)
            {
                return;
            }
            string[] missing = module.Requires.Where(guid => !Chainloader.PluginInfos.ContainsKey(guid)).ToArray();
            if (missing.Length > 0)
            {
                Logger.LogInfo($"{module.Name} is off: it needs {string.Join(", ", missing)}, which is not loaded.");
                return;
            }
            // Made inactive, so that the module's Awake waits until Setup has given it its config, log and Harmony.
            var go = new GameObject(module.Name);
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            try
            {
                var component = (FentetorModule)go.AddComponent(module.Type);
                component.Setup(this, module);
                _running[module] = component;
                go.SetActive(true);
                Logger.LogInfo($"{module.Name} started.");
            }
            catch (Exception e)
            {
                Logger.LogError($"{module.Name} could not start: {e}");
            }
        }
    }
}
