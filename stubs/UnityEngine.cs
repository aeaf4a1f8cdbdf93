// Stand-in for the Unity engine (the host): the members called, and Awake on
// AddComponent, Update each frame, OnDestroy at quit.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable 660, 661 // Equals stays reference equality
    public class Object
    {
        internal bool Destroyed;

        /// <summary>
        /// This does nothing in this stub, whereas Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.Destroyed, bNull = (object)b == null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        /// <summary>
        /// The name is ignored here, while Unity gives the new object that name.
        /// </summary>
        public GameObject(string name) { Engine.Live.Add(this); }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Engine.Live.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws when min exceeds max, unlike Unity's Mathf.Clamp, which then returns
        /// one of the bounds.
        /// </summary>
        public static float Clamp(float value, float min, float max) { return Math.Clamp(value, min, max); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
    }

    // The stand-in's own: the host runs frames and quits through it.
    public static class Engine
    {
        internal static readonly List<Object> Live = new List<Object>();

        public static void Frame(float realSeconds)
        {
            Time.unscaledTime += realSeconds;
            foreach (var o in Live.ToArray()) Call(o, "Update");
        }

        public static void Quit()
        {
            foreach (var o in Live.ToArray()) Call(o, "OnDestroy");
            foreach (var o in Live) o.Destroyed = true;
            Live.Clear();
        }

        // Unity finds these methods by name, private ones included.
        internal static void Call(Object o, string method)
        {
            var m = o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(o, null);
        }
    }
}
