// Stand-in for the BepInEx loader: the attributes that declare a plug-in and its dependencies.
using System;

namespace BepInEx
{
    /// <summary>Marks a BaseUnityPlugin as a plug-in the Chainloader loads.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        public string Name { get; }

        /// <summary>Null when the text is not a dotted numeric version; the Chainloader then skips the plug-in.</summary>
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }
    }

    /// <summary>
    /// Another plug-in that loads first when it is present. A hard dependency must be present:
    /// without it the plug-in is not loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }
}
