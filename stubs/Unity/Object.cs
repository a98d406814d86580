// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform, ScriptableObject), written from this plug-in's calls;
// not the real engine. Objects live in one scene; Engine.Frame runs their messages.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Models engine objects that count as null once destroyed, GameObjects that keep their
    /// Transform first in their component list, a parent-child transform tree whose world values
    /// are computed from the parent chain, and a static Scene registry. Scene wakes components by
    /// reflection as they are added or as their hierarchy turns active: Awake first, then OnEnable
    /// when they are enabled. It sends OnEnable or OnDisable on later activity changes, and
    /// OnDisable and OnDestroy when awoken components are destroyed. Destroy only queues an object
    /// with a due time, which EndOfFrame destroys once due, while DestroyImmediate acts at once.
    /// Instantiate rebuilds a hierarchy, maps each original to its copy, copies serialized fields
    /// through that map, then wakes the active copies.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        /// <summary>Live objects that are neither GameObjects nor components (assets), for Resources.FindObjectsOfTypeAll.</summary>
        internal static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        public Object() { if (!(this is Component) && !(this is GameObject)) assets.Add(new WeakReference<Object>(this)); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Returns the name alone, whereas Unity's Object.ToString also appends the type in
        /// parentheses, as in "Cube (UnityEngine.GameObject)", so text built from it differs here.
        /// </summary>
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;

        /// <summary>A destroyed object compares equal to null and converts to false.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            bool aLive = a, bLive = b;
            return !aLive && !bLive;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Scene.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj) Scene.DestroyNow(obj); }
        /// <summary>
        /// Empty in this stub, whereas Unity keeps the target's root object alive across scene
        /// loads; here Scene.Clear still destroys it like any other object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Scene.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Scene.Clone(original, parent, null, null);
        /// <summary>
        /// worldPositionStays is ignored here: the copy always keeps the original's local position
        /// and rotation under the new parent, as Unity does for false, whereas Unity given true
        /// keeps the original's world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Scene.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Scene.Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Scene.Clone(original, parent, position, rotation);
        public static Object Instantiate(Object original) => Scene.Clone(original, null, null, null);

        public static T[] FindObjectsOfType<T>() where T : Object => Scene.Find<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Scene.Find<T>(includeInactive).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Scene.Find<T>(false).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored in both FindObjectsByType overloads: results come in the order
        /// the GameObjects were registered and their components listed, whereas Unity sorts by
        /// instance ID when given InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Scene.Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Scene.Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        /// <summary>Called when the object is destroyed, after OnDestroy.</summary>
        internal virtual void Destroyed() { destroyed = true; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Scene.Message(so, "Awake"); Scene.Message(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        Transform transformValue;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            transformValue = rect ? new RectTransform() : new Transform();
            transformValue.Attach(this);
            this.components.Add(transformValue);
            Scene.Register(this);
            foreach (var type in components ?? Type.EmptyTypes) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform => transformValue;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transformValue.parent == null || transformValue.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            Scene.ActiveChanged(this, was);
        }

        internal void SetActiveQuiet(bool value) => activeSelfValue = value;
        internal void SetTransform(Transform t) { components.Remove(transformValue); transformValue = t; components.Insert(0, t); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transformValue;
            if (componentType == typeof(RectTransform))
            {
                if (transformValue is RectTransform existing) return existing;
                var rt = new RectTransform();
                rt.Adopt(transformValue);
                rt.Attach(this);
                SetTransform(rt);
                return rt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            components.Add(c);
            Scene.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (component as Object); }
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Scene.Below(this, includeInactive).SelectMany(g => g.components).FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Scene.Below(this, includeInactive).SelectMany(g => g.components).Where(c => c && c is T).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transformValue; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (var go in Scene.Objects())
            {
                if (!go.activeInHierarchy) continue;
                if (name.Contains('/') ? Scene.Path(go).EndsWith(name.TrimStart('/')) : go.name == name) return go;
            }
            return null;
        }

        /// <summary>
        /// Does nothing when no component has the method, whereas Unity's SendMessage, which
        /// requires a receiver by default, logs an error in that case.
        /// </summary>
        public void SendMessage(string methodName) { foreach (var c in components.ToArray()) Scene.Message(c, methodName); }

        internal override void Destroyed()
        {
            base.Destroyed();
            foreach (var c in components) c.Destroyed();
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.CompareTag(tag);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => owner.SendMessage(methodName);
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy && Scene.Awoken(this)) Scene.Message(this, value ? "OnEnable" : "OnDisable");
            }
        }
        internal void SetEnabledQuiet(bool value) => enabledValue = value;
        public bool isActiveAndEnabled => this && enabledValue && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal sealed class Timer { internal string Method; internal float Due; internal float Repeat = -1f; }
        internal readonly List<Timer> timers = new List<Timer>();

        public void Invoke(string methodName, float time) => timers.Add(new Timer { Method = methodName, Due = Time.time + time });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => timers.Add(new Timer { Method = methodName, Due = Time.time + time, Repeat = repeatRate });
        public void CancelInvoke() => timers.Clear();
        public void CancelInvoke(string methodName) => timers.RemoveAll(t => t.Method == methodName);
        public bool IsInvoking(string methodName) => timers.Any(t => t.Method == methodName);
        public bool IsInvoking() => timers.Count > 0;
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void Adopt(Transform old)
        {
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            parentValue = old.parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            foreach (var c in old.children) { children.Add(c); c.parentValue = this; }
        }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            for (var t = p; t != null; t = t.parentValue) if (t == this) return;
            Vector3 pos = position; Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            Scene.ActiveChanged(gameObject, was);
        }
        internal void SetParentQuiet(Transform p) { parentValue?.children.Remove(this); parentValue = p; p?.children.Add(this); }
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            var list = parentValue.children; list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentValue) if (t == p) return true; return false; }

        /// <summary>Finds a child by name, or by a path of names joined with '/'.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0f ? local.x / s.x : 0f, s.y != 0f ? local.y / s.y : 0f, s.z != 0f ? local.z / s.z : 0f);
        }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    /// <summary>
    /// A rectangle in its parent's rectangle: anchors, pivot, size and position. Sizes resolve
    /// against the parent's rect (the screen at the root).
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
        public Rect rect
        {
            get
            {
                var ps = ParentSize;
                var size = new Vector2((anchorMax.x - anchorMin.x) * ps.x + sizeDelta.x, (anchorMax.y - anchorMin.y) * ps.y + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        /// <summary>Corners in world space: bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    /// <summary>
    /// The one scene of the stand-in: every live GameObject, the messages the engine sends to
    /// components, cloning and destruction.
    /// </summary>
    internal static class Scene
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly HashSet<Component> awoken = new HashSet<Component>();
        internal static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static IEnumerable<GameObject> Objects() => objects.ToArray();
        internal static bool Awoken(Component c) => awoken.Contains(c);
        internal static string Path(GameObject go) => go.transform.parent == null ? go.name : Path(go.transform.parent.gameObject) + "/" + go.name;

        internal static IEnumerable<GameObject> Below(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            yield return go;
            foreach (var child in go.transform.children.ToArray())
                foreach (var g in Below(child.gameObject, includeInactive)) yield return g;
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive)
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray()) if (c is T t && c) yield return t;
            }
        }

        /// <summary>Calls a message method (any access level, declared anywhere up the hierarchy).</summary>
        internal static void Message(Object target, string method)
        {
            var m = MessageMethod(target.GetType(), method);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static MethodInfo MessageMethod(Type type, string method)
        {
            if (messages.TryGetValue((type, method), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, method)] = m;
        }

        internal static void ComponentAdded(Component c)
        {
            if (c.gameObject.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (c.destroyed || awoken.Contains(c)) return;
            awoken.Add(c);
            Message(c, "Awake");
            if (!c.destroyed && (!(c is Behaviour b) || b.enabled)) Message(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was == now) return;
            foreach (var g in Below(go, true))
            {
                if (g != go && !g.activeSelf) continue;
                foreach (var c in g.components.ToArray())
                {
                    if (now && !awoken.Contains(c)) Wake(c);
                    else if (awoken.Contains(c) && (!(c is Behaviour b) || b.enabled)) Message(c, now ? "OnEnable" : "OnDisable");
                }
            }
        }

        internal static void QueueDestroy(Object obj, float delay) => doomed.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (var c in go.components.ToArray()) Unload(c);
                    go.transform.parent?.children.Remove(go.transform);
                    objects.Remove(go);
                    go.Destroyed();
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    Unload(c);
                    c.gameObject?.components.Remove(c);
                    break;
                default:
                    Message(obj, "OnDestroy");
                    obj.Destroyed();
                    break;
            }
        }

        static void Unload(Component c)
        {
            if (c.destroyed) return;
            if (awoken.Contains(c))
            {
                if (c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)) Message(c, "OnDisable");
                Message(c, "OnDestroy");
            }
            awoken.Remove(c); started.Remove(c);
            c.Destroyed();
        }

        internal static void EndOfFrame()
        {
            var due = doomed.Where(d => d.Value <= Time.time).ToList();
            doomed.RemoveAll(d => d.Value <= Time.time);
            foreach (var d in due) DestroyNow(d.Key);
        }

        /// <summary>Components that receive frame messages: live, awake, enabled, active.</summary>
        internal static List<Component> Running()
        {
            var list = new List<Component>();
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c && awoken.Contains(c) && (!(c is Behaviour b) || b.enabled)) list.Add(c);
            return list;
        }

        /// <summary>Removes every object; tests start each run from an empty scene.</summary>
        internal static void Clear()
        {
            foreach (var go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); awoken.Clear(); started.Clear(); doomed.Clear();
        }

        // ---- Instantiate: copies a GameObject with its children and components. Public fields
        // are copied (serializable classes and lists deeply, engine objects by reference);
        // references into the copied hierarchy point at the copies. Private fields keep their
        // initial values, as a fresh component has them.

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            var t = clone.transform;
            var srcT = source.transform;
            if (parent != null) { t.SetParentQuiet(parent); }
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation ?? Quaternion.identity; }
            else if (parent == null) { t.localPosition = srcT.position; t.localRotation = srcT.rotation; }
            foreach (var pair in map.ToArray())
                if (pair.Key is Component oc && !(oc is Transform)) CopyFields(oc, pair.Value, map);
            if (clone.activeInHierarchy) foreach (var go in Below(clone, false)) foreach (var c in go.components.ToArray()) Wake(c);
            return original is GameObject ? clone : (Object)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            if (source.transform is RectTransform srt)
            {
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = srt.anchorMin; rt.anchorMax = srt.anchorMax; rt.pivot = srt.pivot; rt.sizeDelta = srt.sizeDelta;
            }
            go.SetActiveQuiet(source.activeSelf);
            go.layer = source.layer; go.tag = source.tag; go.hideFlags = source.hideFlags;
            map[source] = go; map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                go.components.Add(copy);
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledQuiet(b.enabled);
                map[c] = copy;
            }
            foreach (var child in source.transform.children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.SetParentQuiet(go.transform);
                cc.transform.localPosition = child.localPosition; cc.transform.localRotation = child.localRotation;
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(Serialized));
            return fields[type] = list.ToArray();
        }

        /// <summary>Public or [SerializeField] fields of a kind the engine saves: not dictionaries, sets or delegates.</summary>
        static bool Serialized(FieldInfo f)
        {
            if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || f.IsInitOnly || f.IsNotSerialized) return false;
            var t = f.FieldType;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            return !typeof(IEnumerable).IsAssignableFrom(t) || t == typeof(string) || t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = v.GetType();
            if (type.IsValueType || v is string || v is Type) return v;
            if (map.TryGetValue(v, out var seen)) return seen;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[v] = list;
                foreach (var item in (IList)v) list.Add(CopyValue(item, map));
                return list;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false)) return v;
            var clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            map[v] = clone;
            CopyFields(v, clone, map);
            return clone;
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }

    /// <summary>Marks a private field that Instantiate copies.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
