// Stand-in for the Unity engine: textures, sprites and materials, as data holders (there is no
// GPU to upload to).
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32,
    }

    public enum FilterMode
    {
        Bilinear,
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal readonly int m_width;
        internal readonly int m_height;
        internal Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color32[width * height];
        }

        /// <summary>Row by row from the bottom; one colour per pixel.</summary>
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_width * m_height)
                throw new ArgumentException("SetPixels32 needs one colour per pixel.", nameof(colors));
            m_pixels = (Color32[])colors.Clone();
        }

        // The pixels are kept on the texture itself; there is nothing to upload.
        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D m_texture;
        internal Rect m_rect;
        internal Vector2 m_pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null)
                throw new ArgumentNullException(nameof(texture));
            return new Sprite { m_texture = texture, m_rect = rect, m_pivot = pivot };
        }
    }

    public class Material : Object
    {
    }
}
