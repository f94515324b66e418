// Stand-in for the Unity engine (UnityEngine.CoreModule): Unity is not rebuilt; only what the SDK
// and its example host call. Objects, game objects, components, transforms, coroutines and the
// engine internals that EngineHost (Host.cs) drives frame by frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        private readonly int m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_destroyPending;

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() { return m_name; }

        internal virtual void SetName(string value) { m_name = value; }

        public int GetInstanceID() { return m_instanceId; }

        // Unity's fake null: a destroyed object compares equal to null.
        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && IsNull(this);
        }

        public override int GetHashCode() { return m_instanceId; }

        public override string ToString() { return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")"; }

        /// <summary>Destroyed at the end of the current frame (of the next one when called between frames).</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.m_destroyPending) return;
            obj.m_destroyPending = true;
            Engine.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) Engine.DestroyNow(obj);
        }

        /// <summary>There are no scenes to load here, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        /// <summary>
        /// Nothing in this class changes m_activeSelf after its initialiser, and there is no
        /// SetActive, so activeSelf stays true and every object is active in hierarchy. In Unity,
        /// SetActive(false) deactivates an object and its children.
        /// </summary>
        private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.GameObjects.Add(this);
            m_transform = (Transform)Engine.Construct(this, typeof(Transform));
            m_components.Add(m_transform);
        }

        public Transform transform { get { return m_transform; } }

        /// <summary>Physics.Raycast tests (layerMask &amp; (1 &lt;&lt; layer)) != 0.</summary>
        public int layer { get; }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy); }
        }

        // The object's Transform is replaced by a RectTransform (keeping its local pose, parent and
        // children) when the first UI component (Canvas, Graphic, GraphicRaycaster) or a
        // RectTransform itself is added, as Unity does when a RectTransform is added.
        public T AddComponent<T>() where T : Component
        {
            Type type = typeof(T);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform)) EnsureRectTransform();
                return m_transform as T;
            }
            // Only the RectTransform is supplied here. In Unity, the RequireComponent attributes
            // also add a Canvas along with a GraphicRaycaster and a CanvasRenderer along with a
            // Graphic. Here no other component is added.
            if (Engine.IsUiComponent(type)) EnsureRectTransform();
            Component c = Engine.Construct(this, type);
            m_components.Add(c);
            Engine.Components.Add(c);
            if (activeInHierarchy) Engine.Awaken(c);
            return (T)c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t) return t;
            }
            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        private void EnsureRectTransform()
        {
            if (m_transform is RectTransform) return;
            Transform old = m_transform;
            var rt = (RectTransform)Engine.Construct(this, typeof(RectTransform));
            rt.m_localPosition = old.m_localPosition;
            rt.m_localRotation = old.m_localRotation;
            rt.m_localScale = old.m_localScale;
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            rt.m_children.AddRange(old.m_children);
            foreach (Transform child in rt.m_children) child.m_parent = rt;
            m_components[m_components.IndexOf(old)] = rt;
            old.m_destroyed = true;
            m_transform = rt;
        }
    }

    public class Component : Object
    {
        internal readonly GameObject m_gameObject;
        internal bool m_awake;
        internal bool m_started;

        /// <summary>
        /// A component built with new outside AddComponent takes whatever owner Engine.Construct
        /// has set on this thread, which is null outside AddComponent, and no warning is logged.
        /// Unity warns when a MonoBehaviour is created with new.
        /// </summary>
        public Component()
        {
            // AddComponent constructs through Engine.Construct, which names the owner here so that
            // gameObject is set before any field initialiser or constructor body of a subclass runs.
            m_gameObject = Engine.ConstructingOwner;
        }

        public GameObject gameObject { get { return m_gameObject; } }

        public Transform transform { get { return m_gameObject != null ? m_gameObject.transform : null; } }

        internal override string GetName() { return m_gameObject != null ? m_gameObject.name : base.GetName(); }

        internal override void SetName(string value)
        {
            if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value);
        }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        /// <summary>Engine messages for built-in components (cameras, players, event systems).</summary>
        internal virtual void Message(Msg msg) { }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_enableCalled;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!m_awake || m_destroyed || !gameObject.activeInHierarchy) return;
                if (value) Engine.Enable(this); else Engine.Disable(this);
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly ConcurrentDictionary<(Type, Msg), MethodInfo> s_messages =
            new ConcurrentDictionary<(Type, Msg), MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (gameObject == null || !gameObject.activeInHierarchy || m_destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Engine.Coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_owner == this) routine.m_done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in Engine.Coroutines)
            {
                if (co.m_owner == this) co.m_done = true;
            }
        }

        // Message methods are found by name on the component's type or its base classes (private,
        // protected or public, no parameters), the most derived declaration first.
        internal override void Message(Msg msg)
        {
            MethodInfo method = s_messages.GetOrAdd((GetType(), msg), key => FindMessage(key.Item1, key.Item2.ToString()));
            if (method == null) return;
            object result = method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            if (msg == Msg.Start && result is IEnumerator routine) StartCoroutine(routine);
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }

        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }

        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        /// <summary>
        /// This multiplies the parents' scales component by component and ignores rotation, so with
        /// a rotated parent and non-uniform scale it can differ from Unity's lossyScale, which is
        /// taken from the world matrix. Here it is internal rather than public.
        /// </summary>
        internal Vector3 lossyScale
        {
            get { return m_parent == null ? m_localScale : Vector3.Mul(m_parent.lossyScale, m_localScale); }
        }

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value); }
        }

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here. Unity throws a
        /// UnityException saying the transform child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) { return m_children[index]; }

        /// <summary>Keeps the world position, rotation and scale, like Unity's SetParent(p, true).</summary>
        public void SetParent(Transform p)
        {
            if (p == null) p = null;
            if (p == m_parent) return;
            for (Transform t = p; t != null; t = t.m_parent)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot make '" + name + "' a child of itself or of one of its children.");
                    return;
                }
            }
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            position = worldPosition;
            rotation = worldRotation;
            m_localScale = p == null ? worldScale : Vector3.Div(worldScale, p.lossyScale);
            Engine.ActiveChanged(gameObject, wasActive);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 v = m_localPosition + m_localRotation * Vector3.Mul(m_localScale, point);
            return m_parent == null ? v : m_parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 v = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            return Vector3.Div(Quaternion.Inverse(m_localRotation) * (v - m_localPosition), m_localScale);
        }

        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Centred on the pivot (the pivot is always the centre here; anchors are not modelled).</summary>
        public Rect rect { get { return new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y); } }
    }

    // ---- Coroutines and yield instructions -------------------------------------------------------

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_waitOn;
        internal bool m_done;
        internal int m_lastStepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal bool Ready
        {
            get
            {
                // Unity gives its own yield instructions their own timing, such as waiting
                // seconds, the end of the frame or the next physics step. Here any yielded object
                // that is not an AsyncOperation, a Coroutine or an IEnumerator only delays to the
                // next frame, as null does.
                switch (m_waitOn)
                {
                    case AsyncOperation op: return op.isDone;
                    case Coroutine co: return co.m_done;
                    default: return true; // null (and anything else): the next frame
                }
            }
        }

        // Runs until the routine yields something to wait on. A yielded IEnumerator (a
        // CustomYieldInstruction too) runs nested; when it ends its parent continues at once.
        internal void Step()
        {
            m_lastStepFrame = Time.frameCount;
            while (!m_done)
            {
                if (m_stack.Count == 0)
                {
                    m_done = true;
                    return;
                }
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    m_done = true;
                    Debug.LogException(e);
                    return;
                }
                if (!moved)
                {
                    m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_waitOn = current;
                return;
            }
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext() { return keepWaiting; }

        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_until = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; }

        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0) m_until = Time.Realtime + waitTime;
                bool wait = Time.Realtime < m_until;
                if (!wait) m_until = -1;
                return wait;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_predicate;

        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }

        public override bool keepWaiting { get { return !m_predicate(); } }
    }

    /// <summary>
    /// Only isDone is modelled, and only code in this assembly can set it. Unity's AsyncOperation
    /// also reports progress and raises a completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    // ---- Engine internals ------------------------------------------------------------------------

    internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }

    internal static class Engine
    {
        [ThreadStatic] internal static GameObject ConstructingOwner;
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>(); // creation order
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroys = new List<Object>();
        internal static readonly ConcurrentQueue<Action> MainThread = new ConcurrentQueue<Action>();
        internal static bool InFrame;

        internal static Component Construct(GameObject owner, Type type)
        {
            GameObject previous = ConstructingOwner;
            ConstructingOwner = owner;
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            finally
            {
                ConstructingOwner = previous;
            }
        }

        internal static bool IsUiComponent(Type t)
        {
            return typeof(Canvas).IsAssignableFrom(t) || typeof(UI.Graphic).IsAssignableFrom(t) || typeof(UI.GraphicRaycaster).IsAssignableFrom(t);
        }

        /// <summary>Runs an action on the engine thread at the next frame (results of background work).</summary>
        internal static void Post(Action action) { MainThread.Enqueue(action); }

        internal static void DrainMainThread()
        {
            while (MainThread.TryDequeue(out Action action)) Guard(action);
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static void Send(Component c, Msg msg)
        {
            try
            {
                c.Message(msg);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static bool IsLive(Component c) { return !c.m_destroyed && c.m_gameObject != null && !c.m_gameObject.m_destroyed; }

        internal static void Enable(Behaviour b)
        {
            if (b.m_enableCalled) return;
            b.m_enableCalled = true;
            Send(b, Msg.OnEnable);
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.m_enableCalled) return;
            b.m_enableCalled = false;
            Send(b, Msg.OnDisable);
        }

        /// <summary>Awake then OnEnable (when enabled) for a component whose object is active.</summary>
        internal static void Awaken(Component c)
        {
            if (!c.m_awake)
            {
                c.m_awake = true;
                Send(c, Msg.Awake);
            }
            if (c is Behaviour b && b.enabled && IsLive(b) && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            if (now) Activate(go); else Deactivate(go);
        }

        private static void Activate(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (IsLive(c) && go.activeInHierarchy) Awaken(c);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                if (child.gameObject.activeSelf) Activate(child.gameObject);
            }
        }

        private static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is Behaviour b) Disable(b);
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    DestroyTree(go);
                    Transform parent = go.transform.m_parent;
                    if (parent != null) parent.m_children.Remove(go.transform);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    if (c is Behaviour b) Disable(b);
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    if (c.m_awake) Send(c, Msg.OnDestroy);
                    c.m_destroyed = true;
                    c.gameObject?.m_components.Remove(c);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c.m_awake && !(c is Transform)) Send(c, Msg.OnDestroy);
            }
            foreach (Transform child in go.transform.m_children.ToArray()) DestroyTree(child.gameObject);
            foreach (Component c in go.m_components) c.m_destroyed = true;
            go.m_destroyed = true;
            GameObjects.Remove(go);
        }

        internal static void ProcessPendingDestroys()
        {
            // OnDestroy may destroy more objects: those go in the same pass (bounded, in case of a loop).
            for (int round = 0; round < 16 && PendingDestroys.Count > 0; round++)
            {
                Object[] batch = PendingDestroys.ToArray();
                PendingDestroys.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }
    }
}

namespace JetBrains.Annotations
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PublicAPIAttribute : Attribute
    {
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private readonly T[] m_items;

        internal NativeArray(T[] items) { m_items = items; }

        /// <summary>
        /// This indexer is read-only and there is no Length. Unity's NativeArray indexer can also
        /// be set.
        /// </summary>
        public T this[int index] { get { return m_items[index]; } }

        /// <summary>
        /// This does nothing, so the items stay readable after Dispose. Unity frees the native
        /// memory, and with safety checks on it throws when the array is used after Dispose.
        /// </summary>
        public void Dispose() { }
    }
}
