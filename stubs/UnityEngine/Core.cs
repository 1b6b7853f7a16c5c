// Stand-in for the Unity engine (UnityEngine.dll), which cannot be had here: objects, components,
// the frame loop with its coroutines, input and the math types, with only the members that the
// plugin, the other stand-ins and the host call. Engine.Step is the host's frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>
        /// Destruction takes effect at once in this stub, and OnDestroy is never called. Unity
        /// defers the actual destruction until after the current frame's Update loop and does call
        /// OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                return;
            }
            var go = (GameObject)obj;
            go.destroyed = true;
            foreach (var c in go.components) c.destroyed = true;
            foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
        }

        /// <summary>Copies the object with its components and children under the parent.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.parent = parent;
            copy.transform.position = position;
            copy.activeSelf = original.activeSelf;
            foreach (var c in original.components.Where(c => !(c is Transform)))
                copy.Attach((Component)c.MemberwiseClone());
            foreach (var child in original.transform.children)
                Instantiate(child.gameObject, child.position, rotation, copy.transform);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>Adds the component and runs its Awake at once.</summary>
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            c.started = false;
            components.Add(c);
            // Awake runs here even when the object is inactive; Unity waits until the object is
            // first activated.
            Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            var found = GetComponent<T>();
            foreach (var child in transform.children)
                if (found == null) found = child.gameObject.GetComponentInChildren<T>();
            return found;
        }

        /// <summary>
        /// Only the flag changes in this stub: an inactive object's components still get Update and
        /// OnGUI. Unity stops calling them.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        internal bool started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// A plain world-space field in this stub, so children do not move when their parent moves,
        /// unlike Unity, where position follows the parent.
        /// </summary>
        public Vector3 position;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine to its first yield at once; the frame loop resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Engine.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => routine.done = true;
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private object _wait;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal bool Ready => _wait switch
        {
            Coroutine inner => inner.done,
            double until => Engine.now >= until - 1e-6,
            int frame => Engine.frame >= frame,
            _ => true,
        };

        internal void Step()
        {
            if (_owner == null || !_routine.MoveNext())
            {
                done = true;
                return;
            }
            _wait = _routine.Current switch
            {
                WaitForSeconds w => Engine.now + w.seconds,
                Coroutine inner => inner,
                IEnumerator nested => _owner.StartCoroutine(nested),
                // null, and a web request's operation, which is done once sent: the next frame.
                _ => Engine.frame + 1,
            };
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>The frame loop that the host drives.</summary>
    public static class Engine
    {
        private static readonly List<Component> Live = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static double now;
        internal static int frame;

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour) Live.Add(c);
            Call(c, "Awake");
        }

        /// <summary>
        /// One frame: Start before a component's first Update, then every Update, the coroutines
        /// that are due, then OnGUI.
        /// </summary>
        public static void Step(float deltaTime)
        {
            frame++;
            now += deltaTime;
            Time.deltaTime = deltaTime;
            Live.RemoveAll(c => c.destroyed);
            var behaviours = Live.ToArray();
            foreach (var c in behaviours.Where(c => !c.started))
            {
                c.started = true;
                Call(c, "Start");
            }
            foreach (var c in behaviours) Call(c, "Update");
            foreach (var co in coroutines.ToArray())
                if (!co.done && co.Ready) co.Step();
            coroutines.RemoveAll(co => co.done);
            GUILayout.Drawn.Clear();
            foreach (var c in behaviours) Call(c, "OnGUI");
            GUILayout.EndFrame();
            Input.EndFrame();
        }

        private static void Call(Component c, string method)
        {
            if (c.destroyed) return;
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public static class Time
    {
        public static float deltaTime;
        public static float time => (float)Engine.now;
    }

    public enum KeyCode { E = 101, RightAlt = 307, LeftAlt = 308 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        /// <summary>Host: the key is down during the next frame only.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);
        internal static void EndFrame() => Pressed.Clear();
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Abs(float f) => Math.Abs(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-44f);
    }

    public struct Vector2 { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }
}
