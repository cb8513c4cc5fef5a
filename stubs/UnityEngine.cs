// Stand-in for the Unity engine (UnityEngine): objects, components, time, random numbers and
// immediate-mode GUI labels, only as far as the plug-in and the example host use them. A
// destroyed object compares equal to null, as in Unity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity destroys at frame end; here the object, and a GameObject's components, count as null
    /// at once.
    /// </summary>
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            obj._destroyed = true;
            GameObject go = obj as GameObject;
            if (go != null)
                foreach (Component c in go.Components) c._destroyed = true;
        }

        private static bool IsNull(Object obj)
        {
            return obj is null || obj._destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            return other == null ? IsNull(this) : (!(o is null) && this == o);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Unity also checks inactive parents; this stub has no hierarchy, so only the object's own
        /// flag and destruction count.
        /// </summary>
        public bool activeInHierarchy { get { return activeSelf && this != null; } }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unity runs Awake on the new component here; this stub calls nothing.
            T component = new T();
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in Components)
                if (c is T found && c != null) return found;
            return null;
        }

        /// <summary>Calls the named message method, public or private, on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            // Unlike Unity's default, a message that no component has is silently ignored.
            foreach (Component c in Components.ToArray())
            {
                MethodInfo method = c.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method != null && c != null) method.Invoke(c, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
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

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>The frame clock; the host's frame loop advances it.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    public static class Random
    {
        private static System.Random _random = new System.Random(0);

        public static void InitState(int seed)
        {
            _random = new System.Random(seed);
        }

        public static float value { get { return (float)_random.NextDouble(); } }

        /// <summary>A float between min and max, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            // Unity's float Range can return the maximum; NextDouble stays below 1, so this never
            // does.
            return minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);
        }

        /// <summary>An int from min up to, but not including, max.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        }
    }

    /// <summary>Immediate-mode labels: what was drawn since the host's last BeginFrame is kept.</summary>
    public static class GUI
    {
        private static readonly List<string> _drawn = new List<string>();

        public static IReadOnlyList<string> Drawn { get { return _drawn; } }

        public static void BeginFrame()
        {
            _drawn.Clear();
        }

        public static void Label(Rect position, string text)
        {
            // Unity draws the text at position; this stub ignores position and only records the
            // text.
            _drawn.Add(text);
        }
    }
}
