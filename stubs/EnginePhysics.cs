// Stand-in for the Unity engine's physics, rendering, input and immediate-mode GUI, which can't be had
// here. Sphere colliders are cast against and overlapped for real; renderers and the GUI only hold what
// is set and draw nothing. Members marked (host) let the example and the tests play the engine's part.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger;
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal Vector3 worldCenter => transform.position + transform.rotation * center;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool detectCollisions = true;
        public Vector3 angularVelocity;
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        static SphereCollider[] Colliders() =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<SphereCollider>()).ToArray();

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            SphereCast(ray, 0, out hitInfo, maxDistance, layerMask);

        // The nearest collider that the sphere touches while swept along the ray; one it starts in is not hit.
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            double best = maxDistance, dx = ray.direction.x, dy = ray.direction.y, dz = ray.direction.z, length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            foreach (SphereCollider c in Colliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Vector3 w = c.worldCenter;
                double ox = (double)ray.origin.x - w.x, oy = (double)ray.origin.y - w.y, oz = (double)ray.origin.z - w.z;
                double b = (ox * dx + oy * dy + oz * dz) / length;
                double r = c.radius + radius, q = ox * ox + oy * oy + oz * oz - r * r, disc = b * b - q;
                if (disc < 0 || q < 0) continue;
                double t = -b - Math.Sqrt(disc);
                if (t < 0 || t > best) continue;
                best = t;
                Vector3 reached = ray.origin + ray.direction * (float)t;
                hitInfo = new RaycastHit { point = w + (reached - w).normalized * c.radius, distance = (float)t, collider = c };
            }
            return hitInfo.collider != null;
        }

        // Sends OnTriggerStay(other) to each trigger's object for every collider it overlaps, where either has a body.
        public static void Simulate(float step)
        {
            SphereCollider[] colliders = Colliders();
            foreach (SphereCollider trigger in colliders.Where(c => c.isTrigger))
            {
                foreach (SphereCollider other in colliders)
                {
                    if (other != trigger && trigger && other && (trigger.attachedRigidbody || other.attachedRigidbody)
                        && Vector3.Distance(trigger.worldCenter, other.worldCenter) < trigger.radius + other.radius)
                    {
                        trigger.gameObject.SendMessage("OnTriggerStay", other);
                    }
                }
            }
        }
    }

    public class Texture : Object { }

    public class Texture2D : Texture { }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public readonly Shader shader;
        public Color color;
        public Texture mainTexture;
        public Vector2 mainTextureScale, mainTextureOffset;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public void SetColor(string propertyName, Color value) => color = value;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows, useWorldSpace;
        public float startWidth, endWidth;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(), hover = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            active.textColor = other.active.textColor;
            focused.textColor = other.focused.textColor;
            hover.textColor = other.hover.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle textField = new GUIStyle(), label = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
    }

    public static class GUILayout
    {
        // (host) What the player types into the next text field, and the label of the button the player clicks.
        public static string typedText, clickedButton;

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            func(id);
            return screenRect;
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;

        public static void EndScrollView() { }

        public static string TextField(string text, GUIStyle style)
        {
            string typed = typedText ?? text;
            typedText = null;
            return typed;
        }

        public static bool Button(string text)
        {
            if (text != clickedButton) return false;
            clickedButton = null;
            return true;
        }
    }

    public static class Input
    {
        public static Vector3 mousePosition; // (host)
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080; // (host)
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
