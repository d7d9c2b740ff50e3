// Stand-in for the engine (Unity): objects and their components, positions and rotations, a clock
// that the host advances, keys that the host presses, player prefs kept in memory, and a log that
// goes to the console. Nothing is drawn and there is no physics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceID;
        private readonly int m_instanceID = ++s_nextInstanceID;

        public string name { get; set; }

        public int GetInstanceID() => m_instanceID;

        // Copies the original's components onto a new active object and wakes the copies.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The copy keeps the original's name, where Unity appends "(Clone)". It is always
            // active, where Unity copies the original's active state.
            GameObject clone = new GameObject(original.name);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            foreach (Component component in original.m_components)
            {
                if (component is Transform) continue;
                // This copy is shallow, so a list or class-instance field is shared by the
                // original and its copy; Unity gives the copy fresh copies of serialized values.
                Component copy = component.Clone();
                copy.gameObject = clone;
                clone.m_components.Add(copy);
            }
            foreach (Component component in clone.m_components.ToArray())
            {
                Component.Send(component, "Awake");
            }
            return clone;
        }

        /// <summary>
        /// Components get OnDestroy and are removed at once, where Unity waits for the end of the
        /// frame; the GameObject never compares equal to null afterwards, unlike a destroyed Unity
        /// object.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            foreach (Component component in obj.m_components.ToArray())
            {
                Component.Send(component, "OnDestroy");
            }
            obj.m_components.Clear();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Unity names an object made without a name "New Game Object".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
        }

        // An inactive object (a prefab) holds components that are woken only in their copies.
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            if (activeSelf) Component.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Objects have no parents here, so this looks at the object itself.
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();

        internal Component Clone() => (Component)MemberwiseClone();

        // Runs a message method such as Awake, whatever its access, as the engine does.
        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 forward => rotation * Vector3.forward;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Collider : Component
    {
    }

    public class Sprite : Object
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Angles in degrees, applied about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(y, new Vector3(0f, 1f, 0f)) * Axis(x, new Vector3(1f, 0f, 0f)) * Axis(z, new Vector3(0f, 0f, 1f));
        }

        private static Quaternion Axis(float degrees, Vector3 axis)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// NextDouble stays below 1, so the maximum itself is never returned, unlike Unity's
        /// inclusive float range.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? s_random.Next(minInclusive, maxExclusive) : minInclusive;
    }

    public static class Time
    {
        // Seconds since the start; the host moves it on.
        public static float time { get; set; }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => s_strings.TryGetValue(key, out string value) ? value : defaultValue;

        public static void SetString(string key, string value) => s_strings[key] = value;

        // Kept in memory for the life of the process; there is no disk to write here.
        public static void Save()
        {
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public enum KeyCode
    {
        None,
        Space,
        A,
        D,
        E,
        S,
        W
    }

    public static class Input
    {
        // The keys that went down this frame; the host presses and releases them.
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }
}
