// Stand-in for the Unity engine: only the members the plug-in calls. The host moves the clocks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component
    {
        /// <summary>
        /// Each component gets its own Transform here; in Unity all components of a GameObject
        /// share that object's one transform.
        /// </summary>
        public Transform transform = new Transform();
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform
    {
        public Vector3 position;
    }

    /// <summary>A prefab: a name and its components.</summary>
    public sealed class GameObject
    {
        public readonly string name;
        public readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
                if (c is T found) return found;
            return null;
        }

        // A stand-in prefab has no children: its own components are searched.
        public T GetComponentInChildren<T>() where T : class { return GetComponent<T>(); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static readonly Vector3 zero = new Vector3(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public string ToString(string format)
        {
            return "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Abs(int a) { return Math.Abs(a); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
    }

    public static class Time
    {
        /// <summary>
        /// These are writable fields here; in Unity both are read-only properties that the engine
        /// advances.
        /// </summary>
        public static float time;
        public static float realtimeSinceStartup;
    }
}
