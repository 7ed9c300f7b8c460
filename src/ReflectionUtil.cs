using System;
using System.Reflection;
using UnityEngine;

namespace KrashSimFX
{
    // Small helpers for the reflection-based API access used across the bridges.
    internal static class ReflectionUtil
    {
        /// <summary>
        /// Non-public members are included so private KRASH fields and properties resolve too.
        /// </summary>
        internal const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        internal const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // Find an assembly loaded by KSP, matching its name case-insensitively.
        internal static Assembly FindLoadedAssembly(string assemblyName)
        {
            // Only assemblies registered with KSP's AssemblyLoader are searched. The first name
            // match wins, and null means not loaded.
            foreach (var loaded in AssemblyLoader.loadedAssemblies)
            {
                var asm = loaded.assembly;
                if (asm != null && string.Equals(asm.GetName().Name, assemblyName,
                        StringComparison.OrdinalIgnoreCase))
                    return asm;
            }
            return null;
        }

        /// <summary>
        /// Lets lookups chain without null checks. The description becomes the exception message
        /// that ends up in UnavailableReason.
        /// </summary>
        internal static T Require<T>(T member, string description) where T : class
        {
            if (member == null) throw new MissingMemberException(description);
            return member;
        }

        // Treat a destroyed UnityEngine.Object as missing too (Unity's fake-null pattern).
        internal static bool IsNullOrDestroyed(object obj)
        {
            if (obj == null) return true;
            var unityObject = obj as UnityEngine.Object;
            // The cast to object tests the real reference, while Unity's overloaded == reports a
            // destroyed object as null. A non-Unity object is never treated as destroyed.
            return (object)unityObject != null && unityObject == null;
        }
    }
}
