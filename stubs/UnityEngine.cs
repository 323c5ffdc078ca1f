// Stand-in for the Unity engine: a plain replacement holding only what the plug-in and the
// game stand-in call, plus FrameDriver, which plays the engine's part of running frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public virtual string name { get; set; }

        public static Object[] FindObjectsOfType(Type type) {
            return FrameDriver.objects.SelectMany(o => o.components).Where(type.IsInstanceOfType).ToArray<Object>();
        }

        /// <summary>
        /// Gives the bare name, unlike Unity, which adds the type in parentheses.
        /// </summary>
        public override string ToString() => name;
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class MonoBehaviour : Component {
        public Coroutine StartCoroutine(IEnumerator routine) {
            if (routine.MoveNext()) FrameDriver.routines.Add(routine);
            return new Coroutine();
        }
    }

    public class Coroutine { }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name) {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            FrameDriver.objects.Add(this);
        }

        public bool TryGetComponent<T>(out T component) {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        /// <summary>As in the engine, the new component's Awake runs before this returns.</summary>
        public Component AddComponent(Type componentType) {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake is called here, and the stub never calls OnEnable or Start, which Unity
            // calls before a behaviour's first Update.
            FrameDriver.Call(component, "Awake");
            return component;
        }

        public T[] GetComponentsInChildren<T>() {
            return components.OfType<T>().Concat(transform.Cast<Transform>().SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
        }
    }

    public class Transform : Component, IEnumerable {
        private readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 position { get; set; }

        public Transform parent {
            get => _parent;
            set {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        // As in the engine, a vector too short to have a direction normalizes to zero.
        public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : new Vector3();

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Debug {
        public static void Log(object message) => System.Console.WriteLine("[Info] " + message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
    }

    public enum KeyCode {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Space, Return, Escape, Tab, LeftAlt, RightAlt, LeftControl, RightControl, LeftShift, RightShift
    }

    /// <summary>
    /// Keys and wheel as fed by whoever drives the frames: SetKey holds or lets go of a key, and a
    /// key counts as down or up in the first frame that differs from the frame before.
    /// </summary>
    public static class Input {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> heldLastFrame = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !heldLastFrame.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && heldLastFrame.Contains(key);

        public static void SetKey(KeyCode key, bool down) {
            if (down) held.Add(key); else held.Remove(key);
        }

        internal static void EndFrame() {
            heldLastFrame = new HashSet<KeyCode>(held);
            mouseScrollDelta = new Vector2();
        }

        internal static void Clear() {
            held.Clear();
            EndFrame();
        }
    }

    public class AudioClip : Object { }

    public class Sprite : Object { }

    public class AudioSource : Component {
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) {
            // Only prints a line; unlike Unity, no sound is played and no temporary object is
            // made.
            System.Console.WriteLine("Sound " + clip.name + " at " + position);
        }
    }

    /// <summary>Reads a file: URL at once, so it is finished by the time a coroutine yields it.</summary>
    public class WWW {
        private readonly string path;
        private readonly byte[] data;

        public WWW(string url) {
            path = new Uri(url).LocalPath;
            data = File.ReadAllBytes(path);
        }

        /// <summary>
        /// Both flags and the bytes read are ignored, and the clip holds only the file name, unlike
        /// Unity, which decodes the audio.
        /// </summary>
        public AudioClip GetAudioClip(bool threeD, bool stream) => new AudioClip { name = Path.GetFileName(path) };
    }

    /// <summary>
    /// The engine's frame loop: each Step calls every live behaviour's Update, then LateUpdate,
    /// then moves each running coroutine one step. Reset destroys every object, calling OnDestroy.
    /// </summary>
    public static class FrameDriver {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<IEnumerator> routines = new List<IEnumerator>();

        public static void Step(int frames = 1) {
            for (int i = 0; i < frames; i++) {
                List<MonoBehaviour> behaviours = Behaviours();
                behaviours.ForEach(b => Call(b, "Update"));
                behaviours.ForEach(b => Call(b, "LateUpdate"));
                // Routines resume after LateUpdate, one step each frame whatever they yielded,
                // unlike Unity, where a null yield resumes between Update and LateUpdate and
                // WaitForSeconds waits.
                foreach (IEnumerator routine in routines.ToList()) {
                    if (!routine.MoveNext()) routines.Remove(routine);
                }
                Input.EndFrame();
            }
        }

        public static void Reset() {
            Behaviours().ForEach(b => Call(b, "OnDestroy"));
            objects.Clear();
            routines.Clear();
            Input.Clear();
        }

        private static List<MonoBehaviour> Behaviours() => objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();

        internal static void Call(object target, string method) {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try {
                m?.Invoke(target, null);
            } catch (TargetInvocationException e) {
                // The engine logs an exception thrown by a message and goes on with the frame.
                Debug.LogError(e.InnerException);
            }
        }
    }
}
