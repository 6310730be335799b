// Stand-in for the Unity engine (UnityEngine): the members the plugin calls, plus Engine, which plays
// the engine's frame loop (Start, Update, coroutines) one Step at a time. Positions are translation only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> SceneObjects = new List<GameObject>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();
        internal static int Frame;

        /// <summary>Empties the scene, stops every coroutine and sets the clock and keyboard back.</summary>
        public static void Reset()
        {
            SceneObjects.Clear();
            Coroutines.Clear();
            Started.Clear();
            Frame = 0;
            Time.time = 0f;
            Time.deltaTime = 0f;
            Keyboard.current = new Keyboard();
        }

        /// <summary>Plays one frame of the given length: Start once, Update, then the coroutines that are due.</summary>
        public static void Step(float deltaTime)
        {
            Frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            MonoBehaviour[] behaviours = Live<MonoBehaviour>().ToArray();
            foreach (var behaviour in behaviours)
            {
                // Start runs here for every behaviour in the scene, disabled ones too; Unity calls
                // Start only once a script is enabled.
                if (Started.Add(behaviour)) Call(behaviour, "Start");
            }
            foreach (var behaviour in behaviours)
            {
                if (behaviour != null && behaviour.enabled) Call(behaviour, "Update");
            }
            foreach (var coroutine in Coroutines.ToArray())
            {
                if (coroutine.owner == null) Coroutines.Remove(coroutine);
                else if (Frame >= coroutine.resumeFrame && Time.time >= coroutine.resumeTime) Resume(coroutine);
            }
            Keyboard.current.EndFrame();
        }

        internal static IEnumerable<T> Live<T>()
        {
            return SceneObjects.ToArray().SelectMany(o => o.components).OfType<T>();
        }

        internal static void Call(object target, string methodName)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            Coroutines.Add(coroutine);
            Resume(coroutine);
            return coroutine;
        }

        internal static void Stop(Coroutine coroutine)
        {
            Coroutines.Remove(coroutine);
        }

        private static void Resume(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext())
            {
                Coroutines.Remove(coroutine);
                return;
            }
            coroutine.resumeFrame = Frame + 1;
            coroutine.resumeTime = coroutine.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        }
    }

    public class Object
    {
        private static int _nextInstanceId;
        private int _instanceId = ++_nextInstanceId;
        internal bool destroyed;
        public string name;

        public int GetInstanceID() => _instanceId;

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Object => Engine.Live<T>().FirstOrDefault();

        /// <summary>Copies the object with its components and children; references among them point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            foreach (var gameObject in Hierarchy(original))
            {
                copies[gameObject] = gameObject.Copy();
                foreach (var component in gameObject.components) copies[component] = component.Copy();
            }
            foreach (var copy in copies.Values)
            {
                for (Type type = copy.GetType(); type != null; type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        field.SetValue(copy, Remap(field.GetValue(copy), copies));
                    }
                }
            }
            // The copy keeps the original's name, while Unity appends "(Clone)" to it.
            var root = (GameObject)copies[original];
            root.transform.SetParent(parent, false);
            // The rotation argument is never read here, while Unity applies it to the copy.
            root.transform.position = position;
            foreach (var gameObject in Hierarchy(root))
            {
                Engine.SceneObjects.Add(gameObject);
                foreach (var component in gameObject.components) Engine.Call(component, "Awake");
            }
            return root;
        }

        public static void Destroy(Object obj)
        {
            // Destroying a component here destroys its whole GameObject, at once and without
            // calling OnDestroy. Unity removes only that component, finishes destruction after the
            // current frame's update, and calls OnDestroy.
            GameObject gameObject = obj is Component component ? component.gameObject : obj as GameObject;
            if (gameObject == null) return;
            foreach (var child in Hierarchy(gameObject))
            {
                child.destroyed = true;
                foreach (var part in child.components) part.destroyed = true;
                Engine.SceneObjects.Remove(child);
            }
            gameObject.transform.SetParent(null, true);
        }

        internal static List<GameObject> Hierarchy(GameObject root)
        {
            var all = new List<GameObject> { root };
            foreach (var child in root.transform.children.ToArray()) all.AddRange(Hierarchy(child.gameObject));
            return all;
        }

        private Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy._instanceId = ++_nextInstanceId;
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> copies)
        {
            if (value is Object obj) return copies.TryGetValue(obj, out Object copy) ? copy : obj;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                var copyArray = (Array)array.Clone();
                for (int i = 0; i < copyArray.Length; i++) copyArray.SetValue(Remap(copyArray.GetValue(i), copies), i);
                return copyArray;
            }
            if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var copyList = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copyList.Add(Remap(item, copies));
                return copyList;
            }
            return value;
        }

        private static Object Alive(Object obj) => obj is null || obj.destroyed ? null : obj;

        public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _instanceId;
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.SceneObjects.Add(this);
        }

        public Transform transform { get; private set; }

        /// <summary>Creates the component and calls its Awake, private too.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => Hierarchy(this).SelectMany(o => o.components).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.Stop(routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int resumeFrame;
        internal float resumeTime;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Transform _parent;
        internal List<Transform> children = new List<Transform>();

        public Transform parent => _parent;

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent == null ? value : value - _parent.position;
        }

        /// <summary>
        /// right and forward are always the world +x and +z axes here, while Unity turns them by
        /// the transform's rotation.
        /// </summary>
        public Vector3 right => Vector3.right;

        public Vector3 forward => Vector3.forward;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?.children.Remove(this);
            _parent = parent;
            _parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 localPoint) => position + localPoint;

        public Vector3 InverseTransformPoint(Vector3 worldPoint) => worldPoint - position;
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float sqrMagnitude => x * x + y * y;
    }

    public struct Quaternion
    {
        public static Quaternion identity => default(Quaternion);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public bool Contains(Vector3 point)
        {
            Vector3 d = point - center;
            return Math.Abs(d.x) <= size.x / 2f && Math.Abs(d.y) <= size.y / 2f && Math.Abs(d.z) <= size.z / 2f;
        }
    }

    /// <summary>A box around its transform's position.</summary>
    public class Collider : Component
    {
        public Vector3 size;

        public Bounds bounds => new Bounds(transform.position, size);
    }

    /// <summary>Moves its transform; the ground is the plane y = 0.</summary>
    public class CharacterController : Component
    {
        public bool isGrounded => transform.position.y <= 0f;

        public void Move(Vector3 motion)
        {
            Vector3 next = transform.position + motion;
            if (next.y < 0f) next.y = 0f;
            transform.position = next;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    /// <summary>Plays no animation.</summary>
    public class Animator : Behaviour
    {
        public void SetBool(string name, bool value)
        {
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
    }
}
