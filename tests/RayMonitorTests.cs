/*
 * Exercises the ray monitor through the save cycle and the frame loop. Strike builds one scheduled
 * strike from fixed Home orbits with a source inclined 90 degrees. Load and Save pass a scenario
 * node through OnLoad and OnSave, Saved reads back the strikes a save writes, and Reload sends a
 * node through its text form. The scene tests rebuild the one-body flight scene, add vessels and
 * parts through Program, and step Program.Frame until Planetarium.UT passes a strike's end, then
 * check what survived. Private beam lists are read by reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BDArmory.Modules;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RayMonitorTests
    {
        static RayLog Strike(double strikeTime, double endTime) => new RayLog
        {
            strikeTime = strikeTime,
            endTime = endTime,
            targetOrbitSemiMajorAxis = 700000,
            targetOrbitBodyname = "Home",
            sourceOrbitInclination = 90,
            sourceOrbitSemiMajorAxis = 2000000,
            sourceOrbitBodyname = "Home",
            sourceDps = 1600
        };

        static RayMonitor Load(ConfigNode scenario)
        {
            var monitor = new GameObject().AddComponent<RayMonitor>();
            monitor.OnLoad(scenario);
            return monitor;
        }

        static ConfigNode Save(RayMonitor monitor)
        {
            var scenario = new ConfigNode("SCENARIO");
            monitor.OnSave(scenario);
            return scenario;
        }

        /// <summary>
        /// Strikes are written as SolarRay_List nodes nested inside a SolarRay_List node of the
        /// scenario.
        /// </summary>
        static List<RayLog> Saved(RayMonitor monitor) =>
            RayMonitor.ImportRayNodeList(Save(monitor).GetNode("SolarRay_List").GetNodes("SolarRay_List"));

        // Through the save file's text, as the game writes and reads it.
        static ConfigNode Reload(ConfigNode node)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, node.ToString());
            // Load wraps everything it reads in a root node, so the written node is fetched back
            // by its own name.
            return ConfigNode.Load(path).GetNode(node.name);
        }

        [Fact]
        public void StrikesKeepEveryFieldAcrossSaveAndLoad()
        {
            var strike = new RayLog { Landed = true, targetOrbitBodyname = "Home", sourceOrbitBodyname = "Sun" };
            PropertyInfo[] numbers = typeof(RayLog).GetProperties().Where(p => p.PropertyType == typeof(double)).ToArray();
            // Each double gets its own value, 1.1, 2.2, 3.3 and so on, so two fields swapped on
            // the way would fail the comparison.
            for (int i = 0; i < numbers.Length; i++) numbers[i].SetValue(strike, 1.1 * (i + 1));

            // The monitor starts from a scenario that already went through a save and a text
            // reload while still empty.
            var monitor = Load(Reload(Save(Load(new ConfigNode("SCENARIO")))));
            monitor.SaveRayLogNode(strike);
            // The strike passes through two more saves and text reloads, with a load in between,
            // before it is read back.
            RayLog back = RayMonitor.ImportRayNodeList(Reload(Save(Load(Reload(Save(monitor))))).GetNode("SolarRay_List").GetNodes("SolarRay_List")).Single();

            foreach (PropertyInfo p in typeof(RayLog).GetProperties()) Assert.Equal(p.GetValue(strike), p.GetValue(back));
        }

        [Fact]
        public void SchedulingUpdatesTheStrikeAtTheSameTimeAndIgnoresTimeZero()
        {
            var monitor = Load(new ConfigNode("SCENARIO"));
            monitor.SaveRayLogNode(Strike(10, 11));
            monitor.SaveRayLogNode(Strike(20, 21));
            // This has the same strike time, 10, so the stored end becomes 15 instead of a third
            // strike being added.
            monitor.SaveRayLogNode(Strike(10, 15));
            // A strike time of 0 leaves nothing stored.
            monitor.SaveRayLogNode(Strike(0, 5));

            Assert.Equal(new[] { (10.0, 15.0), (20.0, 21.0) }, Saved(monitor).Select(l => (l.strikeTime, l.endTime)));
        }

        [Fact]
        public void AStrikeOnAVesselDamagesItsPartsAndEndsWithTheUnloadedWreck()
        {
            CelestialBody home = Scene.Flight();
            Vessel ship = Program.AddVessel("ship", new Orbit(0, 0, 700000, 0, 0, 0, 0, home), true);
            // A mean anomaly of -0.0007 rad puts it about 700000 × 0.0007 = 490 m behind the ship
            // on the same circle, and it is not loaded.
            Vessel wreck = Program.AddVessel("wreck", new Orbit(0, 0, 700000, 0, 0, -0.0007, 0, home), false);
            FlightGlobals.ActiveVessel = ship;
            // The beam comes in along -x: the ray meets the heavy part, the wider sphere meets the light one first.
            Part heavy = Program.AddPart(ship, "heavy", 5, Vector3.zero, 1.5f);
            // It sits 10 along x and 3 off the line through the heavy part.
            Part light = Program.AddPart(ship, "light", 0.5f, new Vector3(10, 3, 0), 1);
            TimeWarp.SetRate(3, true, false);
            var monitor = Load(new ConfigNode("SCENARIO"));
            monitor.SaveRayLogNode(Strike(0.01, 0.1));

            Program.Frame(monitor, null);
            // The strike brings the warp from index 3 down to 0.
            Assert.Equal(0, TimeWarp.CurrentRateIndex);
            // Unity's bool conversion gives false for a destroyed object, and these asserts depend
            // on that.
            Assert.True(heavy);
            // 1600 × 0.02 × 5 / 723 ≈ 0.2213: the source dps over one 0.02 s step, scaled by the
            // part's mass of 5.
            Assert.Equal(1600 * 0.02 * 5 / 723.0, heavy.temperature, 1e-6);
            // The push points the way the beam travels.
            Assert.True(heavy.force.x < 0);
            Assert.False(light);
            // The unloaded wreck survives the first frame.
            Assert.True(wreck);

            while (Planetarium.UT < 0.1) Program.Frame(monitor, null);
            Assert.False(heavy);
            Assert.False(wreck);
            Assert.True(ship);
            Assert.Equal(new[] { ship }, FlightGlobals.Vessels);
            // A finished strike no longer appears in the save.
            Assert.Empty(Saved(monitor));
        }

        [Fact]
        public void TheWideSphereStrikesANarrowPartThatTheRayPassesBeside()
        {
            CelestialBody home = Scene.Flight();
            Vessel ship = Program.AddVessel("ship", new Orbit(0, 0, 700000, 0, 0, 0, 0, home), true);
            FlightGlobals.ActiveVessel = ship;
            Part light = Program.AddPart(ship, "light", 0.5f, new Vector3(10, 3, 0), 1);
            var monitor = Load(new ConfigNode("SCENARIO"));
            monitor.SaveRayLogNode(Strike(0.01, 0.1));

            Program.Frame(monitor, null);
            Assert.False(light);
        }

        [Fact]
        public void AStrikeThatEndsBeforeALaterOneLeavesNoBeamBehind()
        {
            Scene.Flight();
            var monitor = Load(new ConfigNode("SCENARIO"));
            monitor.SaveRayLogNode(Strike(0.01, 0.05));
            monitor.SaveRayLogNode(Strike(0.02, 0.1));
            // Copied with ToList, so entries the monitor later removes from its own list are still
            // checked.
            var beams = ((List<GameObject>)typeof(RayMonitor).GetField("RayObject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor)).ToList();

            while (Planetarium.UT < 0.15) Program.Frame(monitor, null);
            // Each beam must be either destroyed or inactive.
            Assert.All(beams, b => Assert.False(b && b.activeSelf));
        }

        [Fact]
        public void MapBeamsShowOnlyInMapViewAndTheTrackingStation()
        {
            Scene.Flight();
            var monitor = Load(new ConfigNode("SCENARIO"));
            monitor.SaveRayLogNode(Strike(100, 101));
            Program.Frame(monitor, null);
            // A single map beam already exists for the one strike, although it is not due until UT
            // 100.
            var map = ((List<GameObject>)typeof(RayMonitor).GetField("MapObject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor)).Single();
            Assert.False(map.activeSelf);
            Assert.Equal(10, map.GetComponentInChildren<MeshRenderer>().gameObject.layer);

            MapView.MapIsEnabled = true;
            // Update runs through SendMessage, the same way the engine calls it.
            monitor.gameObject.SendMessage("Update");
            Assert.True(map.activeSelf);
            MapView.MapIsEnabled = false;
            HighLogic.LoadedScene = GameScenes.TRACKSTATION;
            monitor.gameObject.SendMessage("Update");
            Assert.True(map.activeSelf);
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            monitor.gameObject.SendMessage("Update");
            Assert.False(map.activeSelf);
        }
    }
}
