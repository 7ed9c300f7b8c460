/*
 * Merges three layers in order: Settings.cfg values, then the per-save simulation node, then the
 * per-save screen effect node; each node present replaces every value it covers. The result is
 * clamped and turned into fractions to build a ScreenLook, and the controller resolves it again on
 * every Reconcile pass.
 */
using System.Globalization;

namespace KrashSimFX
{
    /// <summary>
    /// The effective simulation look for the active save: Settings.cfg defaults
    /// with the per-save parameters (Game Settings UI) layered on top.
    /// </summary>
    internal sealed class SimFXOptions
    {
        /// <summary>
        /// Null means no per-save profile, so ResolveSimProfile uses simProfile from Settings.cfg.
        /// </summary>
        internal string ProfileOverride;
        internal bool ApplyInMap;
        internal bool ApplyInIVA;
        internal ScreenLook Look;

        internal static SimFXOptions Resolve(SimFXSettings cfg)
        {
            var options = new SimFXOptions
            {
                ApplyInMap = cfg.ApplyInMap,
                ApplyInIVA = cfg.ApplyInIVA,
            };

            int fps = cfg.FrameRateLimit;
            bool blur = cfg.MotionBlur;
            int shutter = cfg.MotionBlurShutter;
            int resolution = cfg.ResolutionPercent;
            bool scanlines = cfg.Scanlines;
            bool band = cfg.RefreshBand;
            int strength = cfg.ScanlineStrength;
            int size = cfg.ScanlineSize;
            int bandStrength = cfg.RefreshBandStrength;

            SimFXGameSettings game = SimFXGameSettings.Current;
            if (game != null)
            {
                string profile = game.simProfile;
                // An empty name and the default sentinel both mean no override.
                options.ProfileOverride = string.IsNullOrEmpty(profile) || profile == SimFXGameSettings.UseDefault
                    ? null
                    : profile;

                options.ApplyInMap = game.applyInMap;
                options.ApplyInIVA = game.applyInIVA;
                fps = game.frameRateLimit;
                blur = game.motionBlur;
                shutter = game.motionBlurShutter;
                resolution = game.resolutionPercent;
            }

            SimFXEffectSettings effects = SimFXEffectSettings.Current;
            if (effects != null)
            {
                scanlines = effects.scanlines;
                strength = effects.scanlineOpacity;
                size = effects.scanlineSize;
                band = effects.refreshBand;
                bandStrength = effects.refreshBandOpacity;
            }

            // Clamped again because per-save values do not pass through the clamping in
            // SimFXSettings.Load.
            fps = SimFXSettings.Clamp(fps, SimFXSettings.MinFrameRate, SimFXSettings.MaxFrameRate);

            // Example with the Settings.cfg defaults: fps 20, blur on with shutter 180, resolution
            // 50, scanlines 40 at size 2, band 30 give ScreenLook(20, 0.5, 0.5, 0.4, 2, 0.3); with
            // fps 0 blur becomes 0, and a disabled scanline or band layer gets strength 0.
            options.Look = new ScreenLook(
                fps,
                (fps > 0 && blur) ? SimFXSettings.Clamp(shutter, 0, SimFXSettings.MaxShutterAngle) / 360f : 0f,
                SimFXSettings.Clamp(resolution, SimFXSettings.MinResolutionPercent, SimFXSettings.MaxResolutionPercent)
                    / 100f,
                scanlines ? SimFXSettings.Clamp(strength, 0, SimFXSettings.MaxResolutionPercent) / 100f : 0f,
                SimFXSettings.Clamp(size, SimFXSettings.MinPatternSize, SimFXSettings.MaxPatternSize),
                band ? SimFXSettings.Clamp(bandStrength, 0, SimFXSettings.MaxResolutionPercent) / 100f : 0f);

            return options;
        }

        /// <summary>
        /// The controller compares this string between passes to decide when to log the options
        /// again.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "profile={0}, map={1}, iva={2}, {3}",
                ProfileOverride ?? SimFXGameSettings.UseDefault, ApplyInMap, ApplyInIVA, Look);
        }
    }
}
