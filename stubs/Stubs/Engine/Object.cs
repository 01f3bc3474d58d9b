// Stand-in for the Unity engine: Object (Unity's null semantics, Instantiate, Destroy), ScriptableObject, attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public partial class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }

    public partial class Object
    {
        // Every live object, in creation order (destroyed ones are pruned lazily).
        internal static List<Object> all = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed, pendingDestroy;
        string _name = "";
        public HideFlags hideFlags;

        public Object() { all.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal static IEnumerable<T> Live<T>() { all.RemoveAll(o => o.destroyed); return all.OfType<T>().ToList(); }

        /// <summary>
        /// The body is empty, so this stub does nothing, unlike Unity, which keeps the target alive
        /// when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj || obj.pendingDestroy) return;
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
            if (t <= 0f) obj.pendingDestroy = true;
            EngineLoop.destroyQueue.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) { if (obj && obj is not Transform) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Clone(original, parent, false, t => { t.position = position; t.rotation = rotation; });
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var src = original is Component oc ? oc.transform : (original as GameObject)?.transform;
            return Clone(original, parent, worldPositionStays, src == null ? null : t => { if (worldPositionStays) { t.position = src.position; t.rotation = src.rotation; } });
        }

        static T Clone<T>(T original, Transform parent, bool worldStays, Action<Transform> place) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) { so.Send("Awake"); so.Send("OnEnable"); }
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            root.transform.AttachTo(parent);
            place?.Invoke(root.transform);
            foreach (var pair in map)
                if (pair.Value is Component c && c is not Transform) CopyFields(pair.Key, c, map);
            if (root.activeInHierarchy) root.Activate();
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, hideFlags = src.hideFlags };
            go.activeSelf = src.activeSelf;
            Transform st = src.transform, t = go.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            map[src] = go; map[st] = t;
            foreach (var c in src.components)
                if (c is not Transform)
                {
                    var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    nc.gameObject = go; go.components.Add(nc); map[c] = nc;
                    if (c is Behaviour b) ((Behaviour)nc).enabledSelf = b.enabledSelf;
                }
            foreach (var ch in st.children.ToList()) CloneTree(ch.gameObject, map).transform.AttachTo(t);
            return go;
        }

        internal virtual Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            CopyFields(this, copy, new Dictionary<Object, Object>());
            return copy;
        }

        // Copies what Unity serializes: public or [SerializeField] fields of serializable kinds; the rest keep
        // the values the copy's constructor gave them. References to objects inside the cloned tree point at the copies.
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && Serializable(f.FieldType))
                        f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        /// <summary>
        /// Any non-generic struct counts as serializable here, so its fields are copied even
        /// without [Serializable]. Unity copies a custom struct only when it carries that
        /// attribute.
        /// </summary>
        static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
            (t.IsArray && t.GetArrayRank() == 1 && Serializable(t.GetElementType())) ||
            (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])) ||
            (t.IsValueType && !t.IsGenericType) ||
            (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t));

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                    return na;
                case System.Collections.IList l:
                    var nl = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(CopyValue(e, map, depth));
                    return nl;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > 10) return v;
            object n = t.IsValueType ? RuntimeHelpers.GetObjectValue(v) : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, n, map, depth + 1);
            return n;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Send("Awake"); so.Send("OnEnable");
            return so;
        }
        internal void Send(string msg) => Messages.Send(this, msg);
        internal override void DestroyNow() { if (!destroyed) { Send("OnDisable"); Send("OnDestroy"); } base.DestroyNow(); }
    }

    // Unity's messages (Awake, Update, ...): private or public parameterless instance methods, found once per type.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        internal static bool Has(object target, string msg) => Find(target.GetType(), msg) != null;
        static MethodInfo Find(Type type, string msg)
        {
            if (cache.TryGetValue((type, msg), out var m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, msg)] = m;
        }
        internal static void Send(object target, string msg)
        {
            var m = Find(target.GetType(), msg);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
