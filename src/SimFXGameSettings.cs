/*
 * Two per-save parameter nodes share one section of the game settings screen: the first holds the
 * TUFX profile choice, map and IVA use, frame rate, motion blur and render resolution; the second
 * the scanline and refresh band look. Each constructor seeds its fields from Settings.cfg. The
 * override methods hide the profile row when TUFX cannot be found, grey out controls whose parent
 * option is off, and build the profile choices from TUFX when the UI asks. SimFXOptions reads both
 * nodes through their Current properties and layers them over Settings.cfg.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace KrashSimFX
{
    /// <summary>
    /// Per-save settings (Career → Settings → Game Settings): the simulation look
    /// and how it applies. Values seed from Settings.cfg, so with the UI untouched
    /// the mod behaves exactly like the defaults.
    /// </summary>
    public sealed class SimFXGameSettings : GameParameters.CustomParameterNode
    {
        /// <summary>
        /// Sentinel meaning no per-save profile; it heads the choice list, and SimFXOptions turns
        /// it into a null ProfileOverride.
        /// </summary>
        internal const string UseDefault = "Settings.cfg default";

        public override string Title { get { return "Simulation profile"; } }
        public override string Section { get { return "KRASH-SimFX"; } }
        public override string DisplaySection { get { return "KRASH-SimFX"; } }
        /// <summary>
        /// Orders this node before SimFXEffectSettings, which uses 2, within the shared section.
        /// </summary>
        public override int SectionOrder { get { return 1; } }
        public override GameParameters.GameMode GameMode { get { return GameParameters.GameMode.ANY; } }
        public override bool HasPresets { get { return false; } }

        /// <summary>
        /// A string field shown as a choice list built by ValidValues; the default sentinel leaves
        /// the choice to Settings.cfg.
        /// </summary>
        [GameParameters.CustomParameterUI("TUFX profile", toolTip = "TUFX profile shown while a KRASH simulation runs. 'Settings.cfg default' uses simProfile from GameData/KRASH-SimFX/Settings.cfg. Hidden when TUFX is not installed.")]
        public string simProfile = UseDefault;

        [GameParameters.CustomParameterUI("Use in map view", toolTip = "Also show the simulation look in map view.")]
        public bool applyInMap;

        [GameParameters.CustomParameterUI("Use in IVA", toolTip = "Also show the simulation look in IVA.")]
        public bool applyInIVA;

        /// <summary>
        /// 0 turns the simulated frame rate off; SimFXOptions clamps again to 0–60, so odd saved
        /// values still stay in range.
        /// </summary>
        [GameParameters.CustomIntParameterUI("Simulated frame rate (0 = off)", minValue = 0, maxValue = 60, stepSize = 5, toolTip = "The 3D image only updates this many times per second. The game, UI, scanlines and refresh band keep running at full frame rate.")]
        public int frameRateLimit;

        [GameParameters.CustomParameterUI("Motion blur", toolTip = "Blur of the simulated camera: each simulated frame averages the real frames inside its exposure. Needs a simulated frame rate. Scanlines and refresh band stay sharp.")]
        public bool motionBlur;

        /// <summary>
        /// Converted to a fraction of the frame time by SimFXOptions: 180° becomes 0.5, 360°
        /// becomes 1.
        /// </summary>
        [GameParameters.CustomIntParameterUI("Motion blur shutter (°)", minValue = 0, maxValue = 360, stepSize = 15, toolTip = "Exposure per simulated frame: 180° = half the frame time (film camera), 360° = all of it. Lower simulated frame rate = longer trails.")]
        public int motionBlurShutter;

        /// <summary>
        /// SimFXOptions divides by 100, so 50 renders the 3D view at half the screen resolution.
        /// </summary>
        [GameParameters.CustomIntParameterUI("Render resolution (%)", minValue = 25, maxValue = 100, stepSize = 5, toolTip = "Shows the 3D view at a fraction of the screen resolution (blocky pixels). 100 = off. The UI stays sharp.")]
        public int resolutionPercent;

        /// <summary>
        /// Available checks only that TUFX and its API were found, not the loader, so the row can
        /// appear while the list holds only the default entry.
        /// </summary>
        public override bool Enabled(MemberInfo member, GameParameters parameters)
        {
            if (member.Name == nameof(simProfile))
            {
                return TufxBridge.Available;
            }

            return base.Enabled(member, parameters);
        }

        /// <summary>
        /// Blur depends on a simulated frame rate and the shutter also on blur being on;
        /// SimFXOptions likewise zeroes blur when the frame rate is 0.
        /// </summary>
        public override bool Interactible(MemberInfo member, GameParameters parameters)
        {
            switch (member.Name)
            {
                case nameof(motionBlur):
                    return frameRateLimit > 0;
                case nameof(motionBlurShutter):
                    return frameRateLimit > 0 && motionBlur;
                default:
                    return base.Interactible(member, parameters);
            }
        }

        /// <summary>
        /// Rebuilt each time the UI asks; ProfileNames returns an empty list when the TUFX loader
        /// is not ready, leaving just the default entry.
        /// </summary>
        public override IList ValidValues(MemberInfo member)
        {
            if (member.Name != nameof(simProfile))
            {
                return base.ValidValues(member);
            }

            var values = new List<string> { UseDefault };
            values.AddRange(TufxBridge.ProfileNames());

            // Don't lose an assignment whose profile is missing right now.
            if (!string.IsNullOrEmpty(simProfile) && !values.Contains(simProfile))
            {
                // Keeps a saved name selectable while TUFX doesn't list it; ResolveSimProfile then
                // warns and uses the Settings.cfg profile.
                values.Add(simProfile);
            }

            return values;
        }

        /// <summary>
        /// Null when no game is loaded; SimFXOptions then keeps the Settings.cfg values.
        /// </summary>
        internal static SimFXGameSettings Current
        {
            get { return HighLogic.CurrentGame?.Parameters?.CustomParams<SimFXGameSettings>(); }
        }

        /// <summary>Seeds from Settings.cfg.</summary>
        public SimFXGameSettings()
        {
            // Settings.cfg is read from disk on every construction.
            SimFXSettings cfg = SimFXSettings.Load();
            applyInMap = cfg.ApplyInMap;
            applyInIVA = cfg.ApplyInIVA;
            frameRateLimit = cfg.FrameRateLimit;
            motionBlur = cfg.MotionBlur;
            motionBlurShutter = cfg.MotionBlurShutter;
            resolutionPercent = cfg.ResolutionPercent;
        }
    }

    /// <summary>
    /// Per-save screen-effect look: the scanlines and the fake camera band.
    /// </summary>
    public sealed class SimFXEffectSettings : GameParameters.CustomParameterNode
    {
        public override string Title { get { return "Screen effects"; } }
        public override string Section { get { return "KRASH-SimFX"; } }
        public override string DisplaySection { get { return "KRASH-SimFX"; } }
        public override int SectionOrder { get { return 2; } }
        public override GameParameters.GameMode GameMode { get { return GameParameters.GameMode.ANY; } }
        public override bool HasPresets { get { return false; } }

        [GameParameters.CustomParameterUI("Scanlines", toolTip = "Dark gaps between the lines of the image, like a CRT monitor.")]
        public bool scanlines;

        [GameParameters.CustomIntParameterUI("Scanline strength (%)", minValue = 0, maxValue = 100, stepSize = 5)]
        public int scanlineOpacity;

        [GameParameters.CustomIntParameterUI("Rows per scanline", minValue = 1, maxValue = 8, toolTip = "Rendered rows per scanline. 2 is a good default; 1 (one line per blocky pixel row) is usually too fine to see on high-resolution screens.")]
        public int scanlineSize;

        [GameParameters.CustomParameterUI("Rolling refresh band", toolTip = "What a camera sees when it films a CRT out of sync: a sharp edge, bright above and dark below, with a soft fade, slowly rolling down.")]
        public bool refreshBand;

        [GameParameters.CustomIntParameterUI("Refresh band strength (%)", minValue = 0, maxValue = 100, stepSize = 5)]
        public int refreshBandOpacity;

        /// <summary>
        /// Scanline strength and size are editable only with scanlines on, band strength only with
        /// the band on.
        /// </summary>
        public override bool Interactible(MemberInfo member, GameParameters parameters)
        {
            switch (member.Name)
            {
                case nameof(scanlineOpacity):
                case nameof(scanlineSize):
                    return scanlines;
                case nameof(refreshBandOpacity):
                    return refreshBand;
                default:
                    return base.Interactible(member, parameters);
            }
        }

        /// <summary>
        /// Null when no game is loaded, as with SimFXGameSettings.Current.
        /// </summary>
        internal static SimFXEffectSettings Current
        {
            get { return HighLogic.CurrentGame?.Parameters?.CustomParams<SimFXEffectSettings>(); }
        }

        /// <summary>Seeds from Settings.cfg.</summary>
        public SimFXEffectSettings()
        {
            // The node's opacity fields take the Settings.cfg strength values.
            SimFXSettings cfg = SimFXSettings.Load();
            scanlines = cfg.Scanlines;
            scanlineOpacity = cfg.ScanlineStrength;
            scanlineSize = cfg.ScanlineSize;
            refreshBand = cfg.RefreshBand;
            refreshBandOpacity = cfg.RefreshBandStrength;
        }
    }
}
