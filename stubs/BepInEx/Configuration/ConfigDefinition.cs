// Stand-in for the BepInEx loader: the section and key that name one setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }

        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Characters the file format gives a meaning would make the setting unreadable on the
            // next load, and so would spaces at either end, which reading trims off.
            Check(section, "section", "[]\r\n");
            Check(key, "key", "=[]\r\n");
            Section = section;
            Key = key;
        }

        private static void Check(string text, string what, string forbidden)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("A config " + what + " must not be empty.");
            if (text.Trim() != text || text.IndexOfAny(forbidden.ToCharArray()) >= 0)
                throw new ArgumentException($"The config {what} \"{text}\" has spaces at an end or one of the characters {forbidden.Trim()}.");
        }

        public bool Equals(ConfigDefinition other)
        {
            return other is object && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return Section.GetHashCode() * 31 + Key.GetHashCode();
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }
}
