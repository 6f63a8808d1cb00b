// Stand-in for the Unity engine's TextMesh Pro text (namespace TMPro). There is no font
// rendering: a character is half the font size wide and a line one font size tall.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        MidlineLeft,
        Bottom,
    }

    public enum TextOverflowModes
    {
        Overflow,
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public Material fontSharedMaterial { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public TextAlignmentOptions alignment { get; set; }

        /// <summary>The size the text needs at the current font size: x the longest line, y the lines.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Vector2.zero;
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines)
                longest = Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
