// Stand-in for the Unity engine: assets (textures, sprites, text). Art is
// blank: a texture keeps its size and settings, nothing is drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's texture, sprite and text assets; Texture2D keeps its size and a blank pixel
    /// array, and unlike Unity, LoadImage only reads the PNG or JPEG size without decoding pixels,
    /// and Apply uploads nothing.
    /// </summary>
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here, while Unity's texture keeps its
        /// format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { resize(width, height); }

        internal void resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }

        // Row by row from the bottom left, as Unity orders them.
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors) { System.Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG or JPEG header; anything else is not an image and fails, as in Unity.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null) return false;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                tex.resize(bigEndian(data, 16), bigEndian(data, 20));
                return true;
            }
            for (int i = 2; data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && i + 9 < data.Length; )
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xC3)
                {
                    tex.resize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                    return true;
                }
                i += 2 + ((data[i + 2] << 8) | data[i + 3]);
            }
            return false;
        }

        static int bigEndian(byte[] d, int at) { return (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3]; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        }
        /// <summary>
        /// The pixelsPerUnit, extrude and meshType arguments are dropped here, while Unity keeps
        /// pixelsPerUnit on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, border = border };
        }
    }
}
