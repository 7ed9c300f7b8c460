/*
 * Tests the check run at the main menu, using only the log lines it prints. The Ready line names
 * the profile and how simulations are found. A missing KRASH, a disabled setting or a missing
 * default profile each give their own message and change whether the look can turn on.
 */
namespace KrashSimFX.Tests;

// Job 1: the startup check at the main menu.
public class StartupCheckTests
{
    private const string Mod = "[KRASH-SimFX] ";

    [Fact]
    public void ReadyNamesTheProfileAndTheSimDetection()
    {
        // A run with no commands gives only the startup check.
        var output = Host.Run(Host.Repo);
        Assert.Contains("[LOG] " + Mod + "Ready (profile KRASH-SimFX; sim detection: KRASH events + polling).", output);
        Host.NoError(output);
    }

    [Fact]
    public void KrashMissingWarnsOnceAndTheLookStaysOff()
    {
        string root = Host.Copy(r => Directory.Delete(Path.Combine(r, "GameData", "KRASH"), true));
        var output = Host.Run(root, "settings", "flight", "sim start", "frames 120", "menu", "flight", "frames 5");
        // The warning must appear exactly once, although the run enters flight twice.
        Assert.Single(output, l => l == "[WRN] " + Mod + "KRASH is not installed; KRASH-SimFX will stay inactive.");
        Assert.Contains("KRASH is not installed.", output);
        // With KRASH missing, the look must never report Ready or an active simulation, even after
        // "sim start".
        Assert.DoesNotContain(output, l => l.Contains("Ready") || l.Contains("Simulation active"));
        Host.NoError(output);
    }

    [Fact]
    public void DisabledInSettingsNeverTurnsTheLookOn()
    {
        string root = Host.Copy(r => Host.Setting(r, "enabled", "false"));
        var output = Host.Run(root, "flight", "sim start", "frames 90");
        Assert.Contains("[LOG] " + Mod + "Disabled in Settings.cfg.", output);
        Assert.DoesNotContain(output, l => l.Contains("Ready") || l.Contains("Simulation active"));
    }

    [Fact]
    public void MissingDefaultProfileIsNamedAndTheLookComesOnWithoutASwitch()
    {
        string root = Host.Copy(r => File.Delete(Host.ModFile(r, "Profiles", "KRASH-SimFX.cfg")));
        var output = Host.Run(root, "flight", "sim start", "frames 130");
        Assert.Contains("[LOG] " + Mod + "Ready (default profile 'KRASH-SimFX' missing; sim detection: KRASH events + polling).", output);
        // The missing profile is reported once at startup. When the simulation starts, a single
        // warning asks to check the profiles folder.
        Assert.Contains(output, l => l.StartsWith("[WRN] " + Mod + "Default TUFX profile 'KRASH-SimFX' (Settings.cfg) not found;"));
        Assert.Single(output, l => l.StartsWith("[WRN] " + Mod + "TUFX profile 'KRASH-SimFX' not found (check GameData/KRASH-SimFX/Profiles"));
        Assert.Contains("[LOG] " + Mod + "Simulation active: screen effects on (Flight).", output);
        // No "old -> new" profile switch is logged, since the target profile does not exist. The
        // screen effects come on anyway.
        Assert.DoesNotContain(output, l => l.Contains("-> 'KRASH-SimFX'"));
    }
}
