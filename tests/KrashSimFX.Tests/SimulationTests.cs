/*
 * Tests how a KRASH simulation switches the look on and off during flight, as seen in shots and in
 * the mod's log lines. The look starts with the simulation and with a return to the flight camera,
 * and stops for the map view and at simulation end. A start made before the flight scene is picked
 * up, and a change to a per-save option is applied while running.
 */
namespace KrashSimFX.Tests;

// Job 4: a KRASH simulation turns the look on and off in flight.
public class SimulationTests
{
    private const string Mod = "[LOG] [KRASH-SimFX] ";
    private const string On = Mod + "Simulation active: screen effects on (Flight).";
    private const string Attached = Mod + "[debug] Screen effect attached to camera 'Camera 00'.";

    [Fact]
    public void SimStartTurnsTheLookOnAndTheMapAndSimEndTurnItOff()
    {
        var shots = Host.Shots(Host.DebugCopy(), out var output, "flight", "sim start", "frames 90", "shot", "camera Map",
            "frames 30", "shot", "camera Flight", "frames 30", "sim end", "frames 30", "shot", "menu");
        // The look pixelates into 2x2 blocks; the live picture changes from each pixel to the next.
        Assert.Equal(new[] { true, false, false }, shots.Select(s => Enumerable.Range(0, 3).All(c => s[0, 5, c] == s[1, 5, c])));
        Host.InOrder(output, Attached, On,
            Mod + "Restored TUFX profile 'TUFX-Default' (camera switched to Map).",
            Attached, On,
            Mod + "[debug] KRASH SimTerminationEvent.",
            Mod + "Restored TUFX profile 'TUFX-Default' (simulation terminated).");
        // The look turns on twice, once at sim start and once on the return to the Flight camera.
        Assert.Equal(2, output.Count(l => l == On));
    }

    [Fact]
    public void ASimulationStartedAtTheMainMenuIsFoundWhenTheFlightSceneStarts()
    {
        // The simulation starts before "flight", so detection must find it when the flight scene
        // loads.
        var output = Host.Run(Host.Repo, "sim start", "flight", "frames 1");
        Assert.Contains(On, output);
    }

    [Fact]
    public void APerSaveOptionChangedDuringTheSimulationAppliesWithinASecond()
    {
        var output = Host.Run(Host.DebugCopy(), "flight", "sim start", "frames 5", "set frameRateLimit 10", "frames 60");
        // The options log first shows the default of 20 fps, then the 10 set mid-run, within the
        // 60 frames that follow.
        Assert.Contains(output, l => l.StartsWith(Mod + "[debug] Options: ") && l.Contains("simFps=20"));
        Assert.Contains(output, l => l.StartsWith(Mod + "[debug] Options: ") && l.Contains("simFps=10"));
    }
}
