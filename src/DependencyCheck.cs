/*
 * Loads the settings, applies the debug-logging switch and then runs a chain of checks: the
 * enabled flag, the KRASH bridge, the TUFX bridge and the configured profile. It writes one
 * summary line naming the profile state and whether sim detection uses KRASH events or polling
 * alone. Reading KrashBridge.Available and EventsUsable here also runs their one-time reflection
 * probes, so later callers get the cached results.
 */
using System;
using UnityEngine;

namespace KrashSimFX
{
    // Runs once at the main menu and logs whether the integrations KRASH-SimFX builds on
    // (KRASH's sim state and events, TUFX's profiles) are available.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class DependencyCheck : MonoBehaviour
    {
        private void Start()
        {
            try
            {
                var settings = SimFXSettings.Load();
                // Set before the bridge checks so any Log.Detail output during this pass follows
                // the configured setting.
                Log.DebugEnabled = settings.DebugLogging;

                if (!settings.Enabled)
                {
                    Log.Info("Disabled in Settings.cfg.");
                }
                else if (!KrashBridge.Available)
                {
                    Log.Warn(KrashBridge.UnavailableReason + "; KRASH-SimFX will stay inactive.");
                    // Called only on this path, right after the missing-KRASH warning has been
                    // written.
                    SimFXController.MarkDependencyWarningLogged();
                }
                else
                {
                    string profileNote;
                    if (!TufxBridge.Available)
                    {
                        profileNote = "TUFX not installed: profile switching off, screen effects on";
                        Log.Info(TufxBridge.UnavailableReason
                            + "; the TUFX profile is not switched, screen effects still work.");
                    }
                    else if (!TufxBridge.HasProfile(settings.SimProfile))
                    {
                        profileNote = "default profile '" + settings.SimProfile + "' missing";
                        Log.Warn($"Default TUFX profile '{settings.SimProfile}' (Settings.cfg) not found; "
                            + "only saves that pick an existing profile in Difficulty Options > KRASH-SimFX will "
                            + "switch it. Screen effects still work.");
                    }
                    else
                    {
                        profileNote = "profile " + settings.SimProfile;
                    }

                    // EventsUsable is first read here only when KRASH is available; that read
                    // probes ApiInstance and may log its own fallback note.
                    string detection = KrashBridge.EventsUsable
                        ? "KRASH events + polling" : "polling";
                    Log.Info($"Ready ({profileNote}; sim detection: {detection}).");
                }
            }
            catch (Exception e)
            {
                // Any exception from loading settings or from a bridge ends up here, and the
                // component is still removed below.
                Log.Error("Dependency check failed: " + e);
            }

            // Runs after both success and failure, so the check happens in a single pass.
            Destroy(this);
        }
    }
}
