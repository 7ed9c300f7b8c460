/*
 * EnsureInitialized resolves every type, field, property and method up front and sets available
 * only after the last lookup succeeds. Once Available is true, IsSimulationActive, Subscribe and
 * Unsubscribe can use the cached members without null checks. Any member that Require finds
 * missing throws MissingMemberException, and the catch turns it into UnavailableReason. Subscribe
 * and Unsubscribe reach SimEvent Add/Remove on whatever instance ApiInstance returns at the moment
 * of the call.
 */
using System;
using System.Reflection;

namespace KrashSimFX
{
    // Discovers KRASH and reads its static API: the persistent save object, its
    // shelterSimulationActive flag and the SimStartEvent / SimTerminationEvent events. Everything
    // is resolved once through reflection so this mod compiles without a KRASH reference and
    // reports an incompatible KRASH instead of failing.
    //
    // Events are only used when APIManager.ApiInstance keeps returning the same object;
    // EventsUsable checks this by comparing two consecutive ApiInstance reads.
    internal static class KrashBridge
    {
        private const string AssemblyName = "KRASH";

        private static bool initialized;
        /// <summary>
        /// Becomes true only at the very end of a fully successful lookup, so a partial resolution
        /// never counts as available.
        /// </summary>
        private static bool available;

        private static FieldInfo persistentField;
        private static FieldInfo simActiveField;
        private static PropertyInfo apiInstanceProp;
        private static FieldInfo simStartEventField;
        private static FieldInfo simTerminationEventField;
        private static MethodInfo simEventAdd;
        private static MethodInfo simEventRemove;

        /// <summary>
        /// Null while KRASH is available; set only on the two failure paths of EnsureInitialized.
        /// </summary>
        internal static string UnavailableReason { get; private set; }

        internal static bool Available
        {
            get { EnsureInitialized(); return available; }
        }

        private static void EnsureInitialized()
        {
            if (initialized) return;
            // Set before the lookups, so a failed or throwing lookup is never retried and
            // Available stays false for the session.
            initialized = true;

            try
            {
                var assembly = ReflectionUtil.FindLoadedAssembly(AssemblyName);
                if (assembly == null)
                {
                    UnavailableReason = "KRASH is not installed";
                    return;
                }

                var shelterType = ReflectionUtil.Require(
                    assembly.GetType("KRASH.KRASHShelter"), "KRASH.KRASHShelter");
                var persistentType = ReflectionUtil.Require(
                    assembly.GetType("KRASH.KRASHPersistent"), "KRASH.KRASHPersistent");
                var apiType = ReflectionUtil.Require(
                    assembly.GetType("KRASH.APIManager"), "KRASH.APIManager");
                // The "+" is reflection's separator for a nested type, here SimEvent declared
                // inside APIManager.
                var simEventType = ReflectionUtil.Require(
                    assembly.GetType("KRASH.APIManager+SimEvent"), "KRASH.APIManager.SimEvent");

                persistentField = ReflectionUtil.Require(
                    shelterType.GetField("persistent", ReflectionUtil.AnyStatic), "KRASHShelter.persistent");
                simActiveField = ReflectionUtil.Require(
                    persistentType.GetField("shelterSimulationActive", ReflectionUtil.AnyInstance),
                    "KRASHPersistent.shelterSimulationActive");
                // The unchecked (bool) cast in IsSimulationActive relies on this type check.
                if (simActiveField.FieldType != typeof(bool))
                    throw new MissingMemberException("KRASHPersistent.shelterSimulationActive is not a bool");

                apiInstanceProp = ReflectionUtil.Require(
                    apiType.GetProperty("ApiInstance", ReflectionUtil.AnyStatic), "APIManager.ApiInstance");
                simStartEventField = ReflectionUtil.Require(
                    apiType.GetField("SimStartEvent", ReflectionUtil.AnyInstance), "APIManager.SimStartEvent");
                simTerminationEventField = ReflectionUtil.Require(
                    apiType.GetField("SimTerminationEvent", ReflectionUtil.AnyInstance),
                    "APIManager.SimTerminationEvent");

                // Add and Remove are matched by this exact parameter type; if the only overload
                // takes a different delegate type, the lookup fails and the API counts as
                // incompatible.
                var actionType = typeof(Action<Vessel, double>);
                simEventAdd = ReflectionUtil.Require(
                    simEventType.GetMethod("Add", ReflectionUtil.AnyInstance, null, new[] { actionType }, null),
                    "SimEvent.Add");
                simEventRemove = ReflectionUtil.Require(
                    simEventType.GetMethod("Remove", ReflectionUtil.AnyInstance, null, new[] { actionType }, null),
                    "SimEvent.Remove");

                available = true;
                Log.Info($"KRASH {assembly.GetName().Version} detected.");
            }
            catch (Exception e)
            {
                // For a MissingMemberException thrown by Require, e.Message is the description
                // passed to it, e.g. "SimEvent.Add".
                UnavailableReason = "KRASH found but its API is not compatible (" + e.Message + ")";
            }
        }

        // True while KRASH's shelterSimulationActive flag is set. Reads the state directly, so it
        // is always fresh.
        internal static bool IsSimulationActive()
        {
            if (!Available) return false;
            // The persistent field is static, so there is no target instance.
            object persistent = persistentField.GetValue(null);
            // Returns false both for a null save object and for a destroyed Unity object that
            // still compares equal to null.
            if (ReflectionUtil.IsNullOrDestroyed(persistent)) return false;
            return (bool)simActiveField.GetValue(persistent);
        }

        // True when KRASH's API events can be delivered through APIManager instances:
        // ApiInstance must keep returning the same object.
        internal static bool EventsUsable
        {
            get
            {
                if (eventsUsable == null)
                {
                    // Written as false before the probe, so a throwing getter still caches false
                    // and the probe never runs again.
                    eventsUsable = false;
                    if (Available)
                    {
                        try
                        {
                            object first = apiInstanceProp.GetValue(null, null);
                            object second = apiInstanceProp.GetValue(null, null);
                            // Invoke re-reads ApiInstance on every call, so if the two reads
                            // return different objects, a listener added through one read sits on
                            // an instance that later reads do not return.
                            eventsUsable = first != null && ReferenceEquals(first, second);
                        }
                        catch (Exception e)
                        {
                            // PropertyInfo.GetValue wraps exceptions from the getter in
                            // TargetInvocationException, so the inner message is the useful one.
                            Log.Warn("Could not read KRASH APIManager.ApiInstance: " + (e.InnerException ?? e).Message);
                        }
                    }

                    // Also runs after a failed probe, so a warning and this info line can both
                    // appear.
                    if (eventsUsable == false && Available)
                        Log.Info("KRASH API events are not deliverable in this KRASH version "
                            + "(APIManager singleton is recreated on every access); using state polling instead.");
                }
                return eventsUsable.Value;
            }
        }

        /// <summary>
        /// Null means the probe has not run yet; after the first read of EventsUsable it always
        /// holds a value.
        /// </summary>
        private static bool? eventsUsable;

        // Subscribes to KRASH's sim start/termination events. Returns false when the events are
        // not usable in this KRASH version or a subscription failed.
        internal static bool Subscribe(Action<Vessel, double> onStart, Action<Vessel, double> onTermination)
        {
            if (!EventsUsable) return false;
            // Both subscriptions are attempted before the results are combined, so a false return
            // can mean one listener was added and the other was not.
            bool started = Invoke(simStartEventField, simEventAdd, onStart);
            bool terminated = Invoke(simTerminationEventField, simEventAdd, onTermination);
            return started && terminated;
        }

        internal static void Unsubscribe(Action<Vessel, double> onStart, Action<Vessel, double> onTermination)
        {
            // Returns without doing anything under the same condition in which Subscribe returns
            // false without adding anything.
            if (!EventsUsable) return;
            Invoke(simStartEventField, simEventRemove, onStart);
            Invoke(simTerminationEventField, simEventRemove, onTermination);
        }

        /// <summary>
        /// Fetches ApiInstance fresh on every call. It returns false for a null listener, a null
        /// API object, a null event field value or any exception, and true only after Add or Remove
        /// has run.
        /// </summary>
        private static bool Invoke(FieldInfo eventField, MethodInfo method, Action<Vessel, double> listener)
        {
            if (!Available || listener == null) return false;
            try
            {
                object api = apiInstanceProp.GetValue(null, null);
                object simEvent = api == null ? null : eventField.GetValue(api);
                if (simEvent == null) return false;
                method.Invoke(simEvent, new object[] { listener });
                return true;
            }
            catch (Exception e)
            {
                // The inner exception is used because MethodInfo.Invoke wraps exceptions thrown by
                // Add or Remove.
                Log.Warn("KRASH " + eventField.Name + "." + method.Name + " failed: " + (e.InnerException ?? e).Message);
                return false;
            }
        }
    }
}
