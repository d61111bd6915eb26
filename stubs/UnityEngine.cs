// Stand-in for Unity (UnityEngine, UnityEngine.Audio, UnityEngine.SceneManagement, Unity.Collections):
// not the engine, only the object model, components, coroutines and game time that SteadyCrew and
// the stand-in game use. Engine.Frame runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

// Compiled optimized, as the game is, but never inlined, so that patched methods stay patched.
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

        public int GetInstanceID() => id;
        public override bool Equals(object o) => o is Object b ? this == b : o == null && destroyed;
        public override int GetHashCode() => id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction takes effect at once here: the object reads as null and leaves
        /// GameObject.all immediately, whereas Unity defers destroying it until after the current
        /// frame's update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); return; }
            var g = (GameObject)o;
            foreach (Transform t in g.transform.children.ToArray()) Destroy(t.gameObject);
            foreach (Component k in g.components) k.destroyed = true;
            g.destroyed = true;
            g.transform.parent = null;
            GameObject.all.Remove(g);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            // Only a GameObject is accepted here, so passing a component throws
            // InvalidCastException, while Unity takes a component and keeps its GameObject.
            foreach (Transform t in ((GameObject)o).GetComponentsInChildren<Transform>(true)) t.gameObject.scene = Scene.DontDestroy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject g in GameObject.all.ToArray())
                if (includeInactive || g.activeInHierarchy) found.AddRange(g.GetComponents<T>());
            return found.ToArray();
        }

        // Copies the whole hierarchy with its components; references inside it point at the copies.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree((GameObject)(Object)original, parent, map);
            copy.name += "(Clone)";
            foreach (Object o in map.Values)
                if (o is Component c) Remap(c, map);
            // Awake goes to every copied component, inactive ones included, while Unity delays
            // Awake on an inactive GameObject until it is first activated.
            foreach (Component c in copy.GetComponentsInChildren<Component>(true)) Engine.Send(c, "Awake");
            return (T)(Object)copy;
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

        // Fields, arrays and lists that point into the copied hierarchy point at the copies; arrays and lists are copied.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            object To(object v) => v is Object o && map.TryGetValue(o, out Object to) ? to : v;
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Array a)
                    {
                        var b = (Array)a.Clone();
                        for (int i = 0; i < b.Length; i++) b.SetValue(To(b.GetValue(i)), i);
                        v = b;
                    }
                    else if (v is IList l && v.GetType().IsGenericType)
                    {
                        var n = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in l) n.Add(To(e));
                        v = n;
                    }
                    f.SetValue(c, To(v));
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

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; Unity would also send OnEnable or OnDisable to the behaviours,
        /// which this stub never does.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            // Awake is sent even when this GameObject is inactive, unlike Unity, which waits for
            // activation.
            Engine.Send(c, "Awake");
            return c;
        }

        internal IEnumerable<T> GetComponents<T>() where T : class
        {
            foreach (Component c in components) if (c is T t) yield return t;
        }

        public T GetComponent<T>() where T : class { foreach (T t in GetComponents<T>()) return t; return null; }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            if (includeInactive || activeSelf)
            {
                found.AddRange(GetComponents<T>());
                foreach (Transform t in transform.children) found.AddRange(t.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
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
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        internal new object MemberwiseClone() => base.MemberwiseClone();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform up;
        public Vector3 position;
        public Transform parent
        {
            get => up;
            set { up?.children.Remove(this); up = value; up?.children.Add(this); }
        }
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
        static readonly object NextFrame = new object();

        internal static void Send(Component c, string message)
        {
            MethodInfo m = c is MonoBehaviour ? c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) : null;
            if (m?.Invoke(c, null) is IEnumerator e) ((MonoBehaviour)c).StartCoroutine(e);
        }

        public static void Frame(float seconds = 0.1f)
        {
            Time.time += seconds;
            Time.deltaTime = seconds;
            MonoBehaviour[] live = Object.FindObjectsOfType<MonoBehaviour>();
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

        // Resumes a coroutine: null waits a frame, WaitForSeconds game time, WaitUntil its predicate,
        // a nested IEnumerator or Coroutine its end.
        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
                if (c.wait is WaitForSeconds w && Time.time < w.until || c.wait is WaitUntil u && !u.predicate()
                    || c.wait is Coroutine inner && !inner.done) return;
                if (c.wait == NextFrame) { c.wait = null; return; }
                c.wait = null;
                IEnumerator top = c.stack.Peek();
                if (!top.MoveNext())
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    continue;
                }
                object y = top.Current;
                if (y is WaitForSeconds s) s.until = Time.time + s.seconds;
                if (y is IEnumerator nested && !(y is WaitUntil)) c.stack.Push(nested);
                else c.wait = y ?? NextFrame;
            }
        }
    }

    public static class Time
    {
        public static float time, deltaTime;
        /// <summary>
        /// Both return the game time that Engine.Frame advances, whereas in Unity
        /// realtimeSinceStartup is wall-clock time and unscaledTime ignores timeScale.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float unscaledTime => time;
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
        public object Current => null;
        public bool MoveNext() => !predicate();
        public void Reset() { }
    }

    public class AsyncOperation
    {
        internal float doneAt;
        public bool isDone => Time.time >= doneAt;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));
        public static float Clamp01(float v) => Math.Max(0f, Math.Min(1f, v));
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        /// <summary>
        /// Here isPlaying is a settable field that starts true with nothing playing; in Unity it is
        /// read-only and reflects real playback.
        /// </summary>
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
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetBool(string name, bool value) { values[name] = value; }
        public void SetTrigger(string name) { values[name] = true; }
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

        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.FindAll(g => g.name.Contains(subPath)).ToArray();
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
        public static Scene New(string name) => new Scene { handle = ++handles, name = name };
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
