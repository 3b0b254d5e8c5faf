// Stand-in for the Unity engine (UnityEngine, UnityEngine.EventSystems, TMPro and
// Unity.Collections): the members the plugin and the stand-in game touch, with plain behaviour.
// The engine's frame loop is StandIn.Engine: a frame advances the clock by a step the host
// gives, calls Start and Update on the live behaviours that have them and steps coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        static int _nextInstanceId;
        readonly int _instanceId = ++_nextInstanceId;

        public string name { get; set; } = "";

        public int GetInstanceID() => _instanceId;

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var live in Engine.Live)
                if (live is T found) return found;
            return null;
        }

        // Kept alive when the host loads a new scene (a new lobby).
        public static void DontDestroyOnLoad(Object target) => Engine.Persistent.Add(target);

        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // Adding a component runs its Awake, as Unity does.
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        // A GameObject has exactly one Transform: adding one gives the object's own.
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) && transform != null) return transform;
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
            Engine.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in _components)
                if (c is T found) return found;
            return null;
        }

        // The stand-in's objects have no children, so this is the object's own component.
        public T GetComponentInChildren<T>() where T : class => GetComponent<T>();

        internal IEnumerable<Component> Components => _components;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    // A world position and rotation.
    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // It runs at once to its first yield, then on in later frames.
            var coroutine = new Coroutine(routine);
            if (routine.MoveNext()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator Routine;
        internal Coroutine(IEnumerator routine) { Routine = routine; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        float magnitude => (float)Math.Sqrt((double)x * x + (double)y * y + (double)z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        // Unity's order: rotate about Z, then X, then Y.
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion Euler(float x, float y, float z) =>
            Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);

        static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(p.x, p.y, p.z);
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 center;
        public Vector3 size;
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

        public Vector3 ClosestPoint(Vector3 p) => new Vector3(
            Math.Clamp(p.x, min.x, max.x), Math.Clamp(p.y, min.y, max.y), Math.Clamp(p.z, min.z, max.z));
    }

    public class Collider : Component
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component { }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    // The stand-in's animator states are named by their tag.
    public class Animator : Behaviour
    {
        int _tagHash;

        public static int StringToHash(string name) => name == null ? 0 : StringComparer.Ordinal.GetHashCode(name);

        public void Play(string stateTag) => _tagHash = StringToHash(stateTag);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { tagHash = _tagHash };
    }

    public struct AnimatorStateInfo
    {
        public int tagHash;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public static class Time
    {
        public static float realtimeSinceStartup => Engine.Clock;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject selected { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : UnityEngine.MonoBehaviour { }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }
}

namespace StandIn
{
    using UnityEngine;

    // The engine's frame loop and clock, driven by the host.
    public static class Engine
    {
        internal static readonly List<Component> Live = new List<Component>();
        internal static readonly HashSet<Object> Persistent = new HashSet<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly HashSet<Object> Started = new HashSet<Object>();

        public static float Clock { get; private set; } = 1f;

        internal static void Add(Component c) => Live.Add(c);

        // Unloads the scene: everything not kept by DontDestroyOnLoad goes, with its coroutines.
        public static void LoadScene()
        {
            Live.RemoveAll(c => !Persistent.Contains(c.gameObject));
            Coroutines.Clear();
        }

        // One frame: the clock moves on by step, then Start (once) and Update run on every
        // enabled behaviour that has them, then each coroutine runs to its next yield.
        public static void Frame(float step = 0.02f)
        {
            Clock += step;
            foreach (var o in Live.ToArray())
            {
                if (!(o is MonoBehaviour b) || !b.enabled || !Live.Contains(o)) continue;
                if (Started.Add(o)) Call(o, "Start");
                Call(o, "Update");
            }
            foreach (var c in Coroutines.ToArray())
                if (!c.Routine.MoveNext()) Coroutines.Remove(c);
        }

        public static void Frames(int count, float step = 0.02f)
        {
            for (int i = 0; i < count; i++) Frame(step);
        }

        // Unity's messages are found by name on the behaviour's own class or a base class.
        internal static void Call(Object target, string message)
        {
            for (var t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { throw e.InnerException ?? e; }
                return;
            }
        }
    }
}
