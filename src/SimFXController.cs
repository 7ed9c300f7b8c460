/*
 * Shows the simulation look in flight while a KRASH simulation runs, and removes it when the
 * simulation ends, the view changes or the scene is left. Start loads settings and removes the
 * component when it is disabled or KRASH is unavailable; otherwise it subscribes to KRASH start
 * and termination, camera and scene events, and starts a 1 Hz poll. Every path ends in Reconcile,
 * which checks the simulation and the current view, switches the TUFX profile when TUFX was ready
 * at start, and updates the screen effects, or undoes both. The applied and originalProfile fields
 * carry the profile switch from ApplySimProfile to Restore, and stopped latches once StopAll runs.
 */
using System.Collections;
using UnityEngine;

namespace KrashSimFX
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class SimFXController : MonoBehaviour
    {
        // How often the controller re-resolves the scene/camera view. A 1 Hz poll
        // picks up new vessels, camera cuts and "active vessel" changes that may
        // not fire synchronous camera notifications in every transition path.
        const float ReconcileIntervalSeconds = 1f;

        // KRASH-related warnings are logged once per game session so every flight
        // scene reload does not spam the log with the same message.
        static bool dependencyWarningLogged;

        /// <summary>
        /// The flag is static, so once any code sets it the dependency warning stays suppressed
        /// across later flight scene loads in the same session.
        /// </summary>
        internal static void MarkDependencyWarningLogged()
        {
            dependencyWarningLogged = true;
        }

        /// <summary>
        /// Receives the current view and look on each Reconcile pass; StopEffects detaches it.
        /// </summary>
        private readonly ScreenEffectHost screen = new ScreenEffectHost();

        SimFXSettings settings;
        /// <summary>
        /// Computed once in Start, so a TUFX loader that only becomes ready later in the scene
        /// leaves profile switching off for this instance.
        /// </summary>
        bool tufx;               // TUFX loaded AND initialized this scene

        bool running;
        bool krashSubscribed;
        bool stopped;            // set once on scene exit: nothing reactivates afterwards
        bool reconcileQueued;
        bool applied;            // a TUFX profile switch is in effect
        string originalProfile;  // the configured TUFX profile before switching
        string lastOptions;      // summary of the last logged option set
        bool effectsOn;          // the degradation is currently shown
        /// <summary>
        /// The last missing per-save profile name already warned about, so each distinct missing
        /// name is logged once instead of on every poll.
        /// </summary>
        string warnedMissingOverride;
        bool warnedMissingDefault;

        /// <summary>
        /// Kept in fields so the delegate objects handed to Subscribe are the same ones handed to
        /// Unsubscribe.
        /// </summary>
        System.Action<Vessel, double> onSimStart;
        System.Action<Vessel, double> onSimTermination;

        void Start()
        {
            // Settings.cfg is read again on every flight scene start, and the debug flag is set
            // before any other logging happens.
            settings = SimFXSettings.Load();
            Log.DebugEnabled = settings.DebugLogging;
            Log.Detail("Settings: " + settings);

            // Destroy(this) still runs OnDestroy, but with running and krashSubscribed false only
            // StopAll happens, and its Restore returns at once because applied is false.
            if (!settings.Enabled)
            {
                Log.Detail("Disabled in Settings.cfg.");
                Destroy(this);
                return;
            }

            if (!KrashBridge.Available)
            {
                if (!dependencyWarningLogged)
                {
                    dependencyWarningLogged = true;
                    Log.Warn(KrashBridge.UnavailableReason + "; KRASH-SimFX will stay inactive.");
                }
                // No flight simulation exists in this scene: stay inert for the
                // whole scene instead of acting on a KRASH appearance later.
                Destroy(this);
                return;
            }

            // TUFX is optional: without it only the profile switch between the
            // simulation and the real clock is skipped, the screen effects and
            // the simulated frame rate still apply.
            tufx = TufxBridge.Available && TufxBridge.Ready;
            // Ready needs the loader instance to exist now, so an installed but uninitialized TUFX
            // also takes this branch.
            if (!tufx)
            {
                Log.Detail(TufxBridge.Available
                    ? "TUFX is not initialized in this scene; profile switching is off, screen effects stay on."
                    : "TUFX not installed; profile switching is off, screen effects stay on.");
            }
            else
            {
                // Resolving here logs any missing-profile warnings up front, and their warned
                // flags then keep the polling passes quiet.
                Log.Detail("Simulation profile for this save: "
                    + (ResolveSimProfile(SimFXOptions.Resolve(settings)) ?? "(none, profile switching off)"));
            }

            onSimStart = OnSimStart;
            onSimTermination = OnSimTermination;
            krashSubscribed = KrashBridge.Subscribe(onSimStart, onSimTermination);
            // Without events the 1 Hz poll still detects start and end of a simulation, only up to
            // a second late.
            if (!krashSubscribed && KrashBridge.EventsUsable)
            {
                Log.Warn("Could not subscribe to KRASH events; relying on 1 Hz polling only.");
            }

            GameEvents.OnCameraChange.Add(OnCameraChange);
            GameEvents.onLevelWasLoaded.Add(OnLevelWasLoaded);
            GameEvents.onGameSceneLoadRequested.Add(OnGameSceneLoadRequested);
            // Must be set before QueueReconcile, which returns early while running is false.
            running = true;
            QueueReconcile();
            // The queued reconcile covers the first frame; the poll first fires one second later
            // and then every second.
            InvokeRepeating(nameof(Reconcile), ReconcileIntervalSeconds, ReconcileIntervalSeconds);
        }

        /// <summary>
        /// Runs both on scene teardown and after the early Destroy calls in Start; running and
        /// krashSubscribed keep it from removing handlers that were never added.
        /// </summary>
        void OnDestroy()
        {
            CancelInvoke();

            if (running)
            {
                GameEvents.OnCameraChange.Remove(OnCameraChange);
                GameEvents.onLevelWasLoaded.Remove(OnLevelWasLoaded);
                GameEvents.onGameSceneLoadRequested.Remove(OnGameSceneLoadRequested);
            }

            if (krashSubscribed)
            {
                KrashBridge.Unsubscribe(onSimStart, onSimTermination);
            }

            StopAll("flight scene destroyed");
            running = false;
        }

        void OnSimStart(Vessel vessel, double cost)
        {
            try
            {
                Log.Detail("KRASH SimStartEvent.");
                // Called directly instead of queued, so the look applies in the same frame the
                // event arrives.
                Reconcile();
            }
            catch (System.Exception ex)
            {
                Log.Error("OnSimStart: " + ex);
            }
        }

        void OnSimTermination(Vessel vessel, double cost)
        {
            try
            {
                Log.Detail("KRASH SimTerminationEvent.");
                // StopAll sets stopped, so later polls and camera events in this scene no longer
                // turn the look back on.
                StopAll("simulation terminated");
            }
            catch (System.Exception ex)
            {
                Log.Error("OnSimTermination: " + ex);
            }
        }

        void OnGameSceneLoadRequested(GameScenes scene)
        {
            try
            {
                Log.Detail("Scene load requested: " + scene);
                // Stops the poll before restoring so Reconcile cannot re-apply the profile while
                // the scene is unloading.
                CancelInvoke();
                StopAll("leaving flight scene");
            }
            catch (System.Exception ex)
            {
                Log.Error("OnGameSceneLoadRequested: " + ex);
            }
        }

        void OnCameraChange(CameraManager.CameraMode mode)
        {
            QueueReconcile();
        }

        void OnLevelWasLoaded(GameScenes scene)
        {
            QueueReconcile();
        }

        /// <summary>
        /// Folds bursts of camera and level events into one Reconcile on the next frame;
        /// reconcileQueued blocks a second coroutine until the first has run, and
        /// isActiveAndEnabled is checked because StartCoroutine needs an active component.
        /// </summary>
        void QueueReconcile()
        {
            if (!running || stopped || reconcileQueued || !isActiveAndEnabled)
            {
                return;
            }

            reconcileQueued = true;
            StartCoroutine(ReconcileNextFrame());
        }

        IEnumerator ReconcileNextFrame()
        {
            // Let scene and camera objects settle before the switch.
            yield return null;
            // Cleared before Reconcile so a later event can queue a new pass.
            reconcileQueued = false;
            Reconcile();
        }

        void Reconcile()
        {
            if (!running || stopped)
            {
                return;
            }

            try
            {
                // Repeats each poll while no simulation runs; Restore is cheap then because it
                // returns once applied is false.
                if (!KrashBridge.IsSimulationActive())
                {
                    StopEffects();
                    Restore("simulation no longer active");
                    return;
                }

                // Resolved on every pass, so changes in the Game Settings UI take effect within
                // about a second.
                SimFXOptions options = SimFXOptions.Resolve(settings);

                string summary = options.ToString();
                if (summary != lastOptions)
                {
                    lastOptions = summary;
                    Log.Detail("Options: " + summary);
                }

                string scene = CurrentView();
                // Example: in map view with ApplyInMap false, IsSceneWanted returns false, effects
                // detach and the TUFX profile is restored; going back to flight view re-applies
                // both on the next pass.
                if (!IsSceneWanted(scene, options))
                {
                    StopEffects();
                    Restore("camera switched to " + scene);
                    return;
                }

                if (tufx)
                {
                    ApplySimProfile(scene, options);
                }

                // Runs whether or not TUFX is present, so frame rate, resolution and screen
                // effects work without a profile switch.
                screen.Update(scene, options.Look);

                // effectsOn only gates this log line; StopEffects resets it, so the message
                // repeats after each off and on cycle.
                if (!effectsOn)
                {
                    effectsOn = true;
                    Log.Info("Simulation active: screen effects on (" + scene + ")"
                        + (tufx ? "" : "; TUFX not installed, no profile switch") + ".");
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from reflected calls arrive wrapped in TargetInvocationException, so
                // the inner exception is logged to show the actual cause.
                Log.Error("Reconcile: " + (ex.InnerException ?? ex));
            }
        }

        void ApplySimProfile(string scene, SimFXOptions options)
        {
            // With no usable profile any earlier switch is undone, but Reconcile still updates the
            // screen effects afterwards.
            string wanted = ResolveSimProfile(options);
            if (wanted == null)
            {
                Restore("no usable simulation profile");
                return;
            }

            string current = TufxBridge.CurrentProfileName;

            // originalProfile is captured only on the first switch; later passes keep it until
            // Restore clears applied.
            if (!applied)
            {
                // Remember what TUFX is about to be overwritten with so it can be
                // put back exactly as it was. If the loader already runs the sim
                // profile, the scene's configured profile is restored instead.
                originalProfile = (current == wanted) ? TufxBridge.ConfiguredProfileFor(scene) : current;
                // Set before Apply runs, so even a failed switch leaves Restore with work to do.
                applied = true;
                Log.Info("Simulation active: TUFX profile '" + originalProfile + "' -> '" + wanted + "' (" + scene + ").");
            }

            // Apply runs only when TUFX reports another profile, so steady polling does not
            // reapply it each second; while Apply keeps failing the warning repeats every pass.
            if (current != wanted)
            {
                if (!TufxBridge.Apply(wanted, scene))
                {
                    Log.Warn("Could not apply TUFX profile '" + wanted + "'.");
                    return;
                }
                Log.Detail("Applied '" + wanted + "' (was '" + current + "', scene " + scene + ").");
            }
        }

        void StopEffects()
        {
            screen.Detach();
            effectsOn = false;
        }

        void StopAll(string reason)
        {
            // stopped is set first so nothing queued afterwards re-enables the look; effects
            // detach before the profile is restored.
            stopped = true;
            StopEffects();
            Restore(reason);
        }

        /// <summary>
        /// IVA and Internal camera modes both map to the Internal scene; without a CameraManager
        /// the view is treated as flight.
        /// </summary>
        static string CurrentView()
        {
            CameraManager cm = CameraManager.Instance;
            if (cm == null)
            {
                return TufxBridge.SceneFlight;
            }

            switch (cm.currentCameraMode)
            {
                case CameraManager.CameraMode.IVA:
                case CameraManager.CameraMode.Internal:
                    return TufxBridge.SceneInternal;
                case CameraManager.CameraMode.Map:
                    return TufxBridge.SceneMap;
                default:
                    return TufxBridge.SceneFlight;
            }
        }

        /// <summary>
        /// Restores the profile TUFX itself configures for the view at restore time, not
        /// necessarily the one replaced. Example: switched from 'A' in flight, then restored in map
        /// view, the target is TUFX's map profile; only when that name is unknown does it fall back
        /// to originalProfile. applied is cleared before trying, so a failed restore is not
        /// retried.
        /// </summary>
        void Restore(string reason)
        {
            if (!applied)
            {
                return;
            }
            applied = false;

            try
            {
                string scene = CurrentView();
                string target = TufxBridge.ConfiguredProfileFor(scene);

                // HasProfile is false for null or empty names, so an unknown configured name also
                // falls back to originalProfile.
                if (!TufxBridge.HasProfile(target))
                {
                    target = originalProfile;
                }

                // Skips Apply when TUFX already runs the target, only logging.
                if (TufxBridge.CurrentProfileName == target)
                {
                    Log.Info("Restored TUFX profile '" + target + "' (" + reason + "; already active).");
                }
                else if (TufxBridge.Apply(target, scene))
                {
                    Log.Info("Restored TUFX profile '" + target + "' (" + reason + ").");
                }
                else
                {
                    Log.Warn("Could not restore TUFX profile '" + target + "' (" + reason
                        + "); TUFX will reapply it on the next scene load.");
                }
            }
            catch (System.Exception ex)
            {
                Log.Warn("Restore during '" + reason + "' failed: " + (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>
        /// The simulation profile for the current save, or null if none is usable.
        /// Precedence: the TUFX profile chosen in the saved game's parameters, then
        /// simProfile from Settings.cfg, then nothing (the switch is skipped).
        /// </summary>
        string ResolveSimProfile(SimFXOptions options)
        {
            // Null when the save uses the default entry, which goes straight to the Settings.cfg
            // profile.
            string chosen = options.ProfileOverride;
            if (chosen != null)
            {
                if (TufxBridge.HasProfile(chosen))
                {
                    return chosen;
                }

                // A missing per-save profile falls through to the Settings.cfg profile below.
                if (warnedMissingOverride != chosen)
                {
                    warnedMissingOverride = chosen;
                    Log.Warn("TUFX profile '" + chosen + "' chosen for this save was not found; using Settings.cfg default '"
                        + settings.SimProfile + "'.");
                }
            }

            // If that profile is missing too, null turns profile switching off and the warning is
            // logged once per controller.
            if (TufxBridge.HasProfile(settings.SimProfile))
            {
                return settings.SimProfile;
            }

            if (!warnedMissingDefault)
            {
                warnedMissingDefault = true;
                Log.Warn("TUFX profile '" + settings.SimProfile + "' not found (check GameData/KRASH-SimFX/Profiles and simProfile in Settings.cfg); inactive.");
            }

            return null;
        }

        /// <summary>
        /// Flight view is always wanted; map and IVA depend on the per-save options, and any other
        /// string is rejected.
        /// </summary>
        static bool IsSceneWanted(string scene, SimFXOptions options)
        {
            switch (scene)
            {
                case TufxBridge.SceneFlight:
                    return true;
                case TufxBridge.SceneMap:
                    return options.ApplyInMap;
                case TufxBridge.SceneInternal:
                    return options.ApplyInIVA;
                default:
                    return false;
            }
        }

    }
}
