// Stand-in for the engine's core object model (Object, GameObject, Component, Transform, MonoBehaviour, frame loop), written from this mod's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public readonly Type m_Type0; public RequireComponent(Type t) => m_Type0 = t; }

    public class Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private int instanceId;
        private string objectName = "";

        public Object() { Register(); }
        internal void Register() { instanceId = --nextId; destroyed = false; Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;

        internal static bool IsAlive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aa = IsAlive(a), ba = IsAlive(b);
            if (!aa || !ba) return !aa && !ba;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // --- creation ---
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)CloneObject(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneObject(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => CloneObject(original, null, false, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Type type = original.GetType();
                ConstructorInfo copier = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { type }, null);
                Object copy;
                if (copier != null) copy = (Object)copier.Invoke(new object[] { original });
                else
                {
                    copy = (Object)RuntimeHelpers.GetUninitializedObject(type);
                    copy.Register();
                    CopyFields(original, copy, type, null);
                }
                copy.hideFlags = original.hideFlags;
                copy.objectName = original.objectName + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = GameObject.CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform))
                    CopyFields(c, (Component)pair.Value, c.GetType(), map);
            foreach (var pair in map)
                if (pair.Key is Transform t) ((Transform)pair.Value).CopyLocal(t);
            if (parent != null) root.transform.SetParent(parent, worldStays);
            if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation.Value);
            root.Activate();
            return original is GameObject ? root : (Object)map[original];
        }

        // Copies every instance field declared below the stand-in base classes (their own state is set by the cloner).
        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            // Every instance field is copied, private and unserialized ones included. Remap hands
            // back the same reference for dictionaries, primitive arrays and other collections
            // that are not lists, so a clone shares those with its original. Unity copies only
            // serialized fields and leaves the others at their initial values.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
            if (from is Behaviour b) ((Behaviour)to).enabledFlag = b.enabledFlag;
        }

        // Engine objects inside the copied tree are pointed at their copies; serializable plain classes,
        // their arrays and lists are copied by value, as the engine's serializer does.
        private static object Remap(object value, Dictionary<object, object> map, int depth = 0)
        {
            if (value == null || map == null || depth > 10) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            Type vt = value.GetType();
            if (value is Array array && !vt.GetElementType().IsPrimitive)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (object item in (IList)value) list.Add(Remap(item, map, depth + 1));
                return list;
            }
            if (vt.IsClass && !(value is Object) && !(value is string) && vt.IsSerializable && vt.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(vt))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(vt);
                for (Type t = vt; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, Remap(f.GetValue(value), map, depth + 1));
                return copy;
            }
            return value;
        }

        // --- destruction ---
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// A delay of zero or less destroys the object at once, and so does Destroy without a
        /// delay. Unity always defers destruction until after the current Update loop, so the
        /// object stays usable until then.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) { DestroyImmediate(obj); return; }
            StandInLoop.Delayed.Add((Time.time + t, obj));
        }
        public static void DestroyImmediate(Object obj) { if (IsAlive(obj)) obj.DestroySelf(); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        internal virtual void DestroySelf() { destroyed = true; Live.Remove(this); }
        /// <summary>
        /// The body is empty here. Unity moves the object into a scene that is kept across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // --- lookup over live objects ---
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => IsAlive(o) && FindableActive(o)).ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => Live.Where(o => IsAlive(o) && type.IsInstanceOfType(o) && FindableActive(o)).ToArray();
        private static bool FindableActive(Object o) => o is GameObject g ? g.activeInHierarchy : !(o is Component c) || c.gameObject.activeInHierarchy;
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type);
        public Component GetComponentInChildren(Type type) => owner.GetComponentInChildren(type);

        internal override void DestroySelf()
        {
            // Destroying a Transform takes its whole object down here. Unity refuses to destroy a
            // Transform component and logs an error instead.
            if (this is Transform) { owner?.DestroySelfTree(); return; }
            if (this is MonoBehaviour mb && mb.awoken && mb.enabledFlag && owner != null && owner.activeInHierarchy) StandInLoop.Invoke(mb, "OnDisable");
            StandInLoop.CallDestroy(this);
            owner?.components.Remove(this);
            base.DestroySelf();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (owner != null && owner.activeInHierarchy && this is MonoBehaviour mb && mb.awoken)
                    StandInLoop.Invoke(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        /// <summary>
        /// On an inactive object the routine is created and then quietly marked done at its first
        /// step. Unity logs an error and does not start it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
        public void Invoke(string methodName, float time) => StandInLoop.Delayed.Add((Time.time + time, new DelayedCall(this, methodName)));
    }

    internal sealed class DelayedCall
    {
        internal readonly MonoBehaviour owner; internal readonly string method;
        internal DelayedCall(MonoBehaviour owner, string method) { this.owner = owner; this.method = method; }
    }

    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float waitUntil = float.MinValue;
        private Coroutine waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal void Step()
        {
            if (done) return;
            if (!Object.IsAlive(owner) || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (Time.time < waitUntil || (waitFor != null && !waitFor.done)) return;
            waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: waitUntil = Time.time + w.seconds; return;
                    case Coroutine c: waitFor = c; return;
                    case IEnumerator inner: stack.Push(inner); continue;
                    default: return;
                }
            }
            done = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private readonly Transform trans;
        private bool activeSelfFlag = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, (Type)null) { }
        public GameObject(string name, params Type[] components) : this(name, components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)))
        {
            foreach (Type t in components) AddComponent(t);
        }
        private GameObject(string name, Type transformType)
        {
            this.name = name;
            // A RectTransform, when asked for, takes the place of the plain transform.
            trans = transformType == null ? new Transform() : (Transform)Activator.CreateInstance(transformType, true);
            trans.owner = this;
            components.Add(trans);
        }

        public Transform transform => trans;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (trans.parent == null || trans.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            if (was) foreach (GameObject g in Tree(false)) g.SendDisable();
            activeSelfFlag = value;
            if (!was && activeInHierarchy) Activate();
        }

        // Runs Awake (once) then OnEnable on every component of the active part of this tree.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            var list = Tree(false).ToList();
            foreach (GameObject g in list)
                foreach (Component c in g.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.awoken && IsAlive(mb) && g.activeInHierarchy) { mb.awoken = true; StandInLoop.Invoke(mb, "Awake"); }
            foreach (GameObject g in list)
                foreach (Component c in g.components.ToArray())
                    if (c is MonoBehaviour mb && mb.enabledFlag && IsAlive(mb) && g.activeInHierarchy) StandInLoop.Invoke(mb, "OnEnable");
        }

        private void SendDisable()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && mb.enabledFlag)
                {
                    StandInLoop.Invoke(mb, "OnDisable");
                    mb.StopAllCoroutines();
                }
        }

        // Walks this object and its descendants; inactive branches are skipped unless includeInactive.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in trans.children.ToArray())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && type.IsInstanceOfType(trans)) return trans;
            // As the engine does, a required component comes first when the object lacks it.
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.awoken = true;
                StandInLoop.Invoke(mb, "Awake");
                if (IsAlive(mb) && mb.enabledFlag) StandInLoop.Invoke(mb, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => IsAlive(c) && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => IsAlive(c)).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => Tree(false).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        private IEnumerable<GameObject> Ancestry(bool includeInactive)
        {
            for (Transform t = trans; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => Ancestry(false).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ancestry(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        /// <summary>
        /// Only whole names match here. Unity also reads a name that contains '/' as a path through
        /// the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => IsAlive(g) && g.activeInHierarchy && g.name == name);

        internal static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, source.trans.GetType()) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags, isStatic = source.isStatic };
            copy.activeSelfFlag = source.activeSelfFlag;
            map[source] = copy;
            map[source.trans] = copy.trans;
            foreach (Component c in source.components)
            {
                if (c is Transform || !IsAlive(c)) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.owner = copy;
                copy.components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in source.trans.children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.trans.parentT = copy.trans;
                copy.trans.children.Add(cc.trans);
            }
            return copy;
        }

        internal override void DestroySelf() => DestroySelfTree();
        internal void DestroySelfTree()
        {
            if (destroyed) return;
            if (activeInHierarchy) SendDisable();
            foreach (Transform child in trans.children.ToArray()) child.gameObject.DestroySelfTree();
            foreach (Component c in components.ToArray())
            {
                if (c is Transform) continue;
                StandInLoop.CallDestroy(c);
                c.destroyed = true; Live.Remove(c);
            }
            trans.SetParent(null, true);
            trans.destroyed = true; Live.Remove(trans);
            destroyed = true; Live.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos = Vector3.zero;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        internal virtual void CopyLocal(Transform t) { localPos = t.localPos; localRot = t.localRot; localScl = t.localScl; }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p == parentT) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scl = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(scl.x, ps.x), Div(scl.y, ps.y), Div(scl.z, ps.z));
            }
            // Only becoming active is handled. Moving an active object under an inactive parent
            // sends no OnDisable here, whereas Unity disables it.
            if (!wasActive && gameObject.activeInHierarchy) gameObject.Activate();
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPos + localRot * Vector3.Scale(localScl, p);
            return parentT == null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = parentT == null ? p : parentT.InverseTransformPoint(p);
            return InvScale(Quaternion.Inverse(localRot) * (local - localPos));
        }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = localRot * Vector3.Scale(localScl, v);
            return parentT == null ? local : parentT.TransformVector(local);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 local = parentT == null ? v : parentT.InverseTransformVector(v);
            return InvScale(Quaternion.Inverse(localRot) * local);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        private Vector3 InvScale(Vector3 v) => new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
        public void LookAt(Transform target) => LookAt(target.position);
        public void Rotate(Vector3 eulers) => localRotation = localRot * Quaternion.Euler(eulers);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static double unscaledTimeAsDouble => time;
        public static int frameCount { get; internal set; }
    }

    // The stand-in frame loop: tests and the example host advance the world with Run.
    public static class StandInLoop
    {
        internal static readonly List<(float at, object target)> Delayed = new List<(float, object)>();
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string method)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, method), out MethodInfo m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return cache[(type, method)] = m;
            }
        }

        internal static void Invoke(Component c, string method)
        {
            MethodInfo m = Find(c.GetType(), method);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void CallDestroy(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken) { Invoke(mb, "OnDestroy"); mb.StopAllCoroutines(); }
        }

        private static bool Runs(MonoBehaviour mb) => Object.IsAlive(mb) && mb.enabledFlag && mb.awoken && mb.gameObject.activeInHierarchy;

        public static void Run(int frames, float deltaTime = 0.02f)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.deltaTime = deltaTime;
                // The fixed step is set to each frame's step, and FixedUpdate runs exactly once
                // per frame. Unity runs FixedUpdate zero or more times per frame on its own fixed
                // timestep.
                Time.fixedDeltaTime = deltaTime;
                Time.time += deltaTime;
                Time.frameCount++;
                var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
                foreach (MonoBehaviour mb in behaviours)
                    if (!mb.started && Runs(mb)) { mb.started = true; Invoke(mb, "Start"); }
                foreach (MonoBehaviour mb in behaviours) if (mb.started && Runs(mb)) Invoke(mb, "FixedUpdate");
                foreach (MonoBehaviour mb in behaviours) if (mb.started && Runs(mb)) Invoke(mb, "Update");
                foreach (MonoBehaviour mb in behaviours)
                {
                    if (!Object.IsAlive(mb)) continue;
                    foreach (Coroutine c in mb.routines.ToArray()) { c.Step(); if (c.done) mb.routines.Remove(c); }
                }
                foreach (MonoBehaviour mb in behaviours) if (mb.started && Runs(mb)) Invoke(mb, "LateUpdate");
                foreach (var d in Delayed.Where(d => d.at <= Time.time).ToList())
                {
                    Delayed.Remove(d);
                    if (d.target is DelayedCall dc) { if (Object.IsAlive(dc.owner)) Invoke(dc.owner, dc.method); }
                    else Object.DestroyImmediate((Object)d.target);
                }
            }
        }
    }
}
