/*
 * Tests how Settings.cfg is read and how its values seed the per-save option nodes, judged from
 * the "settings" listing the host prints. Each test edits a copied install before the run, then
 * checks clamped values, defaults, greyed controls or the profile list.
 */
namespace KrashSimFX.Tests;

// Jobs 2 and 3: Settings.cfg, and the per-save Difficulty Options seeded from it.
public class SettingsTests
{
    [Fact]
    public void OutOfRangeValuesAreClampedAndABadValueKeepsItsDefault()
    {
        string root = Host.Copy(r =>
        {
            // 90 lies above the range and must clamp to 60. The 10 below it must clamp to the 25 %
            // minimum, and -5 to a shutter of 0.
            Host.Setting(r, "frameRateLimit", "90");
            Host.Setting(r, "resolutionPercent", "10");
            Host.Setting(r, "motionBlurShutter", "-5");
            // Values that fail to parse keep their defaults: "two" leaves 2 rows, and "yes" is not
            // a boolean, so map view stays False.
            Host.Setting(r, "scanlineSize", "two");
            Host.Setting(r, "applyInMap", "yes");
        });
        var output = Host.Run(root, "settings");
        Assert.Contains("  Simulated frame rate (0 = off) = 60", output);
        Assert.Contains("  Render resolution (%) = 25", output);
        Assert.Contains("  Motion blur shutter (°) = 0", output);
        Assert.Contains("  Rows per scanline = 2", output);
        Assert.Contains("  Use in map view = False", output);
    }

    [Theory]
    [InlineData(null, "Settings.cfg not found; using defaults.")]
    [InlineData("node {\nkey = value\n", "using defaults.")]
    public void AMissingOrUnparsableFileGivesTheDefaultsWithAWarning(string? text, string warning)
    {
        string root = Host.Copy(r =>
        {
            string path = Host.ModFile(r, "Settings.cfg");
            if (text == null) File.Delete(path); else File.WriteAllText(path, text);
        });
        var output = Host.Run(root, "settings");
        // The warning must carry the mod's prefix and end with the given text. In the unparsable
        // case it must also say "Could not parse".
        Assert.Contains(output, l => l.StartsWith("[WRN] [KRASH-SimFX] ") && l.EndsWith(warning)
            && (text == null || l.Contains("Could not parse")));
        // Both cases must give the defaults, such as 20 fps and 40 % scanline strength.
        Assert.Contains("  Simulated frame rate (0 = off) = 20", output);
        Assert.Contains("  Scanline strength (%) = 40", output);
    }

    [Fact]
    public void TwoNodesAreSeededAndControlsGreyOutAsTheirTogglesSay()
    {
        string root = Host.Copy(r =>
        {
            Host.Setting(r, "frameRateLimit", "0");
            Host.Setting(r, "scanlines", "false");
            Host.Setting(r, "applyInIVA", "true");
        });
        var output = Host.Run(root, "settings", "set frameRateLimit 30", "set motionBlur False", "settings");
        // The values from Settings.cfg seed the first node. Frame rate 0 greys out the motion blur
        // controls, and Scanlines = False greys out strength and rows. The second node's blur
        // shutter is greyed because its motion blur is False.
        Host.InOrder(output,
            "[KRASH-SimFX] Simulation profile (order 1)",
            "  TUFX profile = Settings.cfg default values: Settings.cfg default | KRASH-SimFX | TUFX-Default",
            "  Use in IVA = True",
            "  Simulated frame rate (0 = off) = 0",
            "  Motion blur = True (greyed)",
            "  Motion blur shutter (°) = 180 (greyed)",
            "[KRASH-SimFX] Screen effects (order 2)",
            "  Scanlines = False",
            "  Scanline strength (%) = 40 (greyed)",
            "  Rows per scanline = 2 (greyed)",
            "  Refresh band strength (%) = 30",
            "  Motion blur = False",
            "  Motion blur shutter (°) = 180 (greyed)");
        Host.NoError(output);
    }

    [Fact]
    public void TheProfileListIsTheDefaultThenTufxProfilesSortedAndKeepsAMissingChoice()
    {
        string root = Host.Copy(r => File.WriteAllText(Host.ModFile(r, "Profiles", "more.cfg"),
            "TUFX_PROFILE\n{\n    name = alpha\n}\nTUFX_PROFILE\n{\n    name = Zulu\n}\n"));
        var output = Host.Run(root, "set simProfile Gone", "settings");
        // The list starts with the Settings.cfg default, then TUFX profiles in case-insensitive
        // order (alpha before KRASH-SimFX, Zulu last). A chosen profile that no longer exists is
        // kept at the end.
        Assert.Contains("  TUFX profile = Gone values: Settings.cfg default | alpha | KRASH-SimFX | TUFX-Default | Zulu | Gone", output);
    }
}
