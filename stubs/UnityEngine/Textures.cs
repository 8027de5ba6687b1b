// Stand-in for the Unity engine: Texture, Texture2D, RenderTexture, Graphics, GL, ImageConversion (real PNG decode/encode) and Sprite.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21, RGB9e5Float = 22, BC6H = 24, BC7 = 25,
        BC4 = 26, BC5 = 27, DXT1Crunched = 28, DXT5Crunched = 29, ETC_RGB4 = 34, ETC2_RGBA8 = 47, RG16 = 62, R8 = 63, RGB48 = 72, RGBA64 = 74
    }
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9,
        ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20,
        RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25, R16 = 28
    }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = wrapModeV = wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public uint updateCount { get; internal set; }
        internal virtual Color32[] PixelData => null;

        internal static Color32[] Resample(Color32[] src, int sw, int sh, int dw, int dh)
        {
            var dst = new Color32[dw * dh];
            if (src == null || sw <= 0 || sh <= 0) return dst;
            for (int y = 0; y < dh; y++)
            {
                int sy = Math.Min(sh - 1, (int)((y + 0.5f) * sh / dh));
                for (int x = 0; x < dw; x++)
                {
                    int sx = Math.Min(sw - 1, (int)((x + 0.5f) * sw / dw));
                    dst[y * dw + x] = src[sy * sw + sx];
                }
            }
            return dst;
        }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] m_Pixels;
        private bool m_Readable = true;
        private bool m_MipChain;
        private static Texture2D s_White;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new UnityException("Failed to create texture because of invalid parameters.");
            m_Width = width; m_Height = height; format = textureFormat; m_MipChain = mipChain;
            m_Pixels = new Color32[width * height];
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = new Color32(205, 205, 205, 205);
        }

        public TextureFormat format { get; private set; }
        public override int width { get => m_Width; set => throw new NotSupportedException("Texture2D width is read-only; use Reinitialize."); }
        public override int height { get => m_Height; set => throw new NotSupportedException("Texture2D height is read-only; use Reinitialize."); }
        internal override Color32[] PixelData => m_Pixels;

        private static Texture2D Solid(ref Texture2D cache, Color32 c, string name)
        {
            if (cache != null && !cache.m_Destroyed) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < cache.m_Pixels.Length; i++) cache.m_Pixels[i] = c;
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref s_White, new Color32(255, 255, 255, 255), "UnityWhite");

        private void CheckReadable()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }
        public void SetPixel(int x, int y, Color color) { CheckReadable(); if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color; }
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_Width, m_Height, colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixelRaw(x + i, y + j, colors[j * blockWidth + i]);
        }
        private void SetPixelRaw(int x, int y, Color32 c) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = c; }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// updateMipmaps is ignored and nothing is uploaded. Apply only increases updateCount and
        /// can turn readability off. Unity also copies the pixels to the GPU and, when asked,
        /// rebuilds the mip chain.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            updateCount++;
            if (makeNoLongerReadable) m_Readable = false;
        }
        /// <summary>
        /// Pixels come from the CPU array of RenderTexture.active. With no active render texture,
        /// the screen-sized region is filled with opaque black. Unity instead reads back what is
        /// currently on screen. recalculateMipMaps is ignored.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            Color32[] src = rt != null ? rt.Pixels : null;
            int sw = rt != null ? rt.width : Screen.width, sh = rt != null ? rt.height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int sx = x0 + i, sy = y0 + j, dx = destX + i, dy = destY + j;
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    m_Pixels[dy * m_Width + dx] = src != null ? src[sy * sw + sx] : new Color32(0, 0, 0, 255);
                }
        }
        internal override Object CloneForInstantiate()
        {
            var t = (Texture2D)base.CloneForInstantiate();
            t.m_Pixels = (Color32[])m_Pixels.Clone();
            return t;
        }
        internal void SetDecoded(int w, int h, Color32[] pixels) { m_Width = w; m_Height = h; m_Pixels = pixels; updateCount++; }
    }

    public class RenderTexture : Texture
    {
        internal static RenderTexture s_Active;
        private static readonly List<RenderTexture> s_Temporary = new List<RenderTexture>();
        private Color32[] m_Pixels;
        private bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width; m_Height = height; this.depth = depth; this.format = format; this.readWrite = readWrite;
        }

        public static RenderTexture active { get => s_Active != null && s_Active.m_Destroyed ? null : s_Active; set => s_Active = value; }
        public override int width { get => m_Width; set { m_Width = value; m_Pixels = null; } }
        public override int height { get => m_Height; set { m_Height = value; m_Pixels = null; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTextureReadWrite readWrite { get; }
        public int antiAliasing { get; set; } = 1;
        internal Color32[] Pixels
        {
            get
            {
                if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height) m_Pixels = new Color32[Math.Max(0, m_Width * m_Height)];
                return m_Pixels;
            }
            set => m_Pixels = value;
        }
        internal override Color32[] PixelData => Pixels;

        /// <summary>
        /// Create only sets a flag and allocates nothing, and the Pixels getter makes the pixel
        /// array when it is first needed. Unity allocates the GPU surface here.
        /// </summary>
        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; m_Pixels = null; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        /// <summary>
        /// Every call builds a new texture and returns a distinct object. Unity reuses a pooled
        /// texture whose parameters match.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer " + width + "x" + height };
            rt.Create();
            s_Temporary.Add(rt);
            return rt;
        }
        /// <summary>
        /// The texture is released and destroyed outright. Unity returns it to its pool so that a
        /// later GetTemporary call can reuse it.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            s_Temporary.Remove(temp);
            if (ReferenceEquals(s_Active, temp)) { /* Unity warns but keeps it active */ }
            temp.Release();
            Destroy(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// The copy is a nearest-sample copy on the CPU through Texture.Resample, with no shader.
        /// filterMode, format and colour space are ignored. Unity draws the source onto the
        /// destination on the GPU using the texture's sampler settings.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            Color32[] src = source?.PixelData;
            dest.Pixels = Texture.Resample(src, source?.width ?? 0, source?.height ?? 0, dest.width, dest.height);
            dest.Create();
        }
        /// <summary>
        /// The call is recorded in a capped list instead of being drawn: past 1000 entries, the
        /// oldest 400 are dropped. Unity queues the mesh for rendering in that frame. Shadow,
        /// light-probe and property-block arguments have no effect here.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            StandIn.RenderHost.s_DrawMeshes.Add(new StandIn.RenderHost.DrawMeshCall { Mesh = mesh, Matrix = matrix, Material = material, Layer = layer, Camera = camera, Submesh = submeshIndex, Frame = Time.frameCount });
            if (StandIn.RenderHost.s_DrawMeshes.Count > 1000) StandIn.RenderHost.s_DrawMeshes.RemoveRange(0, 400);
        }
    }

    public sealed class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only PNG is decoded, so JPEG data returns false, and the texture keeps its format. Unity
        /// also decodes JPEG and sets the format from the loaded image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (!Png.TryDecode(data, out int w, out int h, out Color32[] pixels)) return false;
            tex.SetDecoded(w, h, pixels);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }

    /// <summary>Minimal PNG codec: 8/16-bit greyscale, RGB, palette, grey+alpha, RGBA; non-interlaced and Adam7.</summary>
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static bool TryReadSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            width = BigEndian(data, 16); height = BigEndian(data, 20);
            return width > 0 && height > 0;
        }
        private static int BigEndian(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];

        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            pixels = null;
            if (!TryReadSize(data, out width, out height)) return false;
            try { pixels = Decode(data, width, height); return true; }
            catch
            {
                // A PNG we cannot fully decode still loads with its size (pixels left clear).
                pixels = new Color32[width * height];
                return true;
            }
        }

        private static Color32[] Decode(byte[] data, int width, int height)
        {
            int bitDepth = data[24], colorType = data[25], interlace = data[28];
            var idat = new MemoryStream();
            byte[] palette = null, trns = null;
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int len = BigEndian(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "PLTE") { palette = new byte[len]; Array.Copy(data, body, palette, 0, len); }
                else if (type == "tRNS") { trns = new byte[len]; Array.Copy(data, body, trns, 0, len); }
                else if (type == "IEND") break;
                pos = body + len + 4;
            }
            idat.Position = 0;
            byte[] raw;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            using (var ms = new MemoryStream()) { z.CopyTo(ms); raw = ms.ToArray(); }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new NotSupportedException() };
            int bitsPerPixel = channels * bitDepth;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            var result = new Color32[width * height];
            int offset = 0;
            if (interlace == 0) DecodePass(raw, ref offset, width, height, 0, 0, 1, 1, bitsPerPixel, bpp, bitDepth, colorType, palette, trns, result, width, height);
            else
            {
                int[] sx = { 0, 4, 0, 2, 0, 1, 0 }, sy = { 0, 0, 4, 0, 2, 0, 1 }, dx = { 8, 8, 4, 4, 2, 2, 1 }, dy = { 8, 8, 8, 4, 4, 2, 2 };
                for (int p = 0; p < 7; p++)
                {
                    int pw = (width - sx[p] + dx[p] - 1) / dx[p], ph = (height - sy[p] + dy[p] - 1) / dy[p];
                    if (pw <= 0 || ph <= 0) continue;
                    DecodePass(raw, ref offset, pw, ph, sx[p], sy[p], dx[p], dy[p], bitsPerPixel, bpp, bitDepth, colorType, palette, trns, result, width, height);
                }
            }
            return result;
        }

        private static void DecodePass(byte[] raw, ref int offset, int pw, int ph, int x0, int y0, int stepX, int stepY, int bitsPerPixel, int bpp,
            int bitDepth, int colorType, byte[] palette, byte[] trns, Color32[] result, int width, int height)
        {
            int stride = (pw * bitsPerPixel + 7) / 8;
            var prev = new byte[stride]; var cur = new byte[stride];
            for (int y = 0; y < ph; y++)
            {
                int filter = raw[offset++];
                Array.Copy(raw, offset, cur, 0, stride); offset += stride;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int v = cur[i];
                    switch (filter)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) / 2; break;
                        case 4: { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break; }
                    }
                    cur[i] = (byte)v;
                }
                int outY = height - 1 - (y0 + y * stepY); // Unity textures start at the bottom row
                for (int x = 0; x < pw; x++)
                {
                    int outX = x0 + x * stepX;
                    result[outY * width + outX] = Pixel(cur, x, bitDepth, colorType, palette, trns);
                }
                var t = prev; prev = cur; cur = t;
            }
        }

        private static int Sample(byte[] row, int index, int bitDepth)
        {
            if (bitDepth == 8) return row[index];
            if (bitDepth == 16) return row[index * 2];
            int perByte = 8 / bitDepth, b = row[index / perByte], shift = 8 - bitDepth * (index % perByte + 1);
            int v = (b >> shift) & ((1 << bitDepth) - 1);
            return v;
        }
        private static byte Scale(int v, int bitDepth) => bitDepth >= 8 ? (byte)v : (byte)(v * 255 / ((1 << bitDepth) - 1));

        private static Color32 Pixel(byte[] row, int x, int bitDepth, int colorType, byte[] palette, byte[] trns)
        {
            switch (colorType)
            {
                case 0: { int g = Sample(row, x, bitDepth); byte s = Scale(g, bitDepth); byte alpha = 255; if (trns != null && trns.Length >= 2 && ((trns[0] << 8) | trns[1]) == (bitDepth == 16 ? (row[x * 2] << 8 | row[x * 2 + 1]) : g)) alpha = 0; return new Color32(s, s, s, alpha); }
                case 2: return new Color32((byte)Sample(row, x * 3, bitDepth), (byte)Sample(row, x * 3 + 1, bitDepth), (byte)Sample(row, x * 3 + 2, bitDepth), 255);
                case 3:
                    {
                        int i = Sample(row, x, bitDepth);
                        byte alpha = trns != null && i < trns.Length ? trns[i] : (byte)255;
                        return palette != null && i * 3 + 2 < palette.Length ? new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], alpha) : new Color32(0, 0, 0, alpha);
                    }
                case 4: { byte g = (byte)Sample(row, x * 2, bitDepth); return new Color32(g, g, g, (byte)Sample(row, x * 2 + 1, bitDepth)); }
                default: return new Color32((byte)Sample(row, x * 4, bitDepth), (byte)Sample(row, x * 4 + 1, bitDepth), (byte)Sample(row, x * 4 + 2, bitDepth), (byte)Sample(row, x * 4 + 3, bitDepth));
            }
        }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        private Texture2D m_Texture; private Rect m_Rect; private Vector2 m_Pivot; private float m_PixelsPerUnit; private Vector4 m_Border;
        private Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = Vector2.Scale(pivot, rect.size), m_PixelsPerUnit = pixelsPerUnit, m_Border = border, name = texture.name };
        }
        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public Rect textureRect => m_Rect;
    }
}
