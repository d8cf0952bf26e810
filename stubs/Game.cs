// Stand-in for the space-flight game that loads this plug-in, which can't be had here: its save format,
// bodies, orbits, vessels, parts and modules, the editor and the scene globals, with only the members
// that the plug-in calls. Members marked (host) let the example and the tests play the game's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero => new Vector3d(0, 0, 0);
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized => Normalize(this);

    public static Vector3d Normalize(Vector3d v) => v.magnitude > 1e-15 ? v / v.magnitude : zero;

    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator +(Vector3 a, Vector3d b) => (Vector3d)a + b;
    public static Vector3d operator +(Vector3d a, Vector3 b) => a + (Vector3d)b;
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3 a, Vector3d b) => (Vector3d)a - b;
    public static Vector3d operator -(Vector3d a, Vector3 b) => a - (Vector3d)b;
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(Vector3d a, float d) => a * (double)d;
    public static Vector3d operator *(double d, Vector3d a) => a * d;
    public static Vector3d operator *(float d, Vector3d a) => a * (double)d;
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public override string ToString() => FormattableString.Invariant($"[{x:F3}, {y:F3}, {z:F3}]");
}

public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public void AddValue(string name, object value) =>
        values.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, CultureInfo.InvariantCulture)));

    public string GetValue(string name) => values.FirstOrDefault(v => v.Key == name).Value;

    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    public ConfigNode GetNode(string name) => nodes.FirstOrDefault(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();
    public bool HasNode(string name) => GetNode(name) != null;

    // Reads `name = value` lines and `NAME { ... }` blocks, `//` comments left out, into a root node.
    public static ConfigNode Load(string path)
    {
        var open = new Stack<ConfigNode>();
        open.Push(new ConfigNode("root"));
        string pending = "";
        foreach (string line in File.ReadAllLines(path))
        {
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            foreach (string piece in Regex.Split(comment < 0 ? line : line.Substring(0, comment), "([{}])"))
            {
                string token = piece.Trim();
                int equals = token.IndexOf('=');
                if (token == "{") open.Push(open.Peek().AddNode(pending));
                else if (token == "}") open.Pop();
                else if (equals >= 0) open.Peek().AddValue(token.Substring(0, equals).Trim(), token.Substring(equals + 1).Trim());
                else if (token != "") pending = token;
            }
        }
        return open.Last();
    }

    public override string ToString() => Write("");

    string Write(string indent)
    {
        var text = new StringBuilder().Append(indent + name + "\n" + indent + "{\n");
        foreach (var v in values) text.Append(indent + "\t" + v.Key + " = " + v.Value + "\n");
        foreach (ConfigNode n in nodes) text.Append(n.Write(indent + "\t"));
        return text.Append(indent + "}\n").ToString();
    }
}

public static class ResourceUtilities
{
    public static T LoadNodeProperties<T>(ConfigNode node) where T : new()
    {
        var result = new T();
        foreach (PropertyInfo p in typeof(T).GetProperties())
        {
            string value = node.GetValue(p.Name);
            if (value != null) p.SetValue(result, Convert.ChangeType(value, p.PropertyType, CultureInfo.InvariantCulture));
        }
        return result;
    }
}

public class CelestialFrame
{
    public Vector3d X = new Vector3d(1, 0, 0), Y = new Vector3d(0, 1, 0), Z = new Vector3d(0, 0, 1);
}

public class CelestialBody
{
    public string bodyName;
    public Vector3d position;
    public double Radius, gravParameter;
    public CelestialFrame BodyFrame = new CelestialFrame();
}

public class Orbit
{
    readonly double inclination, eccentricity, semiMajorAxis, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch;
    readonly CelestialBody body;

    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc;
        eccentricity = e;
        semiMajorAxis = sma;
        LAN = lan;
        argumentOfPeriapsis = argPe;
        meanAnomalyAtEpoch = mEp;
        epoch = t;
        this.body = body;
    }

    // The elliptic Kepler position about the body; angles in degrees, the mean anomaly in radians.
    public Vector3d getPositionAtUT(double UT)
    {
        double a = semiMajorAxis, e = eccentricity;
        double M = meanAnomalyAtEpoch + Math.Sqrt(body.gravParameter / (a * a * a)) * (UT - epoch), E = M;
        for (int i = 0; i < 30; i++) E -= (E - e * Math.Sin(E) - M) / (1 - e * Math.Cos(E));
        double px = a * (Math.Cos(E) - e), py = a * Math.Sqrt(1 - e * e) * Math.Sin(E);
        double w = argumentOfPeriapsis * Math.PI / 180, inc = inclination * Math.PI / 180, O = LAN * Math.PI / 180;
        double x1 = px * Math.Cos(w) - py * Math.Sin(w), y1 = px * Math.Sin(w) + py * Math.Cos(w);
        double y2 = y1 * Math.Cos(inc), z2 = y1 * Math.Sin(inc);
        return body.position + new Vector3d(x1 * Math.Cos(O) - y2 * Math.Sin(O), x1 * Math.Sin(O) + y2 * Math.Cos(O), z2);
    }
}

public static class LatLon
{
    public static Vector3d GetWorldSurfacePosition(CelestialFrame frame, Vector3d bodyPosition, double radius, double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        return bodyPosition + (frame.X * (Math.Cos(la) * Math.Cos(lo)) + frame.Y * (Math.Cos(la) * Math.Sin(lo)) + frame.Z * Math.Sin(la)) * (radius + alt);
    }
}

public static class Planetarium
{
    public static double UT; // (host) the clock

    public static double GetUniversalTime() => UT;
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>(); // (host)
    public static List<Vessel> Vessels = new List<Vessel>(); // (host)
    public static Vessel ActiveVessel;

    public static CelestialBody GetBodyByName(string name) => Bodies.Find(b => b.bodyName == name);

    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        Vector3d g = Vector3d.zero;
        foreach (CelestialBody b in Bodies)
        {
            Vector3d r = pos - b.position;
            g = g - r * (b.gravParameter / Math.Pow(r.magnitude, 3));
        }
        return g;
    }
}

public interface ITargetable
{
    Vessel GetVessel();
}

public class Vessel : MonoBehaviour, ITargetable
{
    public Orbit orbit;
    public bool loaded;
    public Vector3d srf_velocity;
    public ITargetable targetObject;

    public Vessel GetVessel() => this;

    public Vector3d GetSrfVelocity() => srf_velocity;

    public void Die() => Destroy(gameObject);
}

public class Part : MonoBehaviour
{
    public enum PhysicalSignificance { FULL_PHYSICS }

    public Vessel vessel;
    public float mass;
    public double temperature;
    public PhysicalSignificance physicalSignificance;
    public Vector3d force; // (host) the forces added, summed

    public Rigidbody rb => GetComponent<Rigidbody>();
    public Rigidbody Rigidbody => rb;

    /// <summary>
    /// The force only accumulates in this field and never reaches the rigidbody, unlike the game,
    /// where adding force pushes the part's body.
    /// </summary>
    public void AddForce(Vector3d f) => force = force + f;

    /// <summary>
    /// This only logs and destroys the part's object, while the game's explode also plays an
    /// explosion effect.
    /// </summary>
    public void explode()
    {
        Debug.Log("[Part] " + name + " explodes");
        Die();
    }

    public void Die() => Destroy(gameObject);

    public static Part FromGO(GameObject go) => go.GetComponentUpwards<Part>();

    public Transform FindModelTransform(string name) => FindModelTransforms(name).FirstOrDefault();
    /// <summary>
    /// Searches every descendant of the part's transform, whereas the game searches only under the
    /// part's model transform.
    /// </summary>
    public Transform[] FindModelTransforms(string name) => transform.SelfAndDescendants().Skip(1).Where(t => t.name == name).ToArray();

    public T FindModuleImplementing<T>() => GetComponent<T>();
}

public class BaseEvent
{
    readonly Action invoke;
    public bool guiActive;

    public BaseEvent(Action invoke)
    {
        this.invoke = invoke;
    }

    public void Invoke() => invoke();
}

public class BaseAction
{
    readonly Action<KSPActionParam> invoke;

    public BaseAction(Action<KSPActionParam> invoke)
    {
        this.invoke = invoke;
    }

    public void Invoke(KSPActionParam param) => invoke(param);
}

public class PartModule : MonoBehaviour
{
    const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    Dictionary<string, BaseEvent> events;
    Dictionary<string, BaseAction> actions;

    public Part part => GetComponent<Part>();
    public Vessel vessel => part.vessel;

    /// <summary>
    /// Only guiActive is carried over from the attribute. guiName, active and guiActiveEditor are
    /// ignored here, while the game's events honour them.
    /// </summary>
    public Dictionary<string, BaseEvent> Events => events ?? (events = GetType().GetMethods(Methods)
        .Select(m => (method: m, attribute: m.GetCustomAttribute<KSPEvent>())).Where(e => e.attribute != null)
        .ToDictionary(e => e.attribute.name ?? e.method.Name, e => new BaseEvent(() => e.method.Invoke(this, null)) { guiActive = e.attribute.guiActive }));

    public Dictionary<string, BaseAction> Actions => actions ?? (actions = GetType().GetMethods(Methods)
        .Where(m => m.IsDefined(typeof(KSPAction)))
        .ToDictionary(m => m.Name, m => new BaseAction(p => m.Invoke(this, new object[] { p }))));

    public virtual void OnStart(StartState state) { }
    public virtual void OnFixedUpdate() { }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public class KerbalEVA : PartModule { }

public class KSPParticleEmitter : MonoBehaviour
{
    public bool emit;
}

public class DestructibleBuilding : MonoBehaviour
{
    public bool demolished; // (host)

    /// <summary>
    /// Only sets the flag, whereas the game also collapses the building's model.
    /// </summary>
    public void Demolish() => demolished = true;
}

public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName;
}

public class KSPEvent : Attribute
{
    public bool guiActive, guiActiveEditor, active;
    public string name, guiName;
}

public class KSPAction : Attribute
{
    /// <summary>
    /// Both arguments are dropped, unlike the game's attribute, which keeps the label and the
    /// default action group.
    /// </summary>
    public KSPAction(string guiName, KSPActionGroup actionGroup) { }
}

public class UI_FloatRange : Attribute
{
    public float minValue, maxValue, stepIncrement;
    public UI_Scene scene;
}

public class UI_Toggle : Attribute
{
    public string enabledText, disabledText;
}

public class KSPScenario : Attribute
{
    public readonly GameScenes[] scenes;

    public KSPScenario(ScenarioCreationOptions options, params GameScenes[] scenes)
    {
        this.scenes = scenes;
    }
}

public class KSPAddon : Attribute
{
    public enum Startup { EditorAny }

    public readonly Startup startup;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
    }
}

public enum UI_Scene { All }
public enum KSPActionGroup { None }
public class KSPActionParam { }
public enum StartState { Flying }
public enum ScenarioCreationOptions { AddToAllGames }
public enum GameScenes { SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

public static class TimeWarp
{
    public static int CurrentRateIndex;
    public static float fixedDeltaTime => Time.fixedDeltaTime;

    /// <summary>
    /// Only stores the index and ignores instant and postScreenMessage, whereas the game ramps the
    /// rate unless instant is set and can show an on-screen message.
    /// </summary>
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage) => CurrentRateIndex = rateIndex;
}

public static class FloatingOrigin
{
    public static Vector3d Offset, OffsetNonKrakensbane;
}

public static class Krakensbane
{
    public static Vector3d FrameVelocity; // (host)

    public static Vector3d GetFrameVelocity() => FrameVelocity;
}

public static class MapView
{
    public static bool MapIsEnabled;
    public static GameObject MapCamera = new GameObject("MapCamera");
}

public static class HighLogic
{
    public static GameScenes LoadedScene;
}

public static class ScaledSpace
{
    public static double ScaleFactor = 6000;

    public static Vector3d LocalToScaledSpace(Vector3d v) => v / ScaleFactor;
}

public class GameDatabase
{
    public static GameDatabase Instance = new GameDatabase();
    static string GameData => Path.Combine(AppContext.BaseDirectory, "GameData");

    // A model file loads as an inactive object holding a MeshRenderer.
    public GameObject GetModel(string url)
    {
        // Nothing is read from the file. The game builds the model's meshes and child transforms,
        // while here an existing file gives a bare object and a missing one gives null.
        if (!File.Exists(Path.Combine(GameData, url + ".mu"))) return null;
        var model = new GameObject(url);
        model.AddComponent<MeshRenderer>();
        model.SetActive(false);
        return model;
    }

    public Texture2D GetTexture(string url, bool asNormalMap) =>
        File.Exists(Path.Combine(GameData, url + ".png")) ? new Texture2D { name = url } : null;
}

public class EventVoid
{
    readonly List<Action> handlers = new List<Action>();

    public EventVoid(string name) { }

    public void Add(Action handler) => handlers.Add(handler);

    public void Fire() => handlers.ForEach(h => h());
}

public class EditorLogic
{
    public static EditorLogic fetch; // (host)
    public KSP.UI.Screens.EditorScreen editorScreen;
    public readonly HashSet<string> locks = new HashSet<string>(); // (host)

    /// <summary>
    /// The three flags are ignored and only the ID is recorded, whereas the game blocks exit, save
    /// and launch as the flags say.
    /// </summary>
    public void Lock(bool lockExit, bool lockSave, bool lockLaunch, string lockID) => locks.Add(lockID);
    public void Unlock(string lockID) => locks.Remove(lockID);
}

public static class GameObjectExtension
{
    public static T GetComponentUpwards<T>(this GameObject go) => go.GetComponentInParent<T>();

    public static void SetLayerRecursive(this GameObject go, int layer)
    {
        go.layer = layer;
        foreach (Transform child in go.transform.children) child.gameObject.SetLayerRecursive(layer);
    }
}

namespace KSP.UI.Screens
{
    public enum EditorScreen { Parts, Actions }

    public class EditorActionGroups
    {
        public static EditorActionGroups Instance = new EditorActionGroups();
        public List<Part> selectedParts = new List<Part>(); // (host)

        public List<Part> GetSelectedParts() => selectedParts;
    }
}
