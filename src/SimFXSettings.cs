using System;
using System.IO;

namespace KrashSimFX
{
    /// <summary>
    /// Defaults apply key by key when Settings.cfg lacks a key or it fails to parse. Numeric values
    /// are clamped to the bounds below.
    /// </summary>
    internal sealed class SimFXSettings
    {
        internal const string FileName = "Settings.cfg";

        /// <summary>
        /// Shared with SimFXOptions.Resolve. These bounds should stay in step with the
        /// minValue/maxValue of the Game Settings sliders.
        /// </summary>
        internal const int MinFrameRate = 0;
        internal const int MaxFrameRate = 60;
        internal const int MinResolutionPercent = 25;
        internal const int MaxResolutionPercent = 100;
        internal const int MinPatternSize = 1;
        internal const int MaxPatternSize = 8;
        internal const int MaxShutterAngle = 360;

        internal bool Enabled { get; private set; } = true;
        internal bool DebugLogging { get; private set; }

        /// <summary>TUFX profile name applied while a simulation runs (empty or missing disables it).</summary>
        internal string SimProfile { get; private set; } = "KRASH-SimFX";

        /// <summary>Whether the degradation also applies in map view.</summary>
        internal bool ApplyInMap { get; private set; }

        /// <summary>Whether the degradation also applies in IVA.</summary>
        internal bool ApplyInIVA { get; private set; }

        /// <summary>Simulated frame rate: the image is updated this many times per second (0 = off).</summary>
        internal int FrameRateLimit { get; private set; } = 20;

        /// <summary>Blur each simulated frame by averaging inside its exposure instead of hard frames. Needs a simulated frame rate.</summary>
        internal bool MotionBlur { get; private set; } = true;

        /// <summary>Simulated exposure per frame in degrees of the frame time: 180 = half, 360 = full.</summary>
        internal int MotionBlurShutter { get; private set; } = 180;

        /// <summary>Resolution of the 3D image as a percentage of the screen (100 = native, lower = blockier).</summary>
        internal int ResolutionPercent { get; private set; } = 50;

        /// <summary>Dark gaps between the lines of the image, like a CRT.</summary>
        internal bool Scanlines { get; private set; } = true;
        internal int ScanlineStrength { get; private set; } = 40;
        internal int ScanlineSize { get; private set; } = 2;

        /// <summary>A sharp line slowly rolling down, bright above and faintly shaded below, like a camera out of sync with a CRT.</summary>
        internal bool RefreshBand { get; private set; } = true;
        internal int RefreshBandStrength { get; private set; } = 30;

        /// <summary>
        /// Never throws. A missing file, a parse failure or an exception all yield defaults. If an
        /// exception hits partway, keys read before it keep their file values and the rest keep
        /// defaults.
        /// </summary>
        internal static SimFXSettings Load()
        {
            SimFXSettings settings = new SimFXSettings();
            string path = GetSettingsPath();

            try
            {
                if (!File.Exists(path))
                {
                    Log.Warn(path + " not found; using defaults.");
                    return settings;
                }

                ConfigNode node = ConfigNode.Load(path);
                if (node == null)
                {
                    Log.Warn("Could not parse " + path + "; using defaults.");
                    return settings;
                }

                settings.Enabled = ReadBool(node, "enabled", settings.Enabled);
                settings.DebugLogging = ReadBool(node, "debugLogging", settings.DebugLogging);
                settings.ApplyInMap = ReadBool(node, "applyInMap", settings.ApplyInMap);
                settings.ApplyInIVA = ReadBool(node, "applyInIVA", settings.ApplyInIVA);

                // An empty or absent simProfile keeps the default name. Only a non-empty value is
                // trimmed and used.
                string profile = node.GetValue("simProfile");
                if (!string.IsNullOrEmpty(profile))
                {
                    settings.SimProfile = profile.Trim();
                }

                // Out-of-range values are clamped, not rejected. For example, frameRateLimit = 90
                // becomes 60 and resolutionPercent = 10 becomes 25.
                settings.FrameRateLimit = Clamp(ReadInt(node, "frameRateLimit", settings.FrameRateLimit), MinFrameRate, MaxFrameRate);
                settings.MotionBlur = ReadBool(node, "motionBlur", settings.MotionBlur);
                settings.MotionBlurShutter = Clamp(ReadInt(node, "motionBlurShutter", settings.MotionBlurShutter), 0, MaxShutterAngle);
                settings.ResolutionPercent = Clamp(ReadInt(node, "resolutionPercent", settings.ResolutionPercent), MinResolutionPercent, MaxResolutionPercent);
                settings.Scanlines = ReadBool(node, "scanlines", settings.Scanlines);
                settings.ScanlineStrength = Clamp(ReadInt(node, "scanlineStrength", settings.ScanlineStrength), 0, MaxResolutionPercent);
                settings.ScanlineSize = Clamp(ReadInt(node, "scanlineSize", settings.ScanlineSize), MinPatternSize, MaxPatternSize);
                settings.RefreshBand = ReadBool(node, "refreshBand", settings.RefreshBand);
                settings.RefreshBandStrength = Clamp(ReadInt(node, "refreshBandStrength", settings.RefreshBandStrength), 0, MaxResolutionPercent);
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to read " + path + ", using defaults: " + ex.Message);
            }

            return settings;
        }

        public override string ToString()
        {
            // Only the general switches are listed here. The look values appear in
            // SimFXOptions.ToString.
            return string.Format("enabled={0}, simProfile={1}, debugLogging={2}", Enabled, SimProfile, DebugLogging);
        }

        private static bool ReadBool(ConfigNode node, string key, bool fallback)
        {
            bool value = fallback;
            return node.TryGetValue(key, ref value) ? value : fallback;
        }

        private static int ReadInt(ConfigNode node, string key, int fallback)
        {
            int value = fallback;
            return node.TryGetValue(key, ref value) ? value : fallback;
        }

        private static float ReadFloat(ConfigNode node, string key, float fallback)
        {
            float value = fallback;
            return node.TryGetValue(key, ref value) ? value : fallback;
        }

        /// <summary>
        /// Returns min when v is below it, max when above, otherwise v. It assumes min &lt;= max.
        /// </summary>
        internal static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
        internal static float Clamp(float v, float min, float max) { return v < min ? min : (v > max ? max : v); }

        private static string GetSettingsPath()
        {
            // <root>/GameData/KRASH-SimFX/Plugins/KrashSimFX.dll -> <root>/GameData/KRASH-SimFX/Settings.cfg
            try
            {
                string pluginsDir = Path.GetDirectoryName(typeof(SimFXSettings).Assembly.Location);
                // Two levels up from the DLL: Plugins, then the mod folder.
                string modDir = Path.GetDirectoryName(pluginsDir);
                if (!string.IsNullOrEmpty(modDir))
                {
                    return Path.Combine(modDir, FileName);
                }
            }
            catch (Exception)
            {
                // fall through to the default install path
            }

            // Used when the assembly location cannot be resolved.
            return Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KRASH-SimFX", FileName);
        }
    }
}
