using System;

namespace FentetorCore
{
    /// <summary>
    /// One entry of a plugin's module list: the module's type (a FentetorModule), its display name,
    /// its own id (also its Harmony id), the description shown with its switch, and the GUIDs of the
    /// mods it needs, if any.
    /// </summary>
    public class ModuleInfo
    {
        public Type Type { get; }
        public string Name { get; }
        public string Id { get; }
        public string Description { get; }
        public string[] Requires { get; }

        public ModuleInfo(Type type, string name, string id, string description, string[] requires = null)
        {
            Type = type;
            Name = name;
            Id = id;
            Description = description;
            Requires = requires ?? new string[0];
        }
    }
}
