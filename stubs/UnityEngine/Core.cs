// Stand-in for the Unity engine: a plain replacement with only the members the mod, the other
// stubs and the host call. Objects, components, the frame loop and logging live here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, DontSave }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public class Object
    {
        private string objectName;
        internal bool destroyed;
        internal bool keepOnLoad;

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get { return this is Component c ? c.gameObject.name : objectName; }
            set { if (this is Component c) c.gameObject.name = value; else objectName = value; }
        }

        // Unity's fake null: a destroyed object compares equal to null.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) EngineLoop.pendingDestroy.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            (target is Component c ? c.gameObject : target).keepOnLoad = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Unity refuses a second component of a type marked DisallowMultipleComponent, while
            // this stub adds it anyway.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake is sent here; Unity also sends OnEnable right after it.
            EngineLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.FirstOrDefault(c => !c.destroyed && c is T) as T;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Only destruction is checked; in Unity this is also false while the behaviour is disabled
        /// or its GameObject is inactive.
        /// </summary>
        public bool isActiveAndEnabled => !destroyed;
    }

    public sealed class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        internal readonly List<Invocation> invokes = new List<Invocation>();

        internal sealed class Invocation
        {
            internal string method;
            internal double next;
            internal float rate;
        }

        // Runs the routine up to its first yield now; each yield resumes it on the next frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The yielded value is never looked at, so a WaitForSeconds also resumes on the next
            // frame, where Unity waits as the value asks.
            if (routine.MoveNext()) coroutines.Add(routine);
            return new Coroutine();
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            invokes.Add(new Invocation { method = methodName, next = Time.now + time, rate = repeatRate });
        }

        public void CancelInvoke() { invokes.Clear(); }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main =>
            GameObject.live.Where(g => !g.destroyed && g.tag == "MainCamera")
                .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null);
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[LOG] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[WRN] " + message); }
        public static void LogError(object message) { Console.WriteLine("[ERR] " + message); }
    }

    public static class Time
    {
        /// <summary>
        /// Starts at zero and advances only by the dt of each Frame, where Unity's unscaledTime
        /// follows the real clock.
        /// </summary>
        internal static double now;
        public static float unscaledTime => (float)now;
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();
        /// <summary>
        /// NextDouble stays below 1, so max is never returned, while Unity's float Range may return
        /// max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Clamp01(float f) => f < 0f ? 0f : (f > 1f ? 1f : f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    // The frame step and scene unloading that the host drives; Unity does this natively.
    public static class EngineLoop
    {
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        public static RenderTexture Screen = new RenderTexture(320, 180, 0, RenderTextureFormat.ARGB32);

        // A message method by name, private ones included.
        private static MethodInfo Message(object target, string message) =>
            target.GetType().GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // Calls a message method; as in Unity, an exception is logged and the frame goes on.
        internal static void Send(object target, string message, params object[] args)
        {
            try
            {
                Message(target, message)?.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        private static List<MonoBehaviour> Behaviours() =>
            GameObject.live.ToList().SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>().ToList();

        // One frame of dt seconds. The view camera renders the picture, which then passes
        // through the OnRenderImage of that camera's components into Screen.
        public static void Frame(float dt, Camera view, Action<RenderTexture> picture)
        {
            Time.now += dt;
            foreach (MonoBehaviour b in Behaviours().Where(b => !b.started))
            {
                b.started = true;
                if (!b.destroyed) Send(b, "Start");
            }
            // No Update or LateUpdate is ever sent, though Unity sends both every frame.
            foreach (MonoBehaviour b in Behaviours())
                foreach (IEnumerator routine in b.coroutines.ToList())
                    if (!b.destroyed && !routine.MoveNext()) b.coroutines.Remove(routine);
            foreach (MonoBehaviour b in Behaviours())
                foreach (MonoBehaviour.Invocation invoke in b.invokes.ToList())
                    if (!b.destroyed && b.invokes.Contains(invoke) && Time.now >= invoke.next)
                    {
                        invoke.next += invoke.rate;
                        Send(b, invoke.method);
                    }
            if (view != null) Render(view, picture);
            ProcessDestroys();
        }

        private static void Render(Camera view, Action<RenderTexture> picture)
        {
            var image = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
            picture(image);
            foreach (Component c in view.gameObject.components.ToList())
            {
                if (c.destroyed || Message(c, "OnRenderImage") == null) continue;
                var output = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
                Send(c, "OnRenderImage", image, output);
                image = output;
            }
            Graphics.Blit(image, Screen);
        }

        private static void ProcessDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (obj.destroyed) continue;
                if (obj is GameObject go)
                {
                    foreach (Component c in go.components.ToList()) DestroyNow(c);
                    GameObject.live.Remove(go);
                }
                DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is Component c)
            {
                // Unity sends OnDisable before OnDestroy to an enabled behaviour; only OnDestroy
                // is sent here.
                Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }

        // Destroys every object of the scene that is left, except those kept with DontDestroyOnLoad.
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.live.Where(g => !g.keepOnLoad).ToList()) Object.Destroy(go);
            ProcessDestroys();
        }
    }
}
