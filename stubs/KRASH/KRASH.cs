// Small working replacement of the KRASH mod, written from what the mod's KrashBridge looks up:
// the simulation flag on the persistent object, and the API's start and termination events.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KRASH
{
    public class KRASHPersistent : MonoBehaviour
    {
        public bool shelterSimulationActive;
    }

    public static class KRASHShelter
    {
        public static KRASHPersistent persistent;

        // What KRASH's simulate button does: the flag is set and SimStartEvent fires.
        public static void StartSimulation(Vessel vessel, double cost)
        {
            if (persistent == null)
            {
                var holder = new GameObject("KRASHPersistent");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                persistent = holder.AddComponent<KRASHPersistent>();
            }
            persistent.shelterSimulationActive = true;
            APIManager.ApiInstance.SimStartEvent.Fire(vessel, cost);
        }

        // What KRASH's terminate button does: the flag is cleared and SimTerminationEvent fires.
        public static void TerminateSimulation(Vessel vessel, double cost)
        {
            if (persistent != null) persistent.shelterSimulationActive = false;
            APIManager.ApiInstance.SimTerminationEvent.Fire(vessel, cost);
        }
    }

    public class APIManager
    {
        public class SimEvent
        {
            private readonly List<Action<Vessel, double>> listeners = new List<Action<Vessel, double>>();

            public void Add(Action<Vessel, double> listener) { listeners.Add(listener); }
            public void Remove(Action<Vessel, double> listener) { listeners.Remove(listener); }

            public void Fire(Vessel vessel, double cost)
            {
                foreach (Action<Vessel, double> listener in listeners.ToArray()) listener(vessel, cost);
            }
        }

        private static APIManager instance;

        public static APIManager ApiInstance => instance ?? (instance = new APIManager());

        public SimEvent SimStartEvent = new SimEvent();
        public SimEvent SimTerminationEvent = new SimEvent();
    }
}
