using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Plays the game's flight scene for the tests: one body and the physics frame; the example adds vessels and parts.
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
