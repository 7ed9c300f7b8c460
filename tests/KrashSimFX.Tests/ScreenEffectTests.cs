/*
 * Tests that drive the host with command lists and check the screen effect in the shots it takes.
 * Each test sets options, starts a simulation, advances frames and reads pixels back: Blocky
 * checks for 2x2 pixelation, and RowRatios divides a column of one shot by a reference shot so
 * that only the overlay's darkening is left. Shots come back in the order of the "shot" commands,
 * so each index matches one point in the command list.
 */
namespace KrashSimFX.Tests;

// Job 6: the screen effect, seen in the host's shots of the screen.
public class ScreenEffectTests
{
    /// <summary>
    /// Turns off both overlays so that a shot shows only the held, blurred or scaled picture.
    /// </summary>
    private static readonly string[] OverlaysOff = { "set scanlines False", "set refreshBand False" };

    /// <summary>
    /// Joins several command groups into one flat list, so a shared group such as OverlaysOff can
    /// be placed between test-specific ones.
    /// </summary>
    private static string[] Commands(params string[][] parts) => parts.SelectMany(p => p).ToArray();

    // Whether every pixel equals its neighbour to the right (dx = 1) or above (dy = 1) in 2x2 blocks.
    private static bool Blocky(Shot s, int dx, int dy) =>
        Enumerable.Range(0, s.Height / 2).All(by => Enumerable.Range(0, s.Width / 2).All(bx =>
            Enumerable.Range(0, 3).All(c => s[2 * bx, 2 * by, c] == s[2 * bx + dx, 2 * by + dy, c])));

    // Each row's red in a column, over the same row of a reference shot.
    private static double[] RowRatios(Shot shot, Shot reference, int x) =>
        Enumerable.Range(0, shot.Height).Select(y => shot[x, y, 0] / (double)reference[x, y, 0]).ToArray();

    [Fact]
    public void TheDefaultLookHoldsEachPictureForThreeFrames()
    {
        // Takes 18 shots one frame apart after 30 warm-up frames. That gives 17 neighbouring
        // pairs, and a picture held for three frames changes the bar position about 17 / 3 times.
        var shots = Host.Shots(Host.Repo, Commands(new[] { "flight", "sim start", "frames 30" },
            Enumerable.Repeat(new[] { "frames 1", "shot" }, 18).SelectMany(c => c).ToArray()));
        int changes = shots.Zip(shots.Skip(1)).Count(p => p.First.BarX() != p.Second.BarX());
        // 17 pairs split into blocks of three give 5 or 6 changes, depending on where the first
        // held frame falls.
        Assert.InRange(changes, 5, 6);
        // The default look also renders at half resolution, so even the first shot must be
        // pixelated horizontally.
        Assert.True(Blocky(shots[0], 1, 0));
    }

    [Fact]
    public void WithoutBlurTheHeldFrameIsOneLiveFrameAndWithBlurTheBarIsSmeared()
    {
        var shots = Host.Shots(Host.Repo, Commands(new[] { "flight", "set resolutionPercent 100", "set motionBlur False" },
            OverlaysOff, new[] { "sim start", "frames 30", "shot", "set motionBlur True", "frames 70", "shot" }));
        // Green is low on the main camera's red picture, 255 on the white bar, between where they blend.
        int Smeared(Shot s) => Enumerable.Range(0, s.Width).Count(x => s[x, 0, 1] > 40 && s[x, 0, 1] < 240);
        // At full resolution with no blur, the white bar covers exactly 16 columns of the top row,
        // and each of them has pure 255 green.
        Assert.Equal(16, Enumerable.Range(0, shots[0].Width).Count(x => shots[0][x, 0, 1] == 255));
        Assert.Equal(0, Smeared(shots[0]));
        // Once blur is on, at least two columns fall between the 40 and 240 limits, so the bar's
        // edge has blended with the picture.
        Assert.True(Smeared(shots[1]) >= 2);
    }

    [Fact]
    public void HalfResolutionMakesThePictureOfTwoByTwoBlocks()
    {
        // A frame rate limit of 0 leaves only the default half resolution and the overlays, and
        // the overlays are then turned off.
        var shots = Host.Shots(Host.Repo, Commands(new[] { "flight", "set frameRateLimit 0" }, OverlaysOff,
            new[] { "sim start", "frames 3", "shot" }));
        // Both horizontal and vertical neighbours must match, so the picture is made of whole 2x2
        // blocks.
        Assert.True(Blocky(shots[0], 1, 0) && Blocky(shots[0], 0, 1));
    }

    [Fact]
    public void ScanlineRowsDarkenWithTheirPeriodAndTheDarkestByTheStrength()
    {
        // The second shot has scanlines off and is taken 61 frames later, and it serves as the
        // reference for the first. Only the scanline darkening differs between them, because the
        // refresh band is off in both.
        var shots = Host.Shots(Host.Repo, "flight", "set frameRateLimit 0", "set refreshBand False", "sim start",
            "frames 3", "shot", "set scanlines False", "frames 61", "shot");
        // Uses a column that the bar crosses in neither shot, so the moving bar cannot disturb the
        // ratios.
        double[] ratios = RowRatios(shots[0], shots[1], Shot.ColumnWithoutBar(shots[0], shots[1]));
        // Half resolution and 2 rows per scanline give a period of 4 screen rows, not 2.
        for (int y = 0; y + 4 < ratios.Length; y++) Assert.InRange(ratios[y] - ratios[y + 4], -0.03, 0.03);
        // Some row must also differ from the row two below it by more than 0.1, which rules out a
        // period of only 2 rows.
        Assert.Contains(Enumerable.Range(0, 4), y => Math.Abs(ratios[y] - ratios[y + 2]) > 0.1);
        // The darkest ratio must be near 1 - 0.40, the default scanline strength of 40 %.
        Assert.InRange(ratios.Min(), 0.57, 0.63);
        // The lightest rows must be left almost untouched, with a ratio near 1.
        Assert.InRange(ratios.Max(), 0.97, 1.03);
    }

    [Fact]
    public void TheRefreshBandMovesBetweenTwoShotsASecondApart()
    {
        // With scanlines off, the band is the only overlay in the first two shots. The third shot,
        // taken with the band off, is the reference for both.
        var shots = Host.Shots(Host.Repo, "flight", "set frameRateLimit 0", "set resolutionPercent 100", "set scanlines False",
            "set refreshBandOpacity 100", "sim start", "frames 3", "shot", "frames 60", "shot", "set refreshBand False", "frames 61", "shot");
        int x = Shot.ColumnWithoutBar(shots.ToArray());
        double[] first = RowRatios(shots[0], shots[2], x), second = RowRatios(shots[1], shots[2], x);
        // Both shots must show the band somewhere, as a row darkened below 90 % of the reference.
        Assert.True(first.Min() < 0.9 && second.Min() < 0.9);
        // At least one row must differ by more than 0.05 between the two shots, which shows that
        // the band changed position.
        Assert.True(first.Zip(second).Max(p => Math.Abs(p.First - p.Second)) > 0.05);
    }

    [Fact]
    public void WithEveryEffectOffTheShotIsTheLivePicture()
    {
        var look = Host.Shots(Host.Repo, Commands(new[] { "flight", "set frameRateLimit 0", "set resolutionPercent 100" },
            OverlaysOff, new[] { "sim start", "frames 20", "shot" }));
        // This run has no "sim start", so it yields the live picture that the effect-free look is
        // compared with.
        var live = Host.Shots(Host.Repo, "flight", "frames 20", "shot");
        Assert.Equal(live[0].Rgb, look[0].Rgb);
        // Checks that the live picture is not pixelated, so the equality above could not pass if
        // the look still pixelated the screen.
        Assert.False(Blocky(live[0], 1, 0));
    }

    [Theory]
    [InlineData("applyInMap", "Map", "Camera ScaledSpace", 1)]
    [InlineData("applyInIVA", "IVA", "InternalCamera", 2)]
    public void TheEffectIsOnTheCameraThatShowsTheView(string option, string view, string camera, int channel)
    {
        string root = Host.DebugCopy();
        string file = Path.Combine(root, "view.ppm");
        var output = Host.Run(root, "flight", $"set {option} True", "sim start", "frames 3", $"camera {view}", "frames 3", "shot " + file);
        // The debug log must name the camera that renders the chosen view, which shows the effect
        // moved to it.
        Assert.Contains($"[LOG] [KRASH-SimFX] [debug] Screen effect attached to camera '{camera}'.", output);
        Shot shot = Shot.Read(file);
        Assert.True(Blocky(shot, 1, 0));
        // That camera's picture is in its own colour.
        Assert.True(Enumerable.Range(0, shot.Width).Count(x => shot[x, 0, channel] > shot[x, 0, 0]) > shot.Width / 2);
    }
}
