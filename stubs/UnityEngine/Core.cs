// Stand-in for the engine's (UnityEngine) object model and frame loop: objects, components, transforms, time, input.
// Lifecycle methods (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy) are found by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
namespace UnityEngine {
public partial class Object {
    [NonSerialized] internal bool destroyed; [NonSerialized] string objName;
    public virtual string name { get => objName ?? ""; set => objName = value; }
    // A destroyed object compares equal to null and tests false, as in the engine; ?? and ?. still see the reference.
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => a is null ? !b : b is null ? !a : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object u ? this == u : o is null && !this;
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public static void Destroy(Object obj, float t = 0f) { if (obj) EngineLoop.doomed.Add((obj, Time.now + Math.Max(0f, t))); }
    public static void DestroyImmediate(Object obj) => EngineLoop.Kill(obj);
    public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Clone(original, null, false, (position, rotation));
    // For PrefabAPI-like callers: a deep clone that is itself a prefab asset (no lifecycle calls, not in the scene).
    internal static T CloneAsset<T>(T original) where T : Object => Cloner.Clone(original, null, false, null, true);
    /// <summary>
    /// Only components are searched, so asking for GameObject or ScriptableObject gives an empty
    /// array here, while Unity also returns active GameObjects and loaded ScriptableObjects.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.all.Where(c => c is T && !c.destroyed && c.go.Live).Cast<T>().ToArray();
}
public sealed partial class GameObject : Object {
    [NonSerialized] internal readonly List<Component> comps = new(); [NonSerialized] internal Transform tf;
    [NonSerialized] internal bool dying, prefab; bool self = true;
    /// <summary>
    /// Any string is accepted as a tag here; Unity throws when a tag that is not defined in the
    /// project is set.
    /// </summary>
    public int layer; public string tag = "Untagged";
    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Type[] components) {
        this.name = name; var t = components.FirstOrDefault(c => typeof(Transform).IsAssignableFrom(c)) ?? typeof(Transform);
        MakeTransform(t); EngineLoop.Register(tf); foreach (var c in components) if (c != t) AddComponent(c);
    }
    internal GameObject(string name, Type transformType, bool clone) { this.name = name; MakeTransform(transformType); }
    void MakeTransform(Type t) { tf = (Transform)Cloner.Create(t); tf.go = this; comps.Add(tf); EngineLoop.gameObjects.Add(this); }
    public Transform transform => tf;
    // Prefab assets: the flag sits on the root; children inherit it through their parents. Setting it on a scene object
    // takes it out of the loop (OnDisable); to make a new prefab from one without waking it, use Object.CloneAsset.
    internal bool isPrefabAsset { get => prefab || (tf.par != null && tf.par.go.isPrefabAsset); set { prefab = value; EngineLoop.SyncTree(this); } }
    public bool activeSelf => self;
    public bool activeInHierarchy { get { for (var t = tf; t != null; t = t.par) if (!t.go.self || t.go.destroyed) return false; return true; } }
    // Live objects get lifecycle calls and take part in physics and Find.
    internal bool Live { get { for (var t = tf; t != null; t = t.par) if (!t.go.self || t.go.destroyed || t.go.dying || t.go.prefab) return false; return true; } }
    public void SetActive(bool value) { if (self == value) return; self = value; EngineLoop.SyncTree(this); }
    internal void SetActiveRaw(bool value) => self = value;
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type) {
        if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
        // Components named by [RequireComponent] on the added type are not added alongside it
        // here, unlike Unity, which adds them.
        var c = (Component)Cloner.Create(type); c.go = this; comps.Add(c); EngineLoop.Register(c); EngineLoop.Sync(c); return c;
    }
    // A RectTransform added to an object takes the place of its Transform, keeping its place in the hierarchy.
    Transform ReplaceTransform(Type type) {
        if (type.IsInstanceOfType(tf)) return tf;
        var old = tf; var t = (Transform)Cloner.Create(type); t.go = this; t.lp = old.lp; t.lr = old.lr; t.ls = old.ls; t.par = old.par;
        if (t.par != null) t.par.kids[t.par.kids.IndexOf(old)] = t;
        foreach (var k in old.kids) { k.par = t; t.kids.Add(k); }
        comps[0] = tf = t; old.destroyed = true; EngineLoop.all.Remove(old); EngineLoop.Register(t); return t;
    }
    public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
    public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(list, includeInactive); return list.ToArray(); }
    void Collect<T>(List<T> list, bool inactive) { if (!inactive && !self) return; list.AddRange(comps.OfType<T>()); foreach (var k in tf.kids.ToArray()) k.go.Collect(list, inactive); }
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    /// <summary>
    /// Inactive objects are searched too; Unity's GetComponentInParent without includeInactive
    /// leaves out components on inactive objects.
    /// </summary>
    public T GetComponentInParent<T>() { for (var t = tf; t != null; t = t.par) { var c = t.go.GetComponent<T>(); if (c != null) return c; } return default; }
    public static GameObject CreatePrimitive(PrimitiveType type) {
        var go = new GameObject(type.ToString()); go.AddComponent<MeshFilter>(); go.AddComponent<MeshRenderer>();
        if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>(); else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
        else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
        else { var b = go.AddComponent<BoxCollider>(); b.size = new Vector3(type == PrimitiveType.Plane ? 10 : 1, 0, type == PrimitiveType.Plane ? 10 : 1); }
        return go;
    }
}
public partial class Component : Object {
    [NonSerialized] internal GameObject go; [NonSerialized] internal bool awoken, enabledState, started, dying; [NonSerialized] internal int order;
    [NonSerialized] Action[] calls;
    public GameObject gameObject => go;
    public Transform transform => go?.tf;
    public override string name { get => go?.name ?? ""; set { if (go != null) go.name = value; } }
    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    // Runs one lifecycle method (if the runtime type or a base declares it); an exception is logged and the loop goes on.
    internal void Call(Msg m) {
        calls ??= EngineLoop.Methods(GetType()).Select(mi => mi == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), this, mi)).ToArray();
        var a = calls[(int)m]; if (a == null) return;
        try { a(); } catch (Exception e) { Debug.LogException(e); }
    }
}
public partial class Behaviour : Component {
    bool on = true;
    public bool enabled { get => on; set { if (on == value) return; on = value; EngineLoop.Sync(this); } }
    public bool isActiveAndEnabled => on && !destroyed && go.Live;
}
public partial class MonoBehaviour : Behaviour { }
public partial class Transform : Component {
    internal Vector3 lp, ls = Vector3.one; internal Quaternion lr = Quaternion.identity;
    [NonSerialized] internal Transform par; [NonSerialized] internal readonly List<Transform> kids = new();
    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Matrix4x4 localToWorldMatrix => par == null ? Matrix4x4.TRS(lp, lr, ls) : par.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 position { get => par == null ? lp : par.TransformPoint(lp); set => lp = par == null ? value : par.InverseTransformPoint(value); }
    public Quaternion rotation { get => par == null ? lr : par.rotation * lr; set => lr = par == null ? value : Quaternion.Inverse(par.rotation) * value; }
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 lossyScale => par == null ? ls : Vector3.Scale(par.lossyScale, ls);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Transform parent => par;
    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];
    /// <summary>
    /// A root transform gives 0 here; Unity gives its index among the scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => par == null ? 0 : par.kids.IndexOf(this);
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.par) if (t == p) return true; return false; }
    public Transform Find(string path) {
        var t = this; foreach (var part in path.Split('/')) { t = t.kids.FirstOrDefault(k => k.name == part); if (t == null) return null; } return t;
    }
    public void SetParent(Transform p, bool worldPositionStays) {
        if (p != null && p.IsChildOf(this)) { Debug.LogError("SetParent would make a loop"); return; }
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        par?.kids.Remove(this); par = p; p?.kids.Add(this);
        if (worldPositionStays) { position = wp; rotation = wr; ls = p == null ? ws : Div(ws, p.lossyScale); }
        EngineLoop.SyncTree(go);
    }
    static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
}
public partial class ScriptableObject : Object {
    /// <summary>
    /// The instance is only constructed: Awake and OnEnable are not called, unlike Unity's
    /// CreateInstance, which calls both.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Cloner.Create(typeof(T));
}
[AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrderAttribute : Attribute { public int order; public DefaultExecutionOrderAttribute(int order) { this.order = order; } }
internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }

// The host's frame loop. Frame() is one frame of 1/60 s; Reset() clears the scene between tests.
public static partial class EngineLoop {
    internal static readonly List<Component> all = new(); internal static readonly List<GameObject> gameObjects = new();
    internal static readonly List<(Object obj, double at)> doomed = new();
    static readonly Dictionary<Type, MethodInfo[]> methods = new(); static readonly Dictionary<Type, int> orders = new();
    public static void Frame() {
        // Every frame here lasts exactly 1/60 s of unscaled time, so deltaTime is that step times
        // timeScale rather than real frame time as in Unity; with timeScale 0.5, game time moves
        // about 0.0083 s a frame, and a 0.02 s FixedUpdate runs on average once every 2.4 frames.
        Time.BeginFrame(1f / 60f);
        while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6) { Time.BeginFixed(); Starts(); Pass(Msg.FixedUpdate); Time.inFixed = false; }
        Starts(); Pass(Msg.Update); Pass(Msg.LateUpdate); Canvas.RaiseWillRender(); Reap(false); Time.inFrame = false;
    }
    public static void Reset() {
        foreach (var g in gameObjects.ToArray()) if (g.tf.par == null && !g.prefab) Kill(g);
        Reap(true); doomed.Clear(); Time.Reset(); Input.Reset();
    }
    // Registers a component for the passes, sorted by DefaultExecutionOrder, then by creation.
    internal static void Register(Component c) {
        var t = c.GetType();
        if (!orders.TryGetValue(t, out c.order)) orders[t] = c.order = t.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
        int i = all.Count; while (i > 0 && all[i - 1].order > c.order) i--; all.Insert(i, c);
    }
    internal static MethodInfo[] Methods(Type type) {
        if (methods.TryGetValue(type, out var m)) return m;
        m = Enum.GetNames(typeof(Msg)).Select(n => {
            for (var t = type; t != null; t = t.BaseType) {
                var mi = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi.ReturnType == typeof(void) && !mi.ContainsGenericParameters ? mi : null;
            }
            return null;
        }).ToArray();
        return methods[type] = m;
    }
    // Brings one component's Awake/OnEnable/OnDisable in line with whether its object is live and it is enabled.
    internal static void Sync(Component c) {
        bool live = !c.destroyed && !c.dying && c.go.Live;
        if (live && !c.awoken) { c.awoken = true; c.Call(Msg.Awake); live = !c.destroyed && !c.dying && c.go.Live; }
        bool want = live && (c is not Behaviour b || b.enabled);
        if (want && !c.enabledState) { c.enabledState = true; c.Call(Msg.OnEnable); }
        else if (!want && c.enabledState) { c.enabledState = false; c.Call(Msg.OnDisable); }
    }
    internal static void SyncTree(GameObject g) { foreach (var c in g.comps.ToArray()) Sync(c); foreach (var k in g.tf.kids.ToArray()) SyncTree(k.go); }
    static void Starts() { foreach (var c in all.ToArray()) if (c.enabledState && !c.started && c is Behaviour) { c.started = true; c.Call(Msg.Start); } }
    static void Pass(Msg m) { foreach (var c in all.ToArray()) if (c.enabledState && c.started && !c.destroyed) c.Call(m); }
    // End of frame: destroys whose time has come (and those their OnDestroy asks for).
    static void Reap(bool everything) {
        Predicate<(Object obj, double at)> ripe = d => everything || d.at <= Time.now;
        for (int round = 0; round < 8 && doomed.Count > 0; round++) {
            var due = doomed.FindAll(ripe); if (due.Count == 0) break;
            doomed.RemoveAll(ripe); foreach (var d in due) Kill(d.obj);
        }
    }
    internal static void Kill(Object o) {
        if (!o) return;
        if (o is GameObject g) {
            var tree = new List<GameObject>(); void Walk(GameObject x) { tree.Add(x); foreach (var k in x.tf.kids) Walk(k.go); } Walk(g);
            g.dying = true; SyncTree(g);
            foreach (var x in tree) foreach (var c in x.comps.ToArray()) if (c.awoken) { c.awoken = false; c.Call(Msg.OnDestroy); }
            g.tf.par?.kids.Remove(g.tf);
            foreach (var x in tree) { x.destroyed = true; foreach (var c in x.comps) c.destroyed = true; }
            all.RemoveAll(c => c.destroyed); gameObjects.RemoveAll(x => x.destroyed);
        } else if (o is Transform) Debug.LogError("Destroying a Transform is not allowed; destroy its GameObject");
        else if (o is Component c) {
            c.dying = true; Sync(c); if (c.awoken) c.Call(Msg.OnDestroy);
            c.destroyed = true; c.go.comps.Remove(c); all.Remove(c);
        } else o.destroyed = true;
    }
}

// Deep clone for Instantiate: objects, children and components, fields copied, references into the copy remapped.
// As in the engine, fields marked [NonSerialized] and delegates keep the new object's own value, and a field of a
// plain (non-[Serializable]) class keeps the value its constructor made, if it made one.
internal static class Cloner {
    static readonly Dictionary<Type, FieldInfo[]> fields = new(); static readonly Dictionary<Type, bool> refs = new();
    internal static object Create(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
        ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
    internal static T Clone<T>(T original, Transform parent, bool stays, (Vector3 p, Quaternion r)? at, bool asset = false) where T : Object {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        if (original is not GameObject && original is not Component) {
            var o = (Object)Create(original.GetType()); map[original] = o; Copy(original, o, map); o.name = original.name + "(Clone)"; return (T)o;
        }
        var src = original as GameObject ?? ((Component)(Object)original).go; var pairs = new List<(object, object)>();
        var root = Tree(src, map, pairs); root.name = src.name + "(Clone)"; root.prefab = asset;
        foreach (var (a, b) in pairs) Copy(a, b, map);
        foreach (var (_, b) in pairs) EngineLoop.Register((Component)b);
        if (parent != null) root.tf.SetParent(parent, stays);
        if (at is var (p, r)) root.tf.SetPositionAndRotation(p, r);
        EngineLoop.SyncTree(root); return (T)map[original];
    }
    static GameObject Tree(GameObject s, Dictionary<object, object> map, List<(object, object)> pairs) {
        var g = new GameObject(s.name, s.tf.GetType(), true); g.SetActiveRaw(s.activeSelf); g.layer = s.layer; g.tag = s.tag;
        map[s] = g; map[s.tf] = g.tf; pairs.Add((s.tf, g.tf));
        foreach (var c in s.comps.Skip(1)) { var n = (Component)Create(c.GetType()); n.go = g; g.comps.Add(n); map[c] = n; pairs.Add((c, n)); }
        foreach (var k in s.tf.kids) { var cg = Tree(k.go, map, pairs); cg.tf.par = g.tf; g.tf.kids.Add(cg.tf); }
        return g;
    }
    static FieldInfo[] Fields(Type type) {
        if (fields.TryGetValue(type, out var f)) return f;
        var list = new List<FieldInfo>();
        // Private fields without [SerializeField] and readonly fields are copied here as well,
        // while Unity's Instantiate copies only serialized fields, so on a Unity clone such fields
        // keep what the new object's own constructor or initializers gave them.
        for (var t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(x => !x.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(x.FieldType)));
        return fields[type] = list.ToArray();
    }
    static void Copy(object from, object to, Dictionary<object, object> map) {
        foreach (var f in Fields(from.GetType())) { var v = Value(f.GetValue(from), map, out bool keep); if (keep) { if (f.GetValue(to) != null) continue; v = f.GetValue(from); } f.SetValue(to, v); }
    }
    static bool HasRefs(Type t) {
        if (t.IsPrimitive || t.IsEnum) return false; if (!t.IsValueType) return true; if (refs.TryGetValue(t, out var r)) return r;
        refs[t] = false; return refs[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(x => HasRefs(x.FieldType));
    }
    static object Value(object v, Dictionary<object, object> map, out bool keep) {
        keep = false; if (v == null) return null;
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        var t = v.GetType(); if (v is string || v is Type || !HasRefs(t)) return v;
        if (map.TryGetValue(v, out var seen)) return seen;
        if (t.IsValueType) {
            var box = RuntimeHelpers.GetObjectValue(v);
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (HasRefs(f.FieldType)) f.SetValue(box, Value(f.GetValue(box), map, out _));
            return box;
        }
        if (v is Array a && a.Rank == 1) {
            if (!HasRefs(t.GetElementType())) return a.Clone();
            var n = Array.CreateInstance(t.GetElementType(), a.Length); map[v] = n; for (int i = 0; i < a.Length; i++) n.SetValue(Value(a.GetValue(i), map, out _), i); return n;
        }
        // Dictionary fields are deep-copied here; Unity does not serialize dictionaries, so on a
        // Unity clone they keep whatever the new object's constructor or initializer made.
        if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(Dictionary<,>))) {
            var n = Activator.CreateInstance(t); map[v] = n;
            if (v is IDictionary d) foreach (DictionaryEntry e in d) ((IDictionary)n)[Value(e.Key, map, out _)] = Value(e.Value, map, out _);
            else foreach (var e in (IList)v) ((IList)n).Add(Value(e, map, out _));
            return n;
        }
        if (t.IsSerializable && !(t.Namespace ?? "").StartsWith("System") && !typeof(Delegate).IsAssignableFrom(t)) { var n = Create(t); map[v] = n; Copy(v, n, map); return n; }
        keep = true; return v;
    }
}

public static partial class Time {
    internal static double now, fixedNow; static double unscaledNow; internal static bool inFixed, inFrame; static float dt = 1f / 60f, udt = 1f / 60f;
    public static float time => (float)(inFixed ? fixedNow : now);
    public static float deltaTime => inFixed ? fixedDeltaTime : dt;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float unscaledTime => (float)unscaledNow;
    public static float unscaledDeltaTime => udt;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }
    internal static void BeginFrame(float step) { inFrame = true; frameCount++; udt = step; unscaledNow += step; dt = step * timeScale; now += dt; }
    internal static void BeginFixed() { fixedNow += fixedDeltaTime; inFixed = true; }
    internal static void Reset() { now = fixedNow = unscaledNow = 0; inFixed = inFrame = false; dt = udt = 1f / 60f; fixedDeltaTime = 0.02f; timeScale = 1f; frameCount = 0; }
}
public static partial class Application { public static bool isBatchMode { get; set; } }
public enum KeyCode {
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1,
}
// Keys come from the host through SetKey; GetKeyDown holds for the frame in which the key went down.
public static partial class Input {
    static readonly HashSet<KeyCode> held = new(); static readonly Dictionary<KeyCode, int> downAt = new();
    public static void SetKey(KeyCode key, bool down) {
        if (down && held.Add(key)) downAt[key] = Time.frameCount + (Time.inFrame ? 0 : 1); else if (!down) held.Remove(key);
    }
    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => held.Contains(key) && downAt[key] >= Time.frameCount;
    internal static void Reset() { held.Clear(); downAt.Clear(); }
}
public static partial class Debug {
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
}
}
