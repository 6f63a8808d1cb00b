// Stand-in for the BepInEx loader: a key setting, one main key and the keys held with it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _modifiers;

        /// <summary>KeyCode.None when nothing is bound.</summary>
        public KeyCode MainKey { get; }

        /// <summary>The keys that must be held together with the main key.</summary>
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Without a main key nothing is bound, so modifiers alone mean nothing either.
            _modifiers = mainKey == KeyCode.None
                ? new KeyCode[0]
                : (modifiers ?? new KeyCode[0]).Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        /// <summary>The file's form: Unity key names joined with " + ", main key first; empty when nothing is bound.</summary>
        public override string ToString()
        {
            if (MainKey == KeyCode.None)
                return "";
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        }

        /// <summary>Reads the form ToString writes; text naming no known key gives Empty.</summary>
        internal static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string part in (text ?? "").Split('+'))
            {
                string name = part.Trim();
                if (name.Length == 0)
                    continue;
                // Names only: a number would pick a key by its value.
                if (!char.IsLetter(name[0]) || !Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
                    return Empty;
                keys.Add(key);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other)
        {
            // The order the modifiers are held in does not matter.
            return MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Modifiers.Aggregate((int)MainKey, (hash, k) => hash ^ ((int)k * 397));
        }
    }
}
