using System.Diagnostics;

namespace KrashSimFX.Tests;

// Runs the built host as its own process on a game folder, and reads its output lines and shots.
internal static class Host
{
    internal static readonly string Repo = FindRepo();

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "KrashSimFX.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    // The tests run from tests/KrashSimFX.Tests/bin/<configuration>/net10.0/.
    private static readonly string HostDll = Path.Combine(Repo, "stubs", "KspHost", "bin",
        Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!,
        "net10.0", "KspHost.dll");

    internal static List<string> Run(string root, params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = root,
        };
        start.ArgumentList.Add(HostDll);
        start.ArgumentList.Add(root);
        using var process = Process.Start(start)!;
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        var lines = new List<string>();
        string? line;
        while ((line = process.StandardOutput.ReadLine()) != null) lines.Add(line);
        process.WaitForExit();
        return lines;
    }

    // A copy of the repo's GameData in a temporary folder, then changed.
    internal static string Copy(Action<string> change)
    {
        string root = Directory.CreateTempSubdirectory("simfx").FullName;
        foreach (string file in Directory.GetFiles(Path.Combine(Repo, "GameData"), "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(root, Path.GetRelativePath(Repo, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        change(root);
        return root;
    }

    internal static string ModFile(string root, params string[] parts) =>
        Path.Combine(new[] { root, "GameData", "KRASH-SimFX" }.Concat(parts).ToArray());

    // Sets one key of the copy's Settings.cfg.
    internal static void Setting(string root, string key, string value)
    {
        string path = ModFile(root, "Settings.cfg");
        File.WriteAllLines(path, File.ReadAllLines(path)
            .Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));
    }

    internal static string DebugCopy() => Copy(r => Setting(r, "debugLogging", "true"));

    // Lines in this order, others between them allowed.
    internal static void InOrder(List<string> output, params string[] expected)
    {
        int at = 0;
        foreach (string line in expected)
        {
            at = output.IndexOf(line, at);
            Assert.True(at >= 0, "missing in order: " + line + "\n" + string.Join("\n", output));
            at++;
        }
    }

    internal static void NoError(List<string> output) =>
        Assert.DoesNotContain(output, l => l.StartsWith("[ERR]"));

    // Runs the commands; each plain "shot" writes the next shot into a temporary folder.
    internal static List<Shot> Shots(string root, params string[] commands) => Shots(root, out _, commands);

    internal static List<Shot> Shots(string root, out List<string> output, params string[] commands)
    {
        string dir = Directory.CreateTempSubdirectory("shots").FullName;
        int count = 0;
        output = Run(root, commands.Select(c => c == "shot" ? $"shot {dir}/{count++}.ppm" : c).ToArray());
        NoError(output);
        return Enumerable.Range(0, count).Select(i => Shot.Read($"{dir}/{i}.ppm")).ToList();
    }
}

// A PPM (P6) shot: RGB bytes, top row first.
internal sealed class Shot
{
    internal int Width, Height;
    internal byte[] Rgb = Array.Empty<byte>();

    internal static Shot Read(string file)
    {
        byte[] data = File.ReadAllBytes(file);
        int offset = 0;
        string Token()
        {
            while (char.IsWhiteSpace((char)data[offset])) offset++;
            int start = offset;
            while (!char.IsWhiteSpace((char)data[offset])) offset++;
            return System.Text.Encoding.ASCII.GetString(data, start, offset - start);
        }
        Assert.Equal("P6", Token());
        var shot = new Shot { Width = int.Parse(Token()), Height = int.Parse(Token()) };
        Assert.Equal("255", Token());
        shot.Rgb = data[(offset + 1)..];
        Assert.Equal(shot.Width * shot.Height * 3, shot.Rgb.Length);
        return shot;
    }

    internal int this[int x, int y, int channel] => Rgb[(y * Width + x) * 3 + channel];

    // The first of the brightest columns: where the bar is.
    internal int BarX() => Enumerable.Range(0, Width)
        .Select(x => (x, sum: Enumerable.Range(0, Height).Sum(y => this[x, y, 0] + this[x, y, 1] + this[x, y, 2])))
        .MaxBy(c => c.sum).x;

    // A column with no bar pixel in any of the shots (green stays low on the main camera's red picture).
    internal static int ColumnWithoutBar(params Shot[] shots) => Enumerable.Range(0, shots[0].Width)
        .First(x => shots.All(s => Enumerable.Range(0, s.Height).All(y => s[x, y, 1] < 60)));
}
