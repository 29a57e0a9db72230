// Stand-in for the Unity engine: a plain scene of game objects and components, with just enough
// physics (sphere colliders, raycasts, gravity and a ground at y = 0) for the mod to run. The host
// advances Time and calls Physics.Simulate itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere }

    public enum StereoTargetEyeMask { None, Both }

    public enum QueryTriggerInteraction { Ignore }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Reflect(Vector3 v, Vector3 normal) => v - 2f * Dot(v, normal) * normal;
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;

        // In degrees, 0 to 180.
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = a.magnitude * b.magnitude;
            return d < 1e-10f ? 0f : MathF.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(h));
        }

        // Rotates about z, then x, then y, as Unity does.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            return Euler(-MathF.Asin(f.y) * Mathf.Rad2Deg, MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
    }

    // The host advances these each frame.
    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static float unscaledDeltaTime;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Application
    {
        // The game's data folder, beside which the game keeps its Mods folder.
        public static string dataPath => Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "Game_Data")).FullName;
    }

    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Removes at once, where Unity waits until the end of the current frame; a component is
        /// only dropped from its object, and a game object leaves the scene along with its
        /// children.
        /// </summary>
        public static void Destroy(Object obj) => obj?.Remove();

        // Only objects in the scene are found: a destroyed one has left it.
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppArrayBase<T>(GameObject.Scene.SelectMany(g => g.Components).OfType<T>().ToArray());

        internal virtual void Remove() { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Scene.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeInHierarchy => Scene.Contains(this);

        public static GameObject Find(string name) => Scene.FirstOrDefault(g => g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject g = new GameObject(type.ToString());
            g.AddComponent<Renderer>();
            g.AddComponent<Collider>();
            return g;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        // This object's components first, then its children's, depth first.
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) =>
            new Il2CppArrayBase<T>(Components.OfType<T>()
                .Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray());

        internal override void Remove()
        {
            Scene.Remove(this);
            foreach (Transform child in transform.Children) child.gameObject.Remove();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        internal override void Remove() => gameObject.Components.Remove(this);
    }

    public class MonoBehaviour : Component { }

    // Positions and rotations are world ones; parent only makes the hierarchy.
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;
        public bool detectCollisions = true;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    // Every collider is a sphere of this radius around its object's position.
    public class Collider : Component
    {
        public float radius = 0.5f;
    }

    public class Renderer : Component
    {
        public Material material;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader of that name, where Unity gives null for a name it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Color color;

        /// <summary>
        /// The shader argument is ignored here.
        /// </summary>
        public Material(Shader shader) { }
    }

    public class Camera : Component
    {
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;

        public static Il2CppReferenceArray<Camera> allCameras => new Il2CppReferenceArray<Camera>(FindObjectsOfType<Camera>());
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 normal;
        public float distance;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore)
            {
                Ignored.Add((a, b));
                Ignored.Add((b, a));
            }
            else
            {
                Ignored.Remove((a, b));
                Ignored.Remove((b, a));
            }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b));

        // The nearest collider the ray enters within maxDistance; one that holds the origin is passed over.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                Vector3 oc = origin - c.transform.position;
                float b = Vector3.Dot(oc, d), q = oc.sqrMagnitude - c.radius * c.radius;
                if (q <= 0f || b * b - q < 0f) continue;
                float t = -b - MathF.Sqrt(b * b - q);
                if (t < 0f || t > maxDistance || (hitInfo.collider != null && t >= hitInfo.distance)) continue;
                Vector3 p = origin + d * t;
                hitInfo = new RaycastHit { collider = c, distance = t, normal = (p - c.transform.position).normalized };
            }
            return hitInfo.collider != null;
        }

        // One physics step: gravity, then each body moved by its velocity and stopped on the ground.
        public static void Simulate(float step)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.useGravity) rb.velocity += gravity * step;
                Vector3 p = rb.position + rb.velocity * step;
                if (p.y < 0f)
                {
                    p.y = 0f;
                    rb.velocity = Vector3.zero;
                }
                rb.position = p;
            }
        }
    }
}
