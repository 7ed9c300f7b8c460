/*
 * Locates TUFX by reflection on first use, caches its loader type, scene enum and the members it
 * needs, and exposes profile queries and switching through plain strings. Each call reads the
 * loader instance again, so when it is missing or destroyed the queries return null, false or an
 * empty list. Scene names travel as strings and are parsed into TUFX's scene enum only at the
 * call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace KrashSimFX
{
    /// <summary>
    /// Reflection bridge into TUFX (Textures Unlimited FX) so KRASH-SimFX can
    /// carry no hard reference to it: the profile switch during a simulation is only
    /// attempted when TUFX is installed, and degrades to a no-op otherwise.
    /// </summary>
    internal static class TufxBridge
    {
        private const string AssemblyName = "TUFX";

        /// <summary>
        /// Must match the TUFXScene member names exactly, because ParseScene uses case-sensitive
        /// Enum.Parse.
        /// </summary>
        internal const string SceneFlight = "Flight";
        internal const string SceneMap = "Map";
        internal const string SceneInternal = "Internal";

        /// <summary>
        /// Set before probing, so a failed lookup is never retried; available stays false and
        /// UnavailableReason holds the cause.
        /// </summary>
        private static bool initialized;
        private static bool available;
        internal static string UnavailableReason { get; private set; }

        private static FieldInfo instanceField;
        private static PropertyInfo currentNameProp;
        private static PropertyInfo profilesProp;
        private static MethodInfo applyProfileMethod;
        private static MethodInfo profileForSceneMethod;
        private static Type sceneEnum;

        internal static bool Available
        {
            get
            {
                EnsureInitialized();
                return available;
            }
        }

        /// <summary>
        /// The catch turns any exception during the lookup into UnavailableReason, so availability
        /// depends on every member being found.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;

            try
            {
                Assembly asm = ReflectionUtil.FindLoadedAssembly(AssemblyName);
                if (asm == null)
                {
                    UnavailableReason = "TUFX is not installed";
                    return;
                }

                Type loaderType = ReflectionUtil.Require(asm.GetType("TUFX.TexturesUnlimitedFXLoader"), "TUFX.TexturesUnlimitedFXLoader");
                Type profileType = ReflectionUtil.Require(asm.GetType("TUFX.TUFXProfile"), "TUFX.TUFXProfile");
                sceneEnum = ReflectionUtil.Require(asm.GetType("TUFX.TUFXScene"), "TUFX.TUFXScene");

                instanceField = ReflectionUtil.Require(loaderType.GetField("INSTANCE", ReflectionUtil.AnyStatic), "TexturesUnlimitedFXLoader.INSTANCE");
                currentNameProp = ReflectionUtil.Require(loaderType.GetProperty("CurrentProfileName", ReflectionUtil.AnyInstance), "CurrentProfileName");
                profilesProp = ReflectionUtil.Require(loaderType.GetProperty("Profiles", ReflectionUtil.AnyInstance), "Profiles");
                // Looked up by exact parameter types so an overload with a different signature is
                // not picked.
                applyProfileMethod = ReflectionUtil.Require(
                    loaderType.GetMethod("ApplyProfile", ReflectionUtil.AnyInstance, null, new[] { profileType, sceneEnum }, null),
                    "ApplyProfile(TUFXProfile, TUFXScene)");
                profileForSceneMethod = ReflectionUtil.Require(
                    loaderType.GetMethod("GetProfileNameForScene", ReflectionUtil.AnyInstance, null, new[] { sceneEnum }, null),
                    "GetProfileNameForScene(TUFXScene)");

                // HasProfile, ProfileNames and Apply treat Profiles as an IDictionary keyed by
                // name, so any other property type is rejected here.
                if (!typeof(IDictionary).IsAssignableFrom(profilesProp.PropertyType))
                {
                    throw new MissingMemberException("TexturesUnlimitedFXLoader.Profiles is not a dictionary");
                }

                available = true;
                Log.Info(string.Format("TUFX {0} detected.", asm.GetName().Version));
            }
            catch (Exception ex)
            {
                UnavailableReason = "TUFX found but its API is not compatible (" + ex.Message + ")";
            }
        }

        /// <summary>The loader, or null when TUFX is absent or not initialized in this scene.</summary>
        private static object Loader
        {
            // Available runs the lookup first, so instanceField is read only after it was found.
            get
            {
                object instance = Available ? instanceField.GetValue(null) : null;
                return ReflectionUtil.IsNullOrDestroyed(instance) ? null : instance;
            }
        }

        internal static bool Ready
        {
            get { return Loader != null; }
        }

        internal static string CurrentProfileName
        {
            get
            {
                object loader = Loader;
                // as string yields null if the property value is not a string.
                return loader == null ? null : currentNameProp.GetValue(loader, null) as string;
            }
        }

        internal static bool HasProfile(string profileName)
        {
            IDictionary profiles = Profiles();
            // Null or empty names are never found, so callers may pass unset setting values.
            return profiles != null && !string.IsNullOrEmpty(profileName) && profiles.Contains(profileName);
        }

        internal static List<string> ProfileNames()
        {
            var names = new List<string>();
            IDictionary profiles = Profiles();
            if (profiles != null)
            {
                // Keys that are not strings are skipped; the list is sorted case-insensitively for
                // the settings UI.
                foreach (object key in profiles.Keys)
                {
                    string name = key as string;
                    if (name != null)
                    {
                        names.Add(name);
                    }
                }

                names.Sort(StringComparer.OrdinalIgnoreCase);
            }

            return names;
        }

        /// <summary>The profile name configured for a scene in TUFX's own settings, null if unknown.</summary>
        internal static string ConfiguredProfileFor(string scene)
        {
            object loader = Loader;
            object sceneValue = ParseScene(scene);
            // Null when the loader or scene is unavailable or the call does not return a string.
            return loader == null || sceneValue == null ? null : profileForSceneMethod.Invoke(loader, new[] { sceneValue }) as string;
        }

        /// <summary>Applies a profile by name; returns false without touching TUFX when it is not available.</summary>
        internal static bool Apply(string profileName, string scene)
        {
            object loader = Loader;
            object sceneValue = ParseScene(scene);
            IDictionary profiles = Profiles();
            if (loader == null || sceneValue == null || profiles == null || string.IsNullOrEmpty(profileName))
            {
                return false;
            }

            // Contains is checked first so a missing name returns false instead of relying on the
            // indexer's behaviour.
            object profile = profiles.Contains(profileName) ? profiles[profileName] : null;
            if (profile == null)
            {
                return false;
            }

            // An exception thrown inside ApplyProfile arrives wrapped in
            // TargetInvocationException; the controller logs its inner exception.
            applyProfileMethod.Invoke(loader, new[] { profile, sceneValue });
            return true;
        }

        private static IDictionary Profiles()
        {
            object loader = Loader;
            return loader == null ? null : profilesProp.GetValue(loader, null) as IDictionary;
        }

        private static object ParseScene(string scene)
        {
            if (sceneEnum == null || string.IsNullOrEmpty(scene))
            {
                return null;
            }

            try
            {
                // An unknown or wrongly cased name such as "map" throws ArgumentException, which
                // becomes null below.
                return Enum.Parse(sceneEnum, scene);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
