// Stand-in for the BepInEx loader: what the loader knows about one plug-in.
using System;
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        /// <summary>The loaded plug-in; null until it is made, and when it failed to load.</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        public BepInPlugin Metadata { get; }

        public IEnumerable<BepInDependency> Dependencies { get; }

        /// <summary>The path of the assembly the plug-in came from.</summary>
        public string Location { get; }

        internal Type Type { get; }

        internal PluginInfo(Type type, BepInPlugin metadata, IEnumerable<BepInDependency> dependencies, string location)
        {
            Type = type;
            Metadata = metadata;
            Dependencies = dependencies;
            Location = location;
        }

        public override string ToString()
        {
            return Metadata.Name + " " + Metadata.Version;
        }
    }
}
