// Stand-in for the Unity engine: the objects, components, frame loop, maths and curves that the
// plugin and the stand-in game use. Not Unity: no scenes, no renderer, one plain frame loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        // There are no scenes here, so every object already survives scene loads.
        public static void DontDestroyOnLoad(Object target) { }

        // Nothing is destroyed here, so an object is alive while it is referenced.
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null); }
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : MonoBehaviour { return (T)AddComponent(typeof(T)); }

        // Creates the component and calls its Awake, as the engine does.
        public MonoBehaviour AddComponent(Type type)
        {
            var c = (MonoBehaviour)Activator.CreateInstance(type, true);
            c.name = name;
            MonoBehaviour.Live.Add(c);
            c.Call("Awake");
            return c;
        }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        internal void Call(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(this, null);
        }

        // One frame: time moves on by deltaTime, then every live component's Update runs.
        public static void RunFrame(float deltaTime)
        {
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour b in Live.ToArray()) b.Call("Update");
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Math.Clamp(t, 0f, 1f); }
    }

    public static class Debug
    {
        private static readonly BepInEx.Logging.ManualLogSource Unity = new BepInEx.Logging.ManualLogSource("Unity Log");

        public static void Log(object message) { Unity.LogInfo(message); }
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        // A copy each way, as in the engine.
        public Keyframe[] keys
        {
            get { return (Keyframe[])_keys.Clone(); }
            set { _keys = (Keyframe[])value.Clone(); Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time)); }
        }

        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        // Hermite between the two keys around time, with their tangents; clamped outside the keys.
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
            {
                Keyframe a = _keys[i - 1], b = _keys[i];
                if (time > b.time) continue;
                float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
                return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                    + (3 * s2 - 2 * s3) * b.value + (s3 - s2) * dt * b.inTangent;
            }
            return _keys[_keys.Length - 1].value;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }
}
