// Stand-in for KSP's API (Assembly-CSharp): a plain replacement in the global namespace, as
// KSP's is, with only the members that the mod, the other stubs and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    /// <summary>
    /// KSP's Startup has many more values, such as SpaceCentre and EveryScene; only these three
    /// exist in this stub.
    /// </summary>
    public enum Startup { Instantly, MainMenu, Flight }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class AssemblyLoader
{
    public sealed class LoadedAssembly
    {
        public readonly Assembly assembly;
        public LoadedAssembly(Assembly assembly) { this.assembly = assembly; }
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
}

/// <summary>
/// KSP has more scenes, such as SPACECENTER, EDITOR and TRACKSTATION; only these three exist in
/// this stub.
/// </summary>
public enum GameScenes { LOADING, MAINMENU, FLIGHT }

public class Vessel : MonoBehaviour { }

public class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly List<OnEvent> listeners = new List<OnEvent>();

    public void Add(OnEvent evt) { listeners.Add(evt); }
    public void Remove(OnEvent evt) { listeners.Remove(evt); }

    public void Fire(T data)
    {
        foreach (OnEvent evt in listeners.ToList()) evt(data);
    }
}

public static class GameEvents
{
    public static readonly EventData<CameraManager.CameraMode> OnCameraChange = new EventData<CameraManager.CameraMode>();
    public static readonly EventData<GameScenes> onLevelWasLoaded = new EventData<GameScenes>();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}

public class CameraManager : MonoBehaviour
{
    /// <summary>
    /// KSP's CameraMode also has an External mode, which this stub leaves out.
    /// </summary>
    public enum CameraMode { Flight, Map, IVA, Internal }

    public static CameraManager Instance;
    public CameraMode currentCameraMode;
}

public class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance;
    public Camera cam;
}

public class InternalCamera : MonoBehaviour
{
    public static InternalCamera Instance;
}

public static class HighLogic
{
    public static Game CurrentGame;
}

public class Game
{
    public readonly GameParameters Parameters = new GameParameters();
}

public class GameParameters
{
    /// <summary>
    /// KSP's GameMode also has modes such as CAREER and SANDBOX; only ANY exists in this stub.
    /// </summary>
    public enum GameMode { ANY }

    public readonly List<CustomParameterNode> customNodes = new List<CustomParameterNode>();

    public T CustomParams<T>() where T : CustomParameterNode => customNodes.OfType<T>().FirstOrDefault();

    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract string Section { get; }
        public virtual string DisplaySection => Section;
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }

        public virtual bool Enabled(MemberInfo member, GameParameters parameters) => true;
        public virtual bool Interactible(MemberInfo member, GameParameters parameters) => true;
        public virtual System.Collections.IList ValidValues(MemberInfo member) => null;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CustomParameterUI : Attribute
    {
        public string title;
        public string toolTip;
        public CustomParameterUI(string title) { this.title = title; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class CustomIntParameterUI : CustomParameterUI
    {
        public int minValue;
        public int maxValue;
        public int stepSize = 1;
        public CustomIntParameterUI(string title) : base(title) { }
    }
}
