using UnityEngine;

namespace KrashSimFX
{
    /// <summary>
    /// Settings for the screen effect. Values within 0.001 of their off value count as off, so
    /// float noise never enables a pass.
    /// </summary>
    internal struct ScreenLook
    {
        internal readonly int SimFps;
        internal readonly float Shutter;
        internal readonly float Scale;
        internal readonly float ScanlineStrength;
        internal readonly int ScanlineSize;
        internal readonly float BandStrength;

        internal ScreenLook(int simFps, float shutter, float scale,
            float scanlineStrength, int scanlineSize, float bandStrength)
        {
            SimFps = simFps;
            Shutter = shutter;
            Scale = scale;
            ScanlineStrength = scanlineStrength;
            ScanlineSize = scanlineSize;
            BandStrength = bandStrength;
        }

        internal bool Hold => SimFps > 0;
        /// <summary>
        /// Motion blur only exists inside frame hold; a shutter without SimFps has no effect.
        /// </summary>
        internal bool MotionBlur => Hold && Shutter > 0.001f;
        internal bool Pixelate => Scale < 0.999f;
        internal bool Scanlines => ScanlineStrength > 0.001f;
        internal bool RefreshBand => BandStrength > 0.001f;
        internal bool Overlays => Scanlines || RefreshBand;
        internal bool Any => Hold || Pixelate || Overlays;

        /// <summary>
        /// This text is part of the resource key in EnsureResources, so any change to a field
        /// rebuilds the overlay textures. Resolve gives the strengths in whole percents, which P0
        /// keeps apart. InvariantCulture keeps the key stable across locales.
        /// </summary>
        public override string ToString()
        {
            // The shutter is shown as an angle, for example 0.5 gives 180°.
            string blur = MotionBlur ? Mathf.RoundToInt(Shutter * 360f) + "°" : "off";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "simFps={0}, motionBlur={1}, resolution={2:P0}, scanlines={3:P0}/{4}, band={5:P0}",
                SimFps, blur, Scale, ScanlineStrength, ScanlineSize, BandStrength);
        }
    }

    // Post-processing on the camera that delivers the final frame. In order:
    //   1. frame hold - the picture only changes SimFps times a second; with motion blur the
    //      frames in the last `shutter` fraction of each slice are averaged into the held frame;
    //   2. pixelation - the picture is downsampled to `Scale` of its size with point filtering;
    //   3. overlays - scanlines and a slowly rolling, flickering refresh band are drawn on top.
    [DisallowMultipleComponent]
    public sealed class SimScreenEffect : MonoBehaviour
    {
        private const float BeamSigma = 0.38f;
        private const float BandCycleScreens = 1.35f;
        private const float BandRollSeconds = 6.5f;
        private const float BandMaxDark = 0.3f;
        private const float BandMaxGlow = 0.1f;
        private const float BandDecay = 3.2f;
        private const float BandFlicker = 0.08f;

        /// <summary>
        /// Shared by all instances and looked up once per process, a null result included.
        /// </summary>
        private static Shader overlayShader;
        private static bool shaderLookupDone;

        internal ScreenLook Look;

        private string resourceKey;
        private Material scanMat;        // vertical 1-D scanlines
        private Material bandMat;        // rolling refresh band
        private Texture2D scanTex;
        private Texture2D bandTex;
        private float scanTilesY;        // scanlines vertical repeats per screen height

        // Frame-hold buffers. `held` is the frame currently shown, `accum` accumulates the shutter
        // exposure of the slice in progress, `opaque` is a copy of the source frame used as the
        // blend material's texture.
        private RenderTexture held, accum, opaque;
        private Material blendMat;
        private bool holdValid;
        private float nextTick;          // when the next simulation slice starts
        private int samples;             // source frames accumulated so far this slice
        private static bool blurUnsupportedLogged;
        private float flicker = 1f;

        private void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            if (src == null)
            {   // No source texture: pass it through unchanged.
                Graphics.Blit(src, dst);
                return;
            }

            // Pipeline order is hold, then pixelation, then overlays. Pixelating after the hold
            // keeps the held frame at full resolution.
            RenderTexture pipeline = src;
            if (Look.Hold)
            {
                pipeline = UpdateHold(src);
            }
            else
            {
                ReleaseHold();
            }

            int finalWidth = pipeline.width;
            int finalHeight = pipeline.height;

            if (Look.Pixelate)
            {
                // For example, 1920x1080 at Scale 0.5 gives 960x540. Max(1) keeps a tiny scale
                // from giving a zero-sized texture.
                finalWidth = Mathf.Max(1, Mathf.RoundToInt(pipeline.width * Look.Scale));
                finalHeight = Mathf.Max(1, Mathf.RoundToInt(pipeline.height * Look.Scale));
                RenderTexture low = RenderTexture.GetTemporary(finalWidth, finalHeight, 0, pipeline.format);
                // Point filtering makes the upscale into dst show hard blocks instead of a blur.
                low.filterMode = FilterMode.Point;
                Graphics.Blit(pipeline, low);
                Graphics.Blit(low, dst);
                // The temporary is returned in the same frame, so the pool can reuse it next
                // frame.
                RenderTexture.ReleaseTemporary(low);
            }
            else
            {                        // straight copy into the camera's output
                Graphics.Blit(pipeline, dst);
            }

            // Scanlines are sized from the screen and the low resolution. Without a shader the
            // overlays are skipped, but the picture has already been written.
            if (!Look.Overlays || !EnsureResources(src.width, src.height, finalWidth, finalHeight))
                return;

            // GL draws straight into dst. LoadOrtho maps the quad's 0..1 corners to the full
            // target.
            RenderTexture.active = dst;
            GL.PushMatrix();
            GL.LoadOrtho();
            if (Look.Scanlines)
                DrawQuad(scanMat, 0f, scanTilesY, Color.white);
            if (Look.RefreshBand)
            {
                // One band cycle per 1.35 screens, rolling one screen per 6.5 s, with a slight
                // smoothed random flicker in its strength.
                float offset = Time.unscaledTime / BandRollSeconds;
                // At 13 s the offset is 2 whole screens, which repeat wrap makes seamless. Each
                // frame moves 35% of the way to a new random value within ±0.08, and the result is
                // clamped as the alpha.
                flicker = Mathf.Lerp(flicker, 1f + UnityEngine.Random.Range(-BandFlicker, BandFlicker), 0.35f);
                DrawQuad(bandMat, offset, 1f / BandCycleScreens, new Color(1f, 1f, 1f, Mathf.Clamp01(flicker)));
            }
            GL.PopMatrix();
        }

        // Builds the picture out of discrete simulation slices. `held` always holds the frame of
        // the last completed slice. With motion blur, every frame in the last `shutter` fraction
        // of the slice in progress is averaged into `accum`, which replaces `held` at the slice
        // boundary; without it, the current frame is copied into `held` at the boundary.
        private RenderTexture UpdateHold(RenderTexture src)
        {
            float now = Time.unscaledTime;
            // For example, SimFps 10 gives a slice of 0.1 s.
            float period = 1f / Look.SimFps;

            if (!EnsureHoldTargets(src))
                return src;

            // After the buffers are created or re-created, the current frame is shown at once
            // instead of waiting a whole slice.
            if (!holdValid)
            {
                Graphics.Blit(src, held);                    // prime with the current state at once
                holdValid = true;
                samples = 0;
                nextTick = now + period;
                return held;
            }

            // blendMat is null when the GPU lacks the needed formats or shader, and the hold then
            // runs without blur.
            bool accumulate = Look.MotionBlur && blendMat != null;

            // Exposure: the last `shutter` fraction of each slice, as a running average.
            if (accumulate && now >= nextTick - period * Look.Shutter)
            {
                // Only frames in the last Shutter fraction of the slice get here. With a 0.1 s
                // slice and Shutter 0.5 that is the final 0.05 s before nextTick.
                samples++;
                Graphics.Blit(src, opaque);
                blendMat.mainTexture = opaque;
                RenderTexture.active = accum;
                GL.PushMatrix();
                GL.LoadOrtho();
                // Alpha 1/n gives the nth frame weight 1/n, a running average. The first sample's
                // alpha of 1 fully overwrites accum, which still holds the previous held frame
                // after a swap.
                DrawQuad(blendMat, 0f, 1f, new Color(1f, 1f, 1f, 1f / samples));
                GL.PopMatrix();
            }

            if (now >= nextTick)
            {
                // The buffers are swapped instead of copied, so the averaged exposure becomes held
                // without a blit.
                if (accumulate && samples > 0)
                {
                    (held, accum) = (accum, held);           // fold the slice's exposure in
                }
                else
                {
                    // Without blur, or when no frame fell inside the shutter window, the current
                    // frame becomes the slice's picture.
                    Graphics.Blit(src, held);
                }
                samples = 0;
                // Advancing by period keeps slice boundaries on a fixed grid. When still behind
                // after that, the grid restarts from now.
                nextTick += period;
                if (now >= nextTick)                         // a slow machine; do not replay slices
                    nextTick = now + period;
            }

            return held;
        }

        private bool EnsureHoldTargets(RenderTexture src)
        {
            // The buffers are only rebuilt when the source size changes.
            if (held != null && held.width == src.width && held.height == src.height)
                return true;

            ReleaseHold();
            // Half-float storage keeps the repeated 1/n blending from losing precision. The source
            // format is the fallback.
            RenderTextureFormat format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                ? RenderTextureFormat.ARGBHalf : src.format;
            held = CreateTarget(src.width, src.height, format, "KRASH-SimFX held frame");
            accum = CreateTarget(src.width, src.height, format, "KRASH-SimFX exposure");

            Shader shader = OverlayShader();
            // The blend material and the opaque copy are created together, so blur needs both the
            // shader and RGB111110Float.
            if (shader != null && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float))
            {
                opaque = CreateTarget(src.width, src.height, RenderTextureFormat.RGB111110Float,
                    "KRASH-SimFX opaque");
                blendMat = new Material(shader)
                {
                    name = "KRASH-SimFX exposure blend",
                    hideFlags = HideFlags.DontSave,
                };
            }
            else if (!blurUnsupportedLogged)
            {
                blurUnsupportedLogged = true;
                Log.Warn("This GPU does not support the formats motion blur needs; "
                    + "using frame hold without blur.");
            }

            // Forces the next UpdateHold to prime held, because the new buffers hold no picture
            // yet.
            holdValid = false;
            Log.Detail($"Frame hold buffers: {src.width}x{src.height} {format} (motion blur "
                + (blendMat != null ? "available" : "unavailable") + ").");
            return true;
        }

        private static RenderTexture CreateTarget(int w, int h, RenderTextureFormat fmt, string name)
        {
            var target = new RenderTexture(w, h, 0, fmt)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            target.Create();
            return target;
        }

        private void ReleaseHold()
        {
            // ReleaseHold runs every frame while hold is off, so this early exit avoids a params
            // array and Destroy calls when nothing is allocated.
            if (held == null && accum == null && opaque == null && blendMat == null)
                return;
            DestroyAll(held, accum, opaque, blendMat);
            held = accum = opaque = null;
            blendMat = null;
            holdValid = false;
        }

        /// <summary>
        /// The quad covers 0..1 on both axes. The texture's v runs from vOffset to vOffset +
        /// tilesY, and tint goes in as the vertex colour.
        /// </summary>
        private static void DrawQuad(Material mat, float vOffset, float tilesY, Color tint)
        {
            mat.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(tint);
            GL.TexCoord2(0f, vOffset);           GL.Vertex3(0f, 0f, 0f);
            GL.TexCoord2(0f, vOffset + tilesY);  GL.Vertex3(0f, 1f, 0f);
            GL.TexCoord2(1f, vOffset + tilesY);  GL.Vertex3(1f, 1f, 0f);
            GL.TexCoord2(1f, vOffset);           GL.Vertex3(1f, 0f, 0f);
            GL.End();
        }

        // Scanlines are derived from the *low* resolution: one scanline period spans ScanlineSize
        // displayed pixels of the down-sampled image (at least 2 screen pixels). Resources are
        // rebuilt only when the sizes or the look change.
        private bool EnsureResources(int screenW, int screenH, int lowW, int lowH)
        {
            Shader shader = OverlayShader();
            if (shader == null) return false;

            string key = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}x{1}|{2}x{3}|{4}", screenW, screenH, lowW, lowH, Look);
            // The key covers both sizes and every look field, so an unchanged frame returns
            // without allocating anything.
            if (key == resourceKey) return true;

            ReleaseResources();
            resourceKey = key;

            // For example, screenH 1080, lowH 540 and ScanlineSize 2 give 4 px and 270 repeats. At
            // full resolution with size 1 the period is raised to 2.
            float lowPitch = Mathf.Max(2f, screenH * Look.ScanlineSize / (float)lowH);
            scanTilesY = screenH / lowPitch;             // GPU repeats, so this need not be integral
            scanTex = CreateScanlineTile(Mathf.RoundToInt(lowPitch), Look.ScanlineStrength);
            scanMat = CreateMaterial(shader, scanTex);

            bandTex = CreateBandCycle(Look.BandStrength);
            bandMat = CreateMaterial(shader, bandTex);

            Log.Detail($"Screen effect resources: {key} (line period {lowPitch:F2}px).");
            return true;
        }

        // One scanline period: a gaussian beam profile centred in the tile, leaving the line
        // centre clear and darkening towards the gap between lines. The darkest row is normalised
        // to the full strength.
        private static Texture2D CreateScanlineTile(int period, float strength)
        {
            period = System.Math.Max(2, period);
            // Integer division: period 4 gives centre 1.5, so row 1 (centre 1.5) is the clear beam
            // row.
            float center = (period - 1) / 2 + 0.5f;
            float half = period * 0.5f;
            var gauss = new float[period];
            float peak = 0f;
            for (int row = 0; row < period; row++)
            {
                float d = Mathf.Abs(row + 0.5f - center);
                // Distance wraps across the tile edge so the pattern is continuous between
                // repeats. For period 4, row 3 gives min(2, 2) / 2 = 1.
                d = Mathf.Min(d, period - d) / half;     // 0 at the centre, 1 midway between lines
                gauss[row] = 1f - Mathf.Exp(-(d * d) / (2f * BeamSigma * BeamSigma));
                peak = Mathf.Max(peak, gauss[row]);
            }

            var pixels = new Color32[period];
            for (int row = 0; row < period; row++)
            {
                // Dividing by peak makes the darkest row exactly strength. The peak > 0 test
                // avoids dividing by zero.
                float darken = peak > 0f ? strength * gauss[row] / peak : 0f;
                pixels[row] = new Color32(0, 0, 0, ToByte(darken));
            }
            return CreateTexture(1, period, pixels, TextureWrapMode.Repeat, FilterMode.Point,
                "KRASH-SimFX scanline");
        }

        // Refresh-band brightness over one cycle: a darkening that grows exponentially with the
        // distance behind the refresh line, and a short glow just past the line itself. Where the
        // glow outweighs the darkening the texel lightens, otherwise it darkens.
        private static Texture2D CreateBandCycle(float strength)
        {
            const int rows = 512;
            var pixels = new Color32[rows];
            // With BandDecay 3.2, norm is about 0.959, which makes pursuit reach 1 at the end of
            // the cycle.
            float norm = 1f - Mathf.Exp(-BandDecay);
            for (int r = 0; r < rows; r++)
            {
                float age = (r + 0.5f) / rows;                   // position in the cycle, 0..1
                float pursuit = (1f - Mathf.Exp(-BandDecay * age)) / norm; // 0 at the line, 1 at the end
                // The glow falls to 1/e at age 0.035, about 18 of the 512 rows.
                float glow = Mathf.Exp(-age / 0.035f);
                float darken = BandMaxDark * strength * pursuit;
                float lighten = BandMaxGlow * strength * glow;
                pixels[r] = lighten > darken
                    ? new Color32(255, 255, 255, ToByte(lighten - darken))
                    : new Color32(0, 0, 0, ToByte(darken - lighten));
            }
            return CreateTexture(1, rows, pixels, TextureWrapMode.Repeat, FilterMode.Bilinear,
                "KRASH-SimFX refresh band");
        }

        private static Texture2D CreateTexture(int w, int h, Color32[] pixels,
            TextureWrapMode wrap, FilterMode filter, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true)
            {
                name = name,
                filterMode = filter,
                wrapMode = wrap,
            };
            tex.SetPixels32(pixels);
            // Passing true drops the CPU-side copy, so the pixels cannot be changed afterwards. A
            // new look builds new textures instead.
            tex.Apply(false, true);
            return tex;
        }

        private static Material CreateMaterial(Shader shader, Texture2D tex)
        {
            var mat = new Material(shader) { mainTexture = tex };
            mat.name = tex.name;
            mat.hideFlags = HideFlags.DontSave;
            return mat;
        }

        /// <summary>
        /// Clamping before scaling keeps the byte cast from wrapping on values outside 0..1.
        /// </summary>
        private static byte ToByte(float a) => (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f);

        private static Shader OverlayShader()
        {
            if (!shaderLookupDone)
            {
                shaderLookupDone = true;
                // Sprites/Default is tried when UI/Default is missing or unsupported on this GPU.
                overlayShader = Shader.Find("UI/Default");
                if (overlayShader == null || !overlayShader.isSupported)
                    overlayShader = Shader.Find("Sprites/Default");
                if (overlayShader == null)
                    Log.Warn("No built-in UI shader found; scanlines and refresh band are disabled.");
                else
                    Log.Detail("Overlay shader: " + overlayShader.name);
            }
            return overlayShader;
        }

        private void ReleaseResources()
        {
            DestroyAll(scanMat, bandMat, scanTex, bandTex);
            scanMat = bandMat = null;
            scanTex = bandTex = null;
            resourceKey = null;
        }

        private static void DestroyAll(params UnityEngine.Object[] objects)
        {
            foreach (UnityEngine.Object obj in objects)
            {
                // Unity's null check also skips objects that are already destroyed.
                if (obj != null) Destroy(obj);
            }
        }

        private void OnDestroy()
        {
            ReleaseResources();
            ReleaseHold();
        }
    }
}
