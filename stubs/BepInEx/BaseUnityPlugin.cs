// Stand-in for the BepInEx loader: the base class of every plug-in.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A plug-in: a MonoBehaviour on the loader's manager object. Everything is set up in the
    /// constructor, so Info, Config and Logger are ready when the plug-in's own Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            if (Paths.ConfigPath == null)
                throw new InvalidOperationException("Paths.ConfigPath is not set; the host sets it before any plug-in is made.");

            // The Chainloader registers the info before it adds the component; a plug-in made
            // some other way gets an info of its own.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                Info = info;
                if (Info.Instance == null)
                    Info.Instance = this;
            }
            else
            {
                Info = new PluginInfo(GetType(), metadata, GetType().GetCustomAttributes<BepInDependency>(false).ToArray(),
                    GetType().Assembly.Location);
                Info.Instance = this;
            }

            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}
