using BepInEx.Configuration;

namespace FentetorCore
{
    /// <summary>
    /// A module's view of the plugin's one config file: every section it binds is kept as
    /// "&lt;module name&gt; - &lt;section&gt;", so modules never clash and each one's settings stay together.
    /// </summary>
    public class ModuleConfig
    {
        private readonly ConfigFile _file;
        private readonly string _module;

        public ModuleConfig(ConfigFile file, string module)
        {
            _file = file;
            _module = module;
        }

        /// <summary>The plugin's config file, shared by all its modules.</summary>
        public string ConfigFilePath => _file.ConfigFilePath;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return _file.Bind(Section(section), key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            return _file.Bind(Section(section), key, defaultValue, description);
        }

        /// <summary>Reads the file again; bound settings take the values found there.</summary>
        public void Reload()
        {
            _file.Reload();
        }

        private string Section(string section) => _module + " - " + section;
    }
}
