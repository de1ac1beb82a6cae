// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour, coroutines, Time, Input): not the real engine. One Frame.Step call, made by the
// host program, runs Start, Update, coroutines, LateUpdate, OnGUI and the end-of-frame destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every GameObject in Frame.Objects and delivers MonoBehaviour messages by reflection,
    /// finding parameterless methods by name and caching them per type. Frame.Step advances Time,
    /// then runs Start, FixedUpdate, Update, agent moves, coroutines, LateUpdate and OnGUI in
    /// object creation order, then clears input and runs due destroys. Instantiate copies
    /// components shallowly and repoints fields that referred into the source hierarchy. Destroyed
    /// objects compare equal to null, as in Unity.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        static int _nextId = 1;
        int _id = _nextId++;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => (this is Component c ? c.name : name) + " (" + GetType().FullName + ")";
        public static implicit operator bool(Object o) => !IsNull(o);
        static bool IsNull(Object o) => o is null || o.destroyed || (o is Component c && (c.gameObject is null || c.gameObject.destroyed));
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => _id;

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float delay) { if (o is not null) Frame.QueueDestroy(o, delay); }
        public static void DestroyImmediate(Object o) { if (o is not null) Frame.DestroyNow(o); }
        public static void DontDestroyOnLoad(Object o) { GameObject go = o as GameObject ?? (o as Component)?.gameObject; if (go != null) go.transform.root.gameObject.keepOnLoad = true; }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.Clone(go, parent);
            if (original is Component c) { GameObject copy = GameObject.Clone(c.gameObject, parent); return (T)(Object)copy.GetComponents<Component>()[Array.IndexOf(c.gameObject.GetComponents<Component>(), c)]; }
            var clone = (T)original.CloneShallow(); clone.name = original.name + "(Clone)"; return clone;
        }
        /// <summary>
        /// The instantiateInWorldSpace flag is ignored, so the copy always keeps the original's
        /// local values under the new parent, unlike Unity, which keeps the world pose when the
        /// flag is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => Instantiate(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing in this stub,
        /// unlike Unity, which returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Frame.Objects.ToArray().Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        internal object CloneShallow() { var copy = (Object)MemberwiseClone(); copy._id = _nextId++; return copy; } // a copy is a new object with its own id
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool keepOnLoad;
        bool _active = true;
        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.Attach(this); components.Add(transform);
            Frame.Objects.Add(this);
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy; _active = value;
            if (!was && activeInHierarchy) foreach (var b in transform.SelfAndDescendants().SelectMany(t => t.gameObject.components).OfType<MonoBehaviour>().ToList()) b.Activate();
            if (was && !activeInHierarchy) foreach (var b in transform.SelfAndDescendants().SelectMany(t => t.gameObject.components).OfType<MonoBehaviour>().ToList()) if (b.enabled) b.Call("OnDisable");
        }
        public bool CompareTag(string t) => tag == t;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this); components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>(); // as the engine does
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && c);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// Matches the exact name only, unlike Unity, which treats a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Frame.Objects.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>(); else go.AddComponent<BoxCollider>();
            return go;
        }
        /// <summary>As the engine does: a copy's fields that pointed inside the original now point to the matching parts of the copy.</summary>
        static void RemapInto(GameObject src, GameObject go)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            void Pair(GameObject a, GameObject b)
            {
                map[a] = b;
                for (int i = 0; i < a.components.Count; i++) map[a.components[i]] = b.components[i];
                List<Transform> ac = a.transform.Children.ToList(), bc = b.transform.Children.ToList();
                for (int i = 0; i < ac.Count; i++) Pair(ac[i].gameObject, bc[i].gameObject);
            }
            Pair(src, go);
            foreach (Component c in go.transform.SelfAndDescendants().SelectMany(t => t.gameObject.components))
                for (Type t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is object v && map.TryGetValue(v, out object m)) f.SetValue(c, m);
        }
        internal static GameObject Clone(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name + "(Clone)") { layer = src.layer, tag = src.tag, _active = false };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition; go.transform.localRotation = src.transform.localRotation; go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.CloneShallow(); copy.Attach(go); go.components.Add(copy);
                if (copy is MonoBehaviour mb) mb.ResetLifecycle();
            }
            foreach (Transform child in src.transform.Children.ToList())
            {
                GameObject c = Clone(child.gameObject, go.transform); c.name = child.gameObject.name;
            }
            RemapInto(src, go);
            go.SetActive(src._active);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public new string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        internal void Attach(GameObject go) => gameObject = go;
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        internal readonly List<Transform> Children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p; p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public void LookAt(Vector3 target) { if ((target - position).sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(target - position); }
        public void LookAt(Transform target) => LookAt(target.position);
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/')) { t = t.Children.FirstOrDefault(c => c.gameObject.name == part); if (t == null) return null; }
            return t;
        }
        internal IEnumerable<Transform> SelfAndDescendants() { yield return this; foreach (Transform c in Children.ToList()) foreach (Transform d in c.SelfAndDescendants()) yield return d; }
        internal new T GetComponentInChildren<T>(bool inactive) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        internal new T[] GetComponentsInChildren<T>(bool inactive) =>
            SelfAndDescendants().Where(t => inactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components).OfType<T>().Where(c => (c as Object)).ToArray();
        internal new T GetComponentInParent<T>() { for (Transform t = this; t != null; t = t._parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                { if (value) mb.Activate(); else mb.Call("OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new();
        internal object Waiting;
        internal bool Done;
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float s) => Seconds = s; }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float Seconds; public WaitForSecondsRealtime(float s) => Seconds = s; }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitUntil : YieldInstruction { internal readonly Func<bool> Predicate; public WaitUntil(Func<bool> p) => Predicate = p; }
    public sealed class WaitWhile : YieldInstruction { internal readonly Func<bool> Predicate; public WaitWhile(Func<bool> p) => Predicate = p; }
    /// <summary>
    /// Always finished at once, unlike Unity operations, which can take several frames.
    /// </summary>
    public class AsyncOperation : YieldInstruction { public bool isDone => true; public float progress => 1f; }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new();
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new();
        internal void ResetLifecycle() { awoken = false; started = false; }
        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!_methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = GetType(); t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[key] = m;
            }
            if (m == null) return;
            try { object r = m.Invoke(this, null); if (r is IEnumerator e) StartCoroutine(e); }
            catch (TargetInvocationException ex) { Frame.Report(this, method, ex.InnerException); }
        }
        internal void Activate()
        {
            if (!awoken) { awoken = true; Call("Awake"); }
            if (enabled && !destroyed) Call("OnEnable");
        }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(); c.Stack.Push(routine); coroutines.Add(c);
            Frame.Advance(this, c);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) { c.Done = true; coroutines.Remove(c); } }
        public void StopCoroutine(IEnumerator e) { foreach (Coroutine c in coroutines.Where(c => c.Stack.Contains(e)).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines.ToList()) StopCoroutine(c); }
        public void Invoke(string method, float delay) => StartCoroutine(InvokeLater(method, delay));
        /// <summary>
        /// Runs as a coroutine in this stub, so StopAllCoroutines also cancels a pending Invoke,
        /// unlike Unity, where StopAllCoroutines leaves it pending.
        /// </summary>
        IEnumerator InvokeLater(string method, float delay) { yield return new WaitForSeconds(delay); Call(method); }
        public static void print(object o) => Debug.Log(o);
    }

    /// <summary>
    /// Ignored in this stub, where behaviours always run in creation order, unlike Unity, where
    /// this attribute sets script order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    /// <summary>
    /// The type is discarded, so AddComponent adds no required components, unlike Unity, which adds
    /// them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Equal to deltaTime, and timeScale is never applied, unlike Unity, where deltaTime is
        /// scaled and this value is not.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new(), Held = new();
        /// <summary>Host side of the stand-in: the key goes down for the next frame only.</summary>
        public static void Press(KeyCode key) { Down.Add(key); Held.Add(key); }
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static Vector3 mousePosition { get; set; }
    }

    public static class Debug
    {
        public static void Log(object o) => Console.WriteLine(o);
        public static void LogWarning(object o) => Console.WriteLine("[Warning] " + o);
        public static void LogError(object o) => Console.WriteLine("[Error] " + o);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }

    public static class Application
    {
        public static bool isPlaying => true;
        /// <summary>
        /// The system temp folder in this stub, unlike Unity's per-application data folder.
        /// </summary>
        public static string persistentDataPath => System.IO.Path.GetTempPath();
        public static string dataPath => AppContext.BaseDirectory;
        /// <summary>
        /// Handlers are dropped and never called, unlike Unity, which raises this event for each
        /// log message.
        /// </summary>
        public static event Action<string, string, LogType> logMessageReceived { add { } remove { } }
    }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>
    /// The frame loop of this stand-in: the host program calls Step for each frame.
    /// </summary>
    public static class Frame
    {
        internal static readonly List<GameObject> Objects = new();
        static readonly List<(Object obj, float at)> _destroyQueue = new();
        /// <summary>Exceptions thrown by behaviours during the last frames (the engine logs and goes on).</summary>
        public static readonly List<Exception> Errors = new();
        internal static void Report(MonoBehaviour b, string method, Exception e)
        {
            Errors.Add(e);
            Console.WriteLine($"[Exception] {b.GetType().Name}.{method}: {e}");
        }

        static void StartPending()
        {
            foreach (MonoBehaviour b in Live()) if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
        }

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime; Time.time += deltaTime; Time.unscaledTime += deltaTime; Time.frameCount++;
            StartPending();
            // FixedUpdate runs exactly once per Step whatever fixedDeltaTime holds, unlike Unity,
            // which runs it as many times as fixed steps fit in the frame.
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled) b.Call("FixedUpdate");
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled) b.Call("Update");
            foreach (AI.NavMeshAgent a in Object.FindObjectsOfType<AI.NavMeshAgent>()) a.Step(deltaTime);
            foreach (MonoBehaviour b in Live()) foreach (Coroutine c in b.coroutines.ToList()) if (b.isActiveAndEnabled) Advance(b, c);
            StartPending(); // added during Update: Start before its first LateUpdate
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled) b.Call("LateUpdate");
            GUI.BeginFrame();
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled) b.Call("OnGUI");
            Input.Down.Clear(); Input.Held.Clear();
            foreach (var (obj, at) in _destroyQueue.ToList()) if (at <= Time.time) { _destroyQueue.Remove((obj, at)); DestroyNow(obj); }
        }

        static List<MonoBehaviour> Live() => Objects.ToList().Where(g => !g.destroyed).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => !b.destroyed).ToList();

        internal static void QueueDestroy(Object o, float delay) => _destroyQueue.Add((o, Time.time + Math.Max(0f, delay)));

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList()) DestroyNow(b);
                go.transform.SetParent(null, true);
                go.destroyed = true; Objects.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is MonoBehaviour b && b.awoken) { if (b.isActiveAndEnabled) b.Call("OnDisable"); b.Call("OnDestroy"); b.coroutines.Clear(); }
                c.destroyed = true; c.gameObject?.components.Remove(c);
            }
            else o.destroyed = true;
        }

        internal static void Advance(MonoBehaviour owner, Coroutine c)
        {
            if (c.Done) return;
            switch (c.Waiting)
            {
                case float until when Time.time < until: return;
                case Coroutine inner when !inner.Done: return;
                case Func<bool> wait when !wait(): return;
            }
            c.Waiting = null;
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(owner, "coroutine", e); more = false; c.Stack.Clear(); break; }
                if (!more) { c.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.Stack.Push(nested); continue;
                    case WaitForSeconds w: c.Waiting = Time.time + w.Seconds; return;
                    case WaitForSecondsRealtime w: c.Waiting = Time.time + w.Seconds; return;
                    case Coroutine inner: c.Waiting = inner; if (inner.Done) continue; return;
                    case WaitUntil w: c.Waiting = w.Predicate; if (w.Predicate()) continue; return;
                    case WaitWhile w: Func<bool> p = () => !w.Predicate(); c.Waiting = p; if (p()) continue; return;
                    // A null, WaitForEndOfFrame, WaitForFixedUpdate or any other value resumes in
                    // the next frame's coroutine pass, unlike Unity, which resumes
                    // WaitForEndOfFrame later in the same frame.
                    default: return;
                }
            }
            c.Done = true; owner.coroutines.Remove(c);
        }

        /// <summary>Drops every object not kept with DontDestroyOnLoad (a level change).</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject g in Objects.ToList()) if (!g.destroyed && g.transform.parent == null && !g.keepOnLoad) DestroyNow(g);
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }
}

namespace UnityEngine
{
    public class Animator : Behaviour { }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly System.Collections.Generic.List<System.Action> _listeners = new();
        public void AddListener(System.Action a) => _listeners.Add(a);
        public void RemoveListener(System.Action a) => _listeners.Remove(a);
        public void Invoke() { foreach (System.Action a in _listeners.ToArray()) a(); }
    }
}
