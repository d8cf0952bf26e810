// The example plays the game's part and no more: it loads the RayMonitor scenario from the save named on
// the command line, flies the flight scene (the funnel pod, then the scheduled strikes), saves the
// scenario again, and then opens the weapon group window in the editor.
using System;
using System.Linq;
using System.Reflection;
using BDArmory.Modules;
using KSP.UI.Screens;
using LORVEVEX;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        static RayMonitor monitor;
        static WeaponGroupWindow window;

        public static void Main(string[] args)
        {
            ConfigNode scenario = ConfigNode.Load(args[0]).GetNode("SCENARIO");

            // The game adds a scenario module in each scene that its KSPScenario attribute lists.
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            if (typeof(RayMonitor).GetCustomAttribute<KSPScenario>().scenes.Contains(HighLogic.LoadedScene))
            {
                monitor = new GameObject("RayMonitor").AddComponent<RayMonitor>();
            }
            monitor.OnLoad(scenario);
            Save("as loaded");

            Flight(scenario);
            Save("after the flight");

            Editor();
        }

        static void Save(string when)
        {
            var saved = new ConfigNode("SCENARIO");
            monitor.OnSave(saved);
            Console.WriteLine("Scenario saved " + when + ":\n" + saved);
        }

        static void Flight(ConfigNode scenario)
        {
            var home = new CelestialBody { bodyName = "Home", Radius = 600000, gravParameter = 3.5316e12 };
            FlightGlobals.Bodies.Add(home);
            Vessel ship = AddVessel("Ship", new Orbit(0, 0, 700000, 0, 0, 0, 0, home), true);
            Vessel wreck = AddVessel("Wreck", new Orbit(0, 0, 700000, 0, 0, -0.0007, 0, home), false);
            FlightGlobals.ActiveVessel = ship;
            Part heavy = AddPart(ship, "Heavy tank", 5, new Vector3(0, 0, 0), 1.5f);
            Part light = AddPart(ship, "Light probe", 0.5f, new Vector3(10, 3, 0), 1);
            Part pod = AddPart(ship, "Funnel pod", 0.8f, new Vector3(0, 0, 30), 0);
            pod.rb.angularVelocity = new Vector3(0, 2, 0);

            var weapon = pod.gameObject.AddComponent<ModuleWeapon>();
            var funnel = pod.gameObject.AddComponent<FunnelMover>();
            Transform movingBase = AddChild(pod.transform, "MovingBase");
            AddChild(movingBase, "RotatingBase");
            KSPParticleEmitter emitter = AddChild(movingBase, "EngineEMI").gameObject.AddComponent<KSPParticleEmitter>();
            weapon.OnStart(StartState.Flying);
            funnel.OnStart(StartState.Flying);

            foreach (string state in new[] { "on", "off" })
            {
                weapon.Events["Toggle"].Invoke();
                Console.WriteLine("Weapon toggled " + state + ": " + weapon.weaponState);
                for (int frame = 1; frame <= 260; frame++)
                {
                    Frame(monitor, funnel);
                    if (frame % 50 == 0 || frame == 1)
                    {
                        Console.WriteLine($"  frame {frame}: MovingBase height {movingBase.localPosition.y:F1} m, emitters emit: {emitter.emit}");
                    }
                }
            }
            funnel.Events["ActiveMode"].Invoke();
            Console.WriteLine("ActiveMode event: active mode " + funnel.IsActiveMode + ", PassiveMode shown " + funnel.Events["PassiveMode"].guiActive);
            funnel.Events["PassiveMode"].Invoke();
            Console.WriteLine("PassiveMode event: active mode " + funnel.IsActiveMode + ", ActiveMode shown " + funnel.Events["ActiveMode"].guiActive);
            funnel.Actions["ActionActivate"].Invoke(new KSPActionParam());
            Console.WriteLine("Toggle Funnel Mode action: active mode " + funnel.IsActiveMode);

            TimeWarp.SetRate(3, true, false);
            double end = RayMonitor.ImportRayNodeList(scenario.GetNode("SolarRay_List").GetNodes("SolarRay_List")).Max(r => r.endTime);
            while (Planetarium.GetUniversalTime() < end)
            {
                Console.WriteLine($"Frame at UT {Planetarium.GetUniversalTime() + Time.fixedDeltaTime:F2}:");
                Frame(monitor, funnel);
            }
            Console.WriteLine($"After the strikes, UT {Planetarium.GetUniversalTime():F2}, time warp rate {TimeWarp.CurrentRateIndex}:");
            foreach (Part p in new[] { heavy, light, pod })
            {
                Console.WriteLine($"  {p.name}: {(p ? "intact" : "destroyed")}, damage {p.temperature:F2}, pushed {p.force}");
            }
            foreach (Vessel v in new[] { ship, wreck })
            {
                Console.WriteLine($"  {v.name}: {(v ? "flying" : "destroyed")}, in the vessel list: {FlightGlobals.Vessels.Contains(v)}");
            }
        }

        // One physics frame, in the order the game runs it.
        public static void Frame(RayMonitor monitor, FunnelMover funnel)
        {
            Planetarium.UT += Time.fixedDeltaTime;
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v.orbit != null) v.transform.position = v.orbit.getPositionAtUT(Planetarium.UT);
            }
            monitor.gameObject.SendMessage("FixedUpdate");
            if (funnel) funnel.OnFixedUpdate();
            monitor.gameObject.SendMessage("Update");
            Physics.Simulate(Time.fixedDeltaTime);
            Time.EndFrame();
        }

        public static Vessel AddVessel(string name, Orbit orbit, bool loaded)
        {
            var vessel = new GameObject(name).AddComponent<Vessel>();
            vessel.orbit = orbit;
            vessel.loaded = loaded;
            if (orbit != null) vessel.transform.position = orbit.getPositionAtUT(Planetarium.UT);
            FlightGlobals.Vessels.Add(vessel);
            return vessel;
        }

        public static Part AddPart(Vessel vessel, string name, float mass, Vector3 offset, float radius)
        {
            var go = new GameObject(name) { layer = 15 };
            go.transform.SetParent(vessel.transform, false);
            go.transform.localPosition = offset;
            var part = go.AddComponent<Part>();
            part.vessel = vessel;
            part.mass = mass;
            go.AddComponent<Rigidbody>();
            if (radius > 0) go.AddComponent<SphereCollider>().radius = radius;
            return part;
        }

        static Transform AddChild(Transform parent, string name)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            return child;
        }

        static void Editor()
        {
            HighLogic.LoadedScene = GameScenes.EDITOR;
            EditorLogic editor = EditorLogic.fetch = new EditorLogic();
            // The game starts each addon whose KSPAddon attribute names the scene.
            if (typeof(WeaponGroupWindow).GetCustomAttribute<KSPAddon>().startup == KSPAddon.Startup.EditorAny)
            {
                window = new GameObject("WeaponGroupWindow").AddComponent<WeaponGroupWindow>();
            }
            WeaponGroupWindow.OnActionGroupEditorOpened.Add(() => Console.WriteLine("  OnActionGroupEditorOpened fired"));
            WeaponGroupWindow.OnActionGroupEditorClosed.Add(() => Console.WriteLine("  OnActionGroupEditorClosed fired"));

            var weapon = new GameObject("Funnel pod").AddComponent<Part>().gameObject.AddComponent<ModuleWeapon>();
            weapon.shortName = weapon.WeaponName = "Funnel";
            weapon.Events["ShowGroupEditor"].Invoke();
            // The engine starts a behaviour before its first frame once it is enabled.
            window.gameObject.SendMessage("Start");
            Input.mousePosition = new Vector3(Screen.width - 200, Screen.height - 150, 0);
            EditorFrame();
            Console.WriteLine("Window open, cursor over it: editor locks [" + string.Join(", ", editor.locks) + "]");
            GUILayout.typedText = "Group A";
            EditorFrame();
            Console.WriteLine($"Typed \"Group A\": WeaponName {weapon.WeaponName}, shortName {weapon.shortName}");
            GUILayout.clickedButton = "Save";
            EditorFrame();
            Console.WriteLine($"Saved: WeaponName {weapon.WeaponName}, shortName {weapon.shortName}, window open {window.enabled}, editor locks [{string.Join(", ", editor.locks)}]");

            Console.WriteLine("Editor switched to the action groups screen and back:");
            editor.editorScreen = EditorScreen.Actions;
            EditorFrame();
            editor.editorScreen = EditorScreen.Parts;
            EditorFrame();
        }

        static void EditorFrame()
        {
            window.gameObject.SendMessage("OnGUI");
            Time.EndFrame();
        }
    }
}
