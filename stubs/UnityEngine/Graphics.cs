// Stand-in for the Unity engine: textures, materials and drawing, done on the CPU with plain
// loops. Pixels are stored row 0 at the bottom, as Unity's textures are.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32, ARGBHalf, RGB111110Float }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float f) => new Color(x.r * f, x.g * f, x.b * f, x.a * f);
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true here; in Unity the answer depends on the graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public class Texture : Object
    {
        internal Color[] pixels;

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// In Unity only Texture2D has GetPixel and SetPixel, and out-of-range coordinates wrap or
        /// clamp by wrapMode; here any Texture has them, and x equal to width reads pixel (0, y +
        /// 1).
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }

        private int Wrap(int i, int size) =>
            wrapMode == TextureWrapMode.Repeat ? ((i % size) + size) % size : Math.Max(0, Math.Min(size - 1, i));

        // Samples at texture coordinates u, v (0..1 spans the texture) by filterMode and wrapMode.
        internal Color Sample(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            if (filterMode == FilterMode.Point)
                return GetPixel(Wrap((int)Math.Floor(x + 0.5f), width), Wrap((int)Math.Floor(y + 0.5f), height));
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = GetPixel(Wrap(x0, width), Wrap(y0, height)) * (1 - fx) + GetPixel(Wrap(x0 + 1, width), Wrap(y0, height)) * fx;
            Color top = GetPixel(Wrap(x0, width), Wrap(y0 + 1, height)) * (1 - fx) + GetPixel(Wrap(x0 + 1, width), Wrap(y0 + 1, height)) * fx;
            return bottom * (1 - fy) + top * fy;
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : base(width, height) { }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>
        /// Empty: sampling reads the pixels array directly, so SetPixels32 shows at once, whereas
        /// Unity needs Apply to upload the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; private set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height)
        {
            this.format = format;
            wrapMode = TextureWrapMode.Clamp;
        }

        public bool Create() => true;

        /// <summary>
        /// Always a new texture, and ReleaseTemporary drops nothing; Unity keeps a pool of
        /// temporary textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Shader : Object
    {
        private static readonly string[] Known = { "UI/Default", "Sprites/Default" };

        public bool isSupported => true;

        public static Shader Find(string name) => Array.IndexOf(Known, name) >= 0 ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        public Texture mainTexture { get; set; }

        public Material(Shader shader) { }

        public bool SetPass(int pass)
        {
            GL.material = this;
            return true;
        }
    }

    public static class Graphics
    {
        // Copies source into dest, resampled by the source's filterMode.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest draws nothing here; Unity's Blit to a null dest draws to the screen.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.SetPixel(x, y, source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height));
        }
    }

    // Immediate-mode drawing of axis-aligned quads into RenderTexture.active: the material's
    // mainTexture times the vertex colour, alpha-blended over the target (as UI/Default does).
    public static class GL
    {
        public const int QUADS = 7;

        internal static Material material;
        private static Color color = UnityEngine.Color.white;
        private static float texU, texV;
        private static readonly List<float[]> vertices = new List<float[]>();

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        /// <summary>
        /// The mode is ignored and every four vertices make a quad; Unity also draws lines and
        /// triangles.
        /// </summary>
        public static void Begin(int mode) { vertices.Clear(); }
        public static void Color(Color c) { color = c; }
        public static void TexCoord2(float x, float y) { texU = x; texV = y; }

        public static void Vertex3(float x, float y, float z)
        {
            vertices.Add(new[] { x, y, texU, texV, color.r, color.g, color.b, color.a });
        }

        public static void End()
        {
            for (int i = 0; i + 3 < vertices.Count; i += 4)
                DrawQuad(vertices.GetRange(i, 4));
            vertices.Clear();
        }

        private static void DrawQuad(List<float[]> quad)
        {
            RenderTexture target = RenderTexture.active;
            Texture texture = material?.mainTexture;
            if (target == null) return;
            float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
            foreach (float[] v in quad)
            {
                x0 = Math.Min(x0, v[0]); x1 = Math.Max(x1, v[0]);
                y0 = Math.Min(y0, v[1]); y1 = Math.Max(y1, v[1]);
            }
            // The texture coordinates at the corners (left/right, bottom/top).
            float[] lb = Corner(quad, x0, y0), rb = Corner(quad, x1, y0), lt = Corner(quad, x0, y1), rt = Corner(quad, x1, y1);
            // Only the first vertex's colour tints the whole quad, where Unity blends the four
            // vertex colours across it.
            var tint = new Color(quad[0][4], quad[0][5], quad[0][6], quad[0][7]);
            for (int py = 0; py < target.height; py++)
                for (int px = 0; px < target.width; px++)
                {
                    float sx = ((px + 0.5f) / target.width - x0) / (x1 - x0);
                    float sy = ((py + 0.5f) / target.height - y0) / (y1 - y0);
                    if (sx < 0 || sx > 1 || sy < 0 || sy > 1) continue;
                    float u = Lerp2(lb[2], rb[2], lt[2], rt[2], sx, sy), v = Lerp2(lb[3], rb[3], lt[3], rt[3], sx, sy);
                    Color src = (texture != null ? texture.Sample(u, v) : UnityEngine.Color.white) * tint;
                    target.SetPixel(px, py, src * src.a + target.GetPixel(px, py) * (1 - src.a));
                }
        }

        private static float[] Corner(List<float[]> quad, float x, float y) =>
            quad.Find(v => v[0] == x && v[1] == y) ?? quad[0];

        private static float Lerp2(float lb, float rb, float lt, float rt, float sx, float sy) =>
            (lb * (1 - sx) + rb * sx) * (1 - sy) + (lt * (1 - sx) + rt * sx) * sy;
    }
}
