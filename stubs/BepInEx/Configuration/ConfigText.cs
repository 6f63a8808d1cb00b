// Stand-in for the BepInEx loader: how each kind of setting is written as text in a config file.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class ConfigText
    {
        /// <summary>The kinds of setting a config file holds.</summary>
        public static bool Supports(Type type)
        {
            return type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string)
                || type.IsEnum || type == typeof(KeyboardShortcut);
        }

        public static string Write(object value, Type type)
        {
            if (type == typeof(bool))
                return (bool)value ? "true" : "false";
            if (type == typeof(int))
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            // The invariant culture, so a file reads the same on a machine with a decimal comma.
            if (type == typeof(float))
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(string))
                return Escape((string)value ?? "");
            // Enums by name, and KeyboardShortcut as its key names.
            return value.ToString();
        }

        /// <summary>False when the text is not a value of the type; the setting then keeps its value.</summary>
        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool) && bool.TryParse(text, out bool flag))
                value = flag;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                value = number;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float real))
                value = real;
            else if (type == typeof(string))
                value = Unescape(text);
            else if (type == typeof(KeyboardShortcut))
                value = KeyboardShortcut.Deserialize(text);
            else if (type.IsEnum && text.Length > 0 && char.IsLetter(text[0]))
            {
                try
                {
                    value = Enum.Parse(type, text, true);
                }
                catch (ArgumentException)
                {
                }
            }
            return value != null;
        }

        // A value lives on one line of the file, so line breaks (and the backslash that marks them) are escaped.
        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                    result.Append(c);
            }
            return result.ToString();
        }
    }
}
