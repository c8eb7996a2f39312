// Stand-in for the Unity engine: textures (not Unity itself; see README).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Linear = 1
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>
    /// A texture that keeps its pixels: RGBA32, row 0 at the bottom, as Unity stores them.
    /// Apply uploads nothing; the pixels stay readable.
    /// </summary>
    public class Texture2D : Texture
    {
        private readonly Color32[] pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// mipChain and linear are ignored: the stub keeps a single level of pixels, while Unity
        /// allocates a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("Texture size must be positive: " + width + "x" + height + ".");
            }

            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Out-of-range coordinates are dropped here, whereas Unity clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }

            pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length)
            {
                throw new ArgumentException("SetPixels32 needs " + pixels.Length + " colors.", nameof(colors));
            }

            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        /// <summary>Copies raw RGBA32 bytes, four per pixel, bottom row first.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            Span<byte> target = MemoryMarshal.AsBytes(pixels.AsSpan());
            if (data == null || data.Length < target.Length)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (needs " + target.Length + " bytes).", nameof(data));
            }

            data.AsSpan(0, target.Length).CopyTo(target);
        }

        /// <summary>The pixels themselves, seen as T (uint gives one RGBA32 texel each).</summary>
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            // mipLevel is ignored and the view always covers the full-size pixels, while Unity
            // returns the requested mip level.
            return new NativeArray<T>(() => MemoryMarshal.AsBytes(pixels.AsSpan()));
        }

        /// <summary>
        /// Reads from RenderTexture.active. The stand-in draws nothing, so the region reads as
        /// transparent black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            int w = (int)source.width;
            int h = (int)source.height;
            for (int y = Math.Max(0, destY); y < Math.Min(height, destY + h); y++)
            {
                for (int x = Math.Max(0, destX); x < Math.Min(width, destX + w); x++)
                {
                    pixels[y * width + x] = new Color32(0, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// makeNoLongerReadable is ignored too; in Unity it frees the readable copy so that later
        /// pixel reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>A real PNG (8-bit RGBA) of the pixels, top row first as PNG wants.</summary>
        public byte[] EncodeToPNG()
        {
            return PngWriter.Encode(width, height, pixels);
        }
    }

    /// <summary>
    /// A render target: holds its settings; nothing is ever drawn into it.
    /// </summary>
    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaryPool = new List<RenderTexture>();

        private bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        public int antiAliasing { get; set; } = 1;

        public bool Create()
        {
            created = true;
            return true;
        }

        public bool IsCreated()
        {
            return created;
        }

        public void Release()
        {
            created = false;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            for (int i = 0; i < temporaryPool.Count; i++)
            {
                RenderTexture pooled = temporaryPool[i];
                // Only width and height are matched, while Unity's pool also matches depth, format
                // and the other settings.
                if (pooled != null && pooled.width == width && pooled.height == height)
                {
                    temporaryPool.RemoveAt(i);
                    return pooled;
                }
            }

            var texture = new RenderTexture(width, height, depthBuffer, format);
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !temporaryPool.Contains(temp))
            {
                temporaryPool.Add(temp);
            }
        }
    }
}
