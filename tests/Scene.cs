using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Plays the game's flight scene for the tests: one body; the example adds vessels and parts and runs the frame.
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
    }
}
