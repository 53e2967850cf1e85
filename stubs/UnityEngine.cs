// Stand-in for the Unity engine (UnityEngine): objects and components, the frame loop that
// calls a MonoBehaviour's Awake, Start and Update, game time, vectors, rotations and random draws.
// Only what Regrove and its host call; not Unity's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // True while the object exists.
        public static implicit operator bool(Object o) => (object)o != null;
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // A MonoBehaviour joins the frame loop and is woken at once, as in the engine.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            (component as MonoBehaviour)?.Wake();
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components)
                if (c is T found) return found;
            return null;
        }

        // The stand-in's objects have no children: the object's own components are all there is.
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private bool m_started;

        internal void Wake()
        {
            s_live.Add(this);
            Call("Awake");
        }

        private void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        // One frame of the engine: the clock moves on, each new behaviour gets its Start, then every
        // behaviour its Update.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour b in s_live.ToArray())
            {
                if (!b.m_started) { b.m_started = true; b.Call("Start"); }
                b.Call("Update");
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 up = new Vector3(0f, 1f, 0f);
        public static readonly Vector3 forward = new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public void Normalize()
        {
            float m = magnitude;
            this = m > 1e-5f ? this * (1f / m) : zero;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static readonly Quaternion identity = new Quaternion(0f, 0f, 0f, 1f);

        // Degrees about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        // Turned to look along forward, kept upright.
        public static Quaternion LookRotation(Vector3 forward)
        {
            float flat = MathF.Sqrt(forward.x * forward.x + forward.z * forward.z);
            const float deg = 180f / MathF.PI;
            return Euler(-MathF.Atan2(forward.y, flat) * deg, MathF.Atan2(forward.x, forward.z) * deg, 0f);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * MathF.PI / 360f, s = MathF.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }

    // One shared generator (xorshift128), seeded from the clock at start and reseeded by InitState,
    // so the same seed gives the same draws.
    public static class Random
    {
        public struct State { internal uint s0, s1, s2, s3; }

        public static State state { get; set; } = Seeded(Environment.TickCount);

        public static void InitState(int seed) => state = Seeded(seed);

        private static State Seeded(int seed)
        {
            ulong z = (ulong)(uint)seed;
            uint Next() { z += 0x9E3779B97F4A7C15; ulong r = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9; return (uint)((r ^ (r >> 27)) * 0x94D049BB133111EB >> 32) | 1; }
            return new State { s0 = Next(), s1 = Next(), s2 = Next(), s3 = Next() };
        }

        private static uint NextUInt()
        {
            State s = state;
            uint t = s.s0 ^ (s.s0 << 11);
            s.s0 = s.s1; s.s1 = s.s2; s.s2 = s.s3;
            s.s3 = s.s3 ^ (s.s3 >> 19) ^ t ^ (t >> 8);
            state = s;
            return s.s3;
        }

        // A draw in [0, 1].
        public static float value => (NextUInt() & 0xFFFFFF) / (float)0xFFFFFF;

        // Min included, max left out.
        public static int Range(int min, int max) => max <= min ? min : min + (int)(NextUInt() % (uint)(max - min));

        public static float Range(float min, float max) => min + (max - min) * value;
    }
}
