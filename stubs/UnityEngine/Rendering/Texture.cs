// Stand-in for Unity's engine (UnityEngine): textures. Nothing is drawn: a texture keeps its size, its
// sampling settings and (for Texture2D) the pixels set on it; LoadImage reads the size of a PNG or JPEG.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureMemoryless { None = 0, Color = 1, Depth = 2, MSAA = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[Math.Max(0, width * height)];
        }

        /// <summary>A 4×4 white texture, as Unity's.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                Array.Fill(white.pixels, Color.white);
                return white;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size.");
            colors.CopyTo(pixels, 0);
        }

        /// <summary>Uploads nothing (there is no GPU); the pixels stay as set.</summary>
        public void Apply() { }

        /// <summary>Takes the size of a PNG or JPEG image; false (and the texture unchanged) for other data.</summary>
        public bool LoadImage(byte[] data)
        {
            if (!ImageSize(data, out int w, out int h)) return false;
            width = w;
            height = h;
            pixels = new Color[w * h];
            return true;
        }

        private static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null) return false;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            for (int i = 2; i + 9 < d.Length;)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                int length = d[i + 2] << 8 | d[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    h = d[i + 5] << 8 | d[i + 6];
                    w = d[i + 7] << 8 | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + length;
            }
            return false;
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool bindMS { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public RenderTextureMemoryless memoryless { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(RenderTextureDescriptor desc)
        {
            descriptor = desc;
            width = desc.width;
            height = desc.height;
            graphicsFormat = desc.graphicsFormat;
        }

        public RenderTextureDescriptor descriptor { get; }
        public GraphicsFormat graphicsFormat { get; set; }

        /// <summary>There is no GPU memory to take: a texture of positive size is "created" at once.</summary>
        public bool Create() => width > 0 && height > 0;
        public void Release() { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0 }
}
