/*
 * Wraps Unity's Debug.Log, LogWarning and LogError with a fixed prefix. Detail messages are
 * dropped unless DebugEnabled is set, which DependencyCheck does from the settings at the main
 * menu.
 */
using UnityEngine;

namespace KrashSimFX
{
    // All messages go to the KSP log through Unity's Debug logging.
    internal static class Log
    {
        private const string Prefix = "[KRASH-SimFX] ";

        internal static bool DebugEnabled { get; set; }

        internal static void Info(string message) { Debug.Log(Prefix + message); }
        internal static void Warn(string message) { Debug.LogWarning(Prefix + message); }
        internal static void Error(string message) { Debug.LogError(Prefix + message); }

        internal static void Detail(string message)
        {
            if (DebugEnabled) Debug.Log(Prefix + "[debug] " + message);
        }
    }
}
