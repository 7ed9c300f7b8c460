// The host: a short console program that does the game's part for the mod. It loads the plugins
// under GameData, creates the KSPAddon classes per scene, drives the Unity stand-in's frame loop
// and reads commands from standard input, one a line (see the README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Every frame advances game time by exactly this amount, where the game's frame time follows
    /// the real clock, so the frames command alone sets how much time passes.
    /// </summary>
    private const float FrameSeconds = 1f / 60f;

    private static readonly HashSet<Type> onceCreated = new HashSet<Type>();
    private static GameScenes scene = GameScenes.LOADING;

    private static void Main(string[] args)
    {
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
        // Only DLLs directly inside a Plugins folder one level under GameData are loaded, in
        // ordinal path order, while KSP loads DLLs found anywhere under GameData.
        foreach (string modDir in Directory.GetDirectories(Path.Combine(root, "GameData")).OrderBy(d => d, StringComparer.Ordinal))
        {
            string plugins = Path.Combine(modDir, "Plugins");
            if (!Directory.Exists(plugins)) continue;
            foreach (string dll in Directory.GetFiles(plugins, "*.dll").OrderBy(d => d, StringComparer.Ordinal))
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(Assembly.LoadFrom(dll)));
        }
        CreateAddons(KSPAddon.Startup.Instantly);
        EnterMainMenu();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try
            {
                Run(line.Trim());
            }
            catch (Exception e)
            {
                Debug.LogError("host: '" + line + "' failed: " + (e is TargetInvocationException ? e.InnerException : e));
            }
        }
    }

    private static void Run(string line)
    {
        string[] words = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words.Length > 0 ? words[0] : "")
        {
            case "": break;
            case "flight": EnterFlight(); break;
            case "menu":
                LeaveScene(GameScenes.MAINMENU);
                EnterMainMenu();
                break;
            case "camera":
                if (CameraManager.Instance == null) throw new InvalidOperationException("no camera manager in this scene");
                CameraManager.Instance.currentCameraMode = (CameraManager.CameraMode)Enum.Parse(typeof(CameraManager.CameraMode), arg);
                GameEvents.OnCameraChange.Fire(CameraManager.Instance.currentCameraMode);
                break;
            case "sim" when arg == "start" || arg == "end": Simulation(arg == "start"); break;
            case "frames":
                for (int i = int.Parse(arg, CultureInfo.InvariantCulture); i > 0; i--) Frame();
                break;
            case "shot": Shot(arg); break;
            case "settings": PrintSettings(); break;
            case "set": Set(arg); break;
            default: Debug.LogError("host: unknown command '" + line + "'"); break;
        }
    }

    private static IEnumerable<Type> LoadedTypes() =>
        AssemblyLoader.loadedAssemblies.SelectMany(a => a.assembly.GetTypes());

    private static void CreateAddons(KSPAddon.Startup startup)
    {
        foreach (Type type in LoadedTypes())
        {
            var addon = type.GetCustomAttribute<KSPAddon>();
            if (addon == null || addon.startup != startup || (addon.once && !onceCreated.Add(type))) continue;
            new GameObject(type.Name).AddComponent(type);
        }
    }

    private static void EnterMainMenu()
    {
        CreateAddons(KSPAddon.Startup.MainMenu);
        scene = GameScenes.MAINMENU;
        Frame();
    }

    private static void LeaveScene(GameScenes next)
    {
        GameEvents.onGameSceneLoadRequested.Fire(next);
        EngineLoop.UnloadScene();
    }

    private static void EnterFlight()
    {
        EnsureGame();
        LeaveScene(GameScenes.FLIGHT);
        new GameObject("Camera 00") { tag = "MainCamera" }.AddComponent<Camera>();
        var scaled = new GameObject("Camera ScaledSpace");
        ScaledCamera.Instance = scaled.AddComponent<ScaledCamera>();
        ScaledCamera.Instance.cam = scaled.AddComponent<Camera>();
        var inside = new GameObject("InternalCamera");
        inside.AddComponent<Camera>();
        InternalCamera.Instance = inside.AddComponent<InternalCamera>();
        CameraManager.Instance = new GameObject("CameraManager").AddComponent<CameraManager>();
        CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Flight;
        CreateAddons(KSPAddon.Startup.Flight);
        scene = GameScenes.FLIGHT;
        GameEvents.onLevelWasLoaded.Fire(GameScenes.FLIGHT);
        Frame();
    }

    // A new game holds one per-save node of each CustomParameterNode class.
    private static void EnsureGame()
    {
        if (HighLogic.CurrentGame != null) return;
        HighLogic.CurrentGame = new Game();
        foreach (Type type in LoadedTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(GameParameters.CustomParameterNode))))
            HighLogic.CurrentGame.Parameters.customNodes.Add((GameParameters.CustomParameterNode)Activator.CreateInstance(type));
    }

    // What KRASH's own simulate and terminate buttons do, through the KRASH assembly loaded.
    private static void Simulation(bool start)
    {
        Assembly krash = AssemblyLoader.loadedAssemblies.Select(a => a.assembly).FirstOrDefault(a => a.GetName().Name == "KRASH");
        if (krash == null)
        {
            Console.WriteLine("KRASH is not installed.");
            return;
        }
        // The vessel is a bare object with no parts or state, unlike a vessel in the game.
        Vessel vessel = new GameObject("Simulated vessel").AddComponent<Vessel>();
        krash.GetType("KRASH.KRASHShelter").GetMethod(start ? "StartSimulation" : "TerminateSimulation")
            .Invoke(null, new object[] { vessel, 1000.0 });
    }

    private static void Frame()
    {
        Camera view = null;
        int index = 0;
        // Outside flight no camera renders, so Screen keeps whatever it last held, where the game
        // renders its menu scene.
        if (scene == GameScenes.FLIGHT && CameraManager.Instance != null)
        {
            switch (CameraManager.Instance.currentCameraMode)
            {
                case CameraManager.CameraMode.Map:
                    view = ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : null;
                    index = 1;
                    break;
                case CameraManager.CameraMode.IVA:
                case CameraManager.CameraMode.Internal:
                    view = InternalCamera.Instance != null ? InternalCamera.Instance.GetComponent<Camera>() : null;
                    index = 2;
                    break;
                default:
                    view = Camera.main;
                    break;
            }
        }
        EngineLoop.Frame(FrameSeconds, view, image => Picture(image, index));
    }

    // The test picture of a camera: repeating gradients in the camera's own colour, with a bright bar that
    // moves 200 pixels a second across the screen and wraps round.
    private static void Picture(RenderTexture image, int camera)
    {
        int bar = (int)(Time.unscaledTime * 200f) % image.width;
        for (int y = 0; y < image.height; y++)
            for (int x = 0; x < image.width; x++)
            {
                float shade = 0.15f + 0.4f * (x % 32) / 32f + 0.25f * (y % 16) / 16f;
                var color = new Color(camera == 0 ? shade : 0.1f, camera == 1 ? shade : 0.1f, camera == 2 ? shade : 0.1f, 1f);
                image.SetPixel(x, y, x >= bar && x < bar + 16 ? Color.white : color);
            }
    }

    // The screen as a PPM (P6) image, top row first.
    private static void Shot(string file)
    {
        RenderTexture screen = EngineLoop.Screen;
        using (var stream = File.Create(file))
        {
            byte[] header = System.Text.Encoding.ASCII.GetBytes($"P6\n{screen.width} {screen.height}\n255\n");
            stream.Write(header, 0, header.Length);
            for (int y = screen.height - 1; y >= 0; y--)
                for (int x = 0; x < screen.width; x++)
                {
                    Color c = screen.GetPixel(x, y);
                    foreach (float channel in new[] { c.r, c.g, c.b })
                        stream.WriteByte((byte)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f));
                }
        }
    }

    private static IEnumerable<(GameParameters.CustomParameterNode node, FieldInfo field, GameParameters.CustomParameterUI ui)> Fields(GameParameters.CustomParameterNode node) =>
        node.GetType().GetFields().Select(f => (node, f, f.GetCustomAttribute<GameParameters.CustomParameterUI>())).Where(e => e.Item3 != null);

    // The Difficulty Options screen as KSP shows it.
    private static void PrintSettings()
    {
        EnsureGame();
        GameParameters parameters = HighLogic.CurrentGame.Parameters;
        foreach (var node in parameters.customNodes.OrderBy(n => n.Section, StringComparer.Ordinal).ThenBy(n => n.SectionOrder))
        {
            Console.WriteLine($"[{node.Section}] {node.Title} (order {node.SectionOrder})");
            foreach (var (_, field, ui) in Fields(node))
            {
                string text = $"  {ui.title} = {field.GetValue(node)}";
                if (!node.Enabled(field, parameters)) text += " (hidden)";
                if (!node.Interactible(field, parameters)) text += " (greyed)";
                IList values = field.FieldType == typeof(string) ? node.ValidValues(field) : null;
                if (values != null) text += " values: " + string.Join(" | ", values.Cast<object>());
                Console.WriteLine(text);
            }
        }
    }

    private static void Set(string arg)
    {
        EnsureGame();
        string[] parts = arg.Split(new[] { ' ' }, 2);
        var entry = HighLogic.CurrentGame.Parameters.customNodes.SelectMany(Fields).FirstOrDefault(e => e.field.Name == parts[0]);
        if (entry.field == null) throw new ArgumentException("no per-save field '" + parts[0] + "'");
        entry.field.SetValue(entry.node, Convert.ChangeType(parts.Length > 1 ? parts[1] : "", entry.field.FieldType, CultureInfo.InvariantCulture));
    }
}
