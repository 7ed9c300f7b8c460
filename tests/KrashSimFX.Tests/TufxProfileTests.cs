/*
 * Tests the switch to a TUFX profile when a simulation starts, and the restore of the profile TUFX
 * has configured. The tests read the log lines from both TUFX and the mod, in order. They cover a
 * separate map profile, a per-save profile with fallback when it is missing, and an install
 * without TUFX.
 */
namespace KrashSimFX.Tests;

// Jobs 3 and 5: the TUFX profile switch while a simulation runs, and its restore.
public class TufxProfileTests
{
    private const string Mod = "[LOG] [KRASH-SimFX] ";

    [Fact]
    public void SimStartSwitchesAndTheMapSimEndAndMenuRestoreTheConfiguredProfile()
    {
        // The map view gets a profile of its own, which the restore for the map must pick.
        string root = Host.Copy(r =>
        {
            string cfg = Path.Combine(r, "GameData", "TUFX", "TUFX.cfg");
            // Gives the Map scene its own profile, Chart, so the restore for the map must pick the
            // map's configured profile and not the flight one.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Map = TUFX-Default", "Map = Chart")
                + "TUFX_PROFILE\n{\n    name = Chart\n}\n");
        });
        var output = Host.Run(root, "flight", "sim start", "frames 5", "camera Map", "frames 5", "camera Flight",
            "frames 5", "sim end", "frames 5", "flight", "sim start", "frames 5", "menu");
        // The expected order: start in flight on TUFX-Default, then switch to KRASH-SimFX.
        // Entering the map restores Chart, and the return to the Flight camera switches back. Sim
        // end restores TUFX-Default, and leaving for the menu during a second simulation does the
        // same.
        Host.InOrder(output,
            "[LOG] [TUFX] Applied profile 'TUFX-Default' (Flight).",
            Mod + "Simulation active: TUFX profile 'TUFX-Default' -> 'KRASH-SimFX' (Flight).",
            "[LOG] [TUFX] Applied profile 'KRASH-SimFX' (Flight).",
            "[LOG] [TUFX] Applied profile 'Chart' (Map).",
            Mod + "Restored TUFX profile 'Chart' (camera switched to Map).",
            "[LOG] [TUFX] Applied profile 'KRASH-SimFX' (Flight).",
            Mod + "Restored TUFX profile 'TUFX-Default' (simulation terminated).",
            "[LOG] [TUFX] Applied profile 'KRASH-SimFX' (Flight).",
            Mod + "Restored TUFX profile 'TUFX-Default' (leaving flight scene).");
        Host.NoError(output);
    }

    [Fact]
    public void APerSaveProfileIsUsedAndAMissingOneWarnsOnceAndFallsBack()
    {
        string root = Host.Copy(r => File.WriteAllText(Host.ModFile(r, "Profiles", "Night.cfg"),
            "TUFX_PROFILE\n{\n    name = Night\n}\n"));
        var output = Host.Run(root, "set simProfile Night", "flight", "sim start", "frames 5", "sim end",
            "flight", "set simProfile Gone", "sim start", "frames 130");
        // The first simulation uses the per-save profile Night. The second, with Gone chosen,
        // falls back to the Settings.cfg default.
        Host.InOrder(output,
            Mod + "Simulation active: TUFX profile 'TUFX-Default' -> 'Night' (Flight).",
            Mod + "Simulation active: TUFX profile 'TUFX-Default' -> 'KRASH-SimFX' (Flight).");
        // The 130 frames give the look time to re-check the profile, yet the fallback warning must
        // appear only once.
        Assert.Single(output, l => l == "[WRN] [KRASH-SimFX] TUFX profile 'Gone' chosen for this save was not found; "
            + "using Settings.cfg default 'KRASH-SimFX'.");
    }

    [Fact]
    public void WithoutTufxTheListIsHiddenAndTheLookComesOnWithoutASwitch()
    {
        string root = Host.Copy(r => Directory.Delete(Path.Combine(r, "GameData", "TUFX"), true));
        var output = Host.Run(root, "settings", "flight", "sim start", "frames 5");
        // Without TUFX, the Ready line states that profile switching is off and the screen effects
        // are still on.
        Assert.Contains(Mod + "Ready (TUFX not installed: profile switching off, screen effects on; "
            + "sim detection: KRASH events + polling).", output);
        Assert.Contains(output, l => l.StartsWith("  TUFX profile = Settings.cfg default (hidden)"));
        Assert.Contains(Mod + "Simulation active: screen effects on (Flight); TUFX not installed, no profile switch.", output);
        // No line may name a TUFX profile in quotes, so neither a switch nor a restore is
        // attempted.
        Assert.DoesNotContain(output, l => l.Contains("TUFX profile '"));
        Host.NoError(output);
    }
}
