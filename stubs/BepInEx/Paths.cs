// Stand-in for the BepInEx loader: the folders it works in.
namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The folder of the config files (the game's BepInEx/config); the host sets it.</summary>
        public static string ConfigPath { get; set; }
    }
}
