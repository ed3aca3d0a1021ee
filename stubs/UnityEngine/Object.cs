/*
 * Stand-in for the Unity engine's object model: Object with unique instance ids and Unity's null
 * rules (a destroyed object equals null and is false in `if (obj)`), GameObject, Component,
 * Behaviour, MonoBehaviour and Transform. AddComponent sends Awake at once on an active object (an
 * inactive one gets it when activated); Destroy sends OnDestroy at once. Only the members the
 * plugins, the game stand-in, the example host and the tests call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model for code that runs outside the engine. Each Object gets a
    /// counter-based id and compares equal to null once destroyed. GameObjects sit in a shared live
    /// list that FindObjectsOfType scans. Transforms link parent and child lists, which drive
    /// hierarchy walks and position math. Each MonoBehaviour keeps its own coroutines, which Step
    /// advances and StepCoroutines resumes once per frame.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        private string objectName = string.Empty;
        internal bool destroyed;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => instanceId;

        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// Destruction is immediate here, so the object compares equal to null as soon as this
        /// returns; Unity instead delays actual destruction until after the current frame's update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        /// <summary>
        /// Marks the root of the target's hierarchy to survive SceneManager.LoadScene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go)
            {
                go.transform.root.gameObject.keptOnLoad = true;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }

                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }

                foreach (Component c in go.components)
                {
                    if (c && type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                    }
                }
            }

            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        private bool selfActive = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene => SceneManager.SceneOf(this);

        /// <summary>
        /// This stub sends only Awake on activation, unlike Unity, which also sends OnEnable to
        /// enabled behaviours when an object becomes active and OnDisable when it goes inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            selfActive = value;
            if (activeInHierarchy)
            {
                foreach (Component c in GetComponentsInChildren<Component>(true))
                {
                    (c as MonoBehaviour)?.SendAwake();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy)
            {
                (component as MonoBehaviour)?.SendAwake();
            }

            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(typeof(T));
                if (c)
                {
                    return (T)(object)c;
                }
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            foreach (Component c in go.components)
            {
                if (c && c is T t)
                {
                    found.Add(t);
                }
            }

            foreach (Transform child in go.transform.children.ToArray())
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyNow();
            }

            foreach (Component c in components.ToArray())
            {
                if (c)
                {
                    c.DestroyNow();
                }
            }

            transform.parent = null;
            Live.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour b in gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                HostLoop.Send(b, methodName);
            }
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform on its own is silently ignored here, whereas Unity refuses it
            // and logs an error.
            if (this is Transform && !gameObject.destroyed)
            {
                return;
            }

            if (this is MonoBehaviour behaviour && behaviour.awoken)
            {
                behaviour.StopAllCoroutines();
                HostLoop.Send(behaviour, "OnDestroy");
            }

            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled in this stub sends no messages, unlike Unity, which calls OnEnable or
        /// OnDisable when the value changes on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void SendAwake()
        {
            if (awoken)
            {
                return;
            }

            awoken = true;
            HostLoop.Send(this, "Awake");
        }

        /// <summary>
        /// Runs the routine up to its first yield at once, as Unity does; the frame loop resumes it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine, Time.frameCount);
            coroutines.Add(coroutine);
            coroutine.Step(this);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            coroutines.Remove(coroutine);
        }

        public void StopAllCoroutines()
        {
            coroutines.Clear();
        }

        internal void StepCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.StartFrame != Time.frameCount && coroutines.Contains(coroutine))
                {
                    coroutine.Step(this);
                }
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator routine;
        private float resumeAt = float.MinValue;
        internal readonly int StartFrame;

        internal Coroutine(IEnumerator routine, int startFrame)
        {
            this.routine = routine;
            StartFrame = startFrame;
        }

        internal void Step(MonoBehaviour owner)
        {
            if (Time.time < resumeAt)
            {
                return;
            }

            bool more;
            try
            {
                more = routine.MoveNext();
            }
            catch (Exception e)
            {
                HostLoop.Report(e);
                more = false;
            }

            if (!more)
            {
                owner.coroutines.Remove(this);
                return;
            }

            // Only WaitForSeconds delays resumption in this stub, and any other yielded value,
            // including a Coroutine, resumes on the next step; in Unity, yielding a Coroutine
            // waits until that coroutine finishes.
            resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : float.MinValue;
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    }
}
