using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Plays the game's flight scene for the tests: one body, vessels and parts, and the physics frame.
    /// </summary>
    static class Scene
    {
        public static CelestialBody Flight()
        {
            FlightGlobals.Bodies.Clear();
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ActiveVessel = null;
            Planetarium.UT = 0;
            var home = new CelestialBody { bodyName = "Home", Radius = 600000, gravParameter = 3.5316e12 };
            FlightGlobals.Bodies.Add(home);
            return home;
        }

        public static Vessel AddVessel(Orbit orbit, bool loaded)
        {
            var vessel = new GameObject("vessel").AddComponent<Vessel>();
            vessel.orbit = orbit;
            vessel.loaded = loaded;
            if (orbit != null) vessel.transform.position = orbit.getPositionAtUT(Planetarium.UT);
            FlightGlobals.Vessels.Add(vessel);
            return vessel;
        }

        public static Part AddPart(Vessel vessel, float mass, Vector3 offset, float radius)
        {
            var go = new GameObject("part") { layer = 15 };
            go.transform.SetParent(vessel.transform, false);
            go.transform.localPosition = offset;
            var part = go.AddComponent<Part>();
            part.vessel = vessel;
            part.mass = mass;
            go.AddComponent<Rigidbody>();
            if (radius > 0) go.AddComponent<SphereCollider>().radius = radius;
            return part;
        }

        public static void Frame(MonoBehaviour monitor)
        {
            Planetarium.UT += Time.fixedDeltaTime;
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v.orbit != null) v.transform.position = v.orbit.getPositionAtUT(Planetarium.UT);
            }
            monitor.gameObject.SendMessage("FixedUpdate");
            monitor.gameObject.SendMessage("Update");
            Physics.Simulate(Time.fixedDeltaTime);
            Time.EndFrame();
        }
    }
}
