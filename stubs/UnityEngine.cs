// Stand-in for Unity (UnityEngine, UnityEngine.Audio, UnityEngine.SceneManagement, Unity.Collections):
// not the engine, only the object model, components, coroutines and game time that SteadyCrew and
// the stand-in game use. Engine.Frame runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

[assembly: System.Diagnostics.Debuggable(System.Diagnostics.DebuggableAttribute.DebuggingModes.Default | System.Diagnostics.DebuggableAttribute.DebuggingModes.DisableOptimizations)]

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        public int GetInstanceID() { return id; }
        public override bool Equals(object o) { return o is Object b ? this == b : o == null && destroyed; }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static void Destroy(Object o)
        {
            if (o is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); return; }
            if (o is GameObject g)
            {
                foreach (Transform t in g.transform.children.ToArray()) Destroy(t.gameObject);
                foreach (Component k in g.components) k.destroyed = true;
                g.destroyed = true;
                g.transform.parent = null;
                GameObject.all.Remove(g);
            }
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o is Component c ? c.gameObject : (GameObject)o;
            g.transform.parent = null;
            foreach (Transform t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.scene = Scene.DontDestroy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject g in GameObject.all.ToArray())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        // Copies the whole hierarchy with its components; references inside it point at the copies.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
            GameObject copy = CopyTree(root, parent, map);
            copy.name = root.name + "(Clone)";
            foreach (Object o in map.Values)
                if (o is Component c) Remap(c, map);
            foreach (Component c in copy.GetComponentsInChildren<Component>(true)) Engine.Send(c, "Awake");
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject g, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(g.name) { layer = g.layer, tag = g.tag, activeSelf = g.activeSelf, scene = g.scene };
            map[g] = copy;
            map[g.transform] = copy.transform;
            copy.transform.parent = parent;
            copy.transform.position = g.transform.position;
            foreach (Component c in g.components)
            {
                if (c is Transform) continue;
                var k = (Component)c.MemberwiseClone();
                k.started = false;
                k.gameObject = copy;
                copy.components.Add(k);
                map[c] = k;
            }
            foreach (Transform t in g.transform.children.ToArray()) CopyTree(t.gameObject, copy.transform, map);
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out Object to)) f.SetValue(c, to);
                    else if (v is Array a && !(v is byte[]))
                    {
                        var b = (Array)a.Clone();
                        for (int i = 0; i < b.Length; i++)
                            if (b.GetValue(i) is Object e && map.TryGetValue(e, out Object te)) b.SetValue(te, i);
                        f.SetValue(c, b);
                    }
                    else if (v is IList l && v.GetType().IsGenericType)
                    {
                        var n = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in l) n.Add(e is Object eo && map.TryGetValue(eo, out Object te) ? te : e);
                        f.SetValue(c, n);
                    }
                }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public Scene scene = Scene.Active;
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public GameObject gameObject { get { return this; } }
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T t) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject g, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !g.activeSelf) return;
            foreach (Component c in g.components) if (c is T t) found.Add(t);
            foreach (Transform t in g.transform.children) Collect(t.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class Component : Object
    {
        internal bool started;
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public new string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() where T : class { return gameObject.GetComponentInParent<T>(); }
        internal new object MemberwiseClone() { return base.MemberwiseClone(); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform up;
        public Vector3 position;
        public Transform parent
        {
            get { return up; }
            set { up?.children.Remove(this); up = value; up?.children.Add(this); }
        }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int i) { return children[i]; }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object wait;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.routines.Add(c);
            Engine.Step(c);
            return c;
        }
    }

    // Runs the frames: game time, Start and Update on active behaviours, coroutines.
    public static class Engine
    {
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            var key = (c.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m))
                messages[key] = m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            object r = m.Invoke(c, null);
            if (r is IEnumerator e) ((MonoBehaviour)c).StartCoroutine(e);
        }

        public static void Frame(float seconds = 0.1f)
        {
            Time.time += seconds;
            Time.deltaTime = seconds;
            var live = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour b in live)
                if (!b.started && b.enabled && !b.destroyed) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in live)
                if (b.enabled && b.gameObject.activeInHierarchy && !b.destroyed) Send(b, "Update");
            foreach (Coroutine c in routines.ToArray()) Step(c);
            routines.RemoveAll(c => c.done);
        }

        // Runs frames until the given game time has passed.
        public static void Run(float seconds, float step = 0.1f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += step) Frame(step);
        }

        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
                if (c.wait is WaitForSeconds w && Time.time < w.until) return;
                if (c.wait is WaitUntil u && !u.predicate()) return;
                if (c.wait is Coroutine inner && !inner.done) return;
                if (c.wait == Pending) { c.wait = null; return; }
                c.wait = null;
                IEnumerator top = c.stack.Peek();
                if (!top.MoveNext())
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is WaitUntil)) c.stack.Push(nested);
                else if (y is WaitForSeconds s) { s.until = Time.time + s.seconds; c.wait = s; }
                else c.wait = y ?? Pending;
            }
        }

        static readonly object Pending = new object();
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static float realtimeSinceStartup { get { return time; } }
        public static float unscaledTime { get { return time; } }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitUntil : IEnumerator
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public object Current { get { return null; } }
        public bool MoveNext() { return !predicate(); }
        public void Reset() { }
    }

    public class AsyncOperation
    {
        internal float doneAt;
        public bool isDone { get { return Time.time >= doneAt; } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return default; } }
        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }
        public static float Clamp01(float v) { return Math.Max(0f, Math.Min(1f, v)); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public bool isPlaying = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public void Stop() { isPlaying = false; }
    }

    public class AudioLowPassFilter : Behaviour { }
    public class Light : Behaviour { }
    public class Collider : Component { }
    public class CharacterController : Collider { public bool enabled = true; }
    public enum AudioReverbPreset { Off, Room, Hangar }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public string lastTrigger;
        public void SetBool(string name, bool value) { bools[name] = value; }
        public bool GetBool(string name) { return bools.TryGetValue(name, out bool v) && v; }
        public void SetTrigger(string name) { lastTrigger = name; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        public readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        // Only an exposed parameter can be set.
        public AudioMixer(params string[] exposed) { foreach (string n in exposed) values[n] = 0f; }

        public bool SetFloat(string name, float value)
        {
            if (!values.ContainsKey(name)) return false;
            values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) { return values.TryGetValue(name, out value); }

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return groups.FindAll(g => g.name.Contains(subPath)).ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        static int handles;
        public int handle;
        public string name;
        public static Scene Active = New("Menu");
        public static readonly Scene DontDestroy = New("DontDestroyOnLoad");
        public static Scene New(string name) { return new Scene { handle = ++handles, name = name }; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
