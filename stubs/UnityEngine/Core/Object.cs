// Stand-in for Unity's UnityEngine (not the real engine): the base object with Unity's null semantics,
// Instantiate (hierarchy clone with reference remapping), Destroy and the object search.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_nextId;
        internal int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.m_destroyed;
            if (b is null) return a.m_destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;

        /// <summary>Resets the bookkeeping of a fresh copy.</summary>
        internal virtual void Fresh() { m_id = ++s_nextId; m_destroyed = false; }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, position, rotation, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, position, rotation, false);

        static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldStays)
        {
            var map = new Dictionary<object, object>(Same.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {   // an asset (Mesh, Material ...): its own copy, arrays and lists copied
                var copy = (Object)original.MemberwiseClone();
                copy.Fresh();
                CopyFields(copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var gos = new List<GameObject>();
            var comps = new List<Component>();
            GameObject root = CopyTree(source, parent, map, gos, comps);
            // Each copy starts from MemberwiseClone, so private and non-serialized fields carry
            // their values into the clone. Unity's Instantiate copies only serialized data and
            // leaves other fields at what construction gives them.
            foreach (var c in comps) CopyFields(c, map);
            root.name = source.name + "(Clone)";
            GameObject.s_live.AddRange(gos);
            foreach (var c in comps) if (c is MonoBehaviour mb) MonoBehaviour.s_all.Add(mb);
            Transform t = root.transform, from = source.transform;
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
            else if (worldStays && (parent != null || from.parent != null)) { t.position = from.position; t.rotation = from.rotation; }
            root.Refresh();
            return (Object)map[original];
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<object, object> map, List<GameObject> gos, List<Component> comps)
        {
            var go = (GameObject)src.MemberwiseClone();
            go.Fresh();
            go.m_components = new List<Component>();
            map[src] = go;
            gos.Add(go);
            foreach (var c in src.m_components)
            {
                var k = (Component)c.MemberwiseClone();
                k.Fresh();
                k.m_gameObject = go;
                map[c] = k;
                go.m_components.Add(k);
                comps.Add(k);
            }
            go.m_transform = (Transform)map[src.m_transform];
            go.m_transform.m_children = new List<Transform>();
            go.m_transform.m_parent = parent;
            parent?.m_children.Add(go.m_transform);
            foreach (var ch in src.m_transform.m_children) CopyTree(ch.gameObject, go.m_transform, map, gos, comps);
            return go;
        }

        static readonly Dictionary<System.Type, FieldInfo[]> s_fields = new Dictionary<System.Type, FieldInfo[]>();
        static readonly Dictionary<System.Type, bool> s_hasRefs = new Dictionary<System.Type, bool>();
        static readonly System.Func<object, object> s_memberwise = (System.Func<object, object>)System.Delegate.CreateDelegate(
            typeof(System.Func<object, object>), typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic));

        static bool Bookkeeping(System.Type k) => k == typeof(object) || k == typeof(Object) || k == typeof(Component)
            || k == typeof(Behaviour) || k == typeof(MonoBehaviour) || k == typeof(Transform) || k == typeof(RectTransform) || k == typeof(GameObject);

        /// <summary>Instance fields of t and its bases, up to the stand-in's own base classes.</summary>
        static FieldInfo[] FieldsOf(System.Type t)
        {
            if (s_fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var k = t; k != null && !Bookkeeping(k); k = k.BaseType)
                list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return s_fields[t] = list.ToArray();
        }

        static void CopyFields(object o, Dictionary<object, object> map)
        {
            foreach (var f in FieldsOf(o.GetType()))
            {
                if (Plain(f.FieldType)) continue;
                object v = f.GetValue(o), c = CopyValue(v, map);
                if (!ReferenceEquals(v, c) || f.FieldType.IsValueType) f.SetValue(o, c);
            }
        }

        static bool Plain(System.Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || (t.IsValueType && !HasRefs(t));

        static bool HasRefs(System.Type t)
        {
            if (s_hasRefs.TryGetValue(t, out var r)) return r;
            r = false;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!Plain(f.FieldType)) { r = true; break; }
            return s_hasRefs[t] = r;
        }

        /// <summary>References into the cloned hierarchy are re-pointed; arrays, lists and [Serializable] data are copied.</summary>
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (Plain(t) || v is System.Delegate || v is MemberInfo) return v;
            if (t.IsValueType) { CopyFields(v, map); return v; }   // v is already a boxed copy
            if (map.TryGetValue(v, out var done)) return done;
            if (v is System.Array a && a.Rank == 1)
            {
                var c = (System.Array)a.Clone();
                map[v] = c;
                if (!Plain(t.GetElementType()))
                    for (int i = 0; i < c.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (t.IsGenericType)
            {
                var def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var src = (IList)v;
                    var c = (IList)System.Activator.CreateInstance(t, src.Count);
                    map[v] = c;
                    foreach (var e in src) c.Add(CopyValue(e, map));
                    return c;
                }
                if (def == typeof(Dictionary<,>) || def == typeof(HashSet<>))
                    return map[v] = System.Activator.CreateInstance(t, v, t.GetProperty("Comparer").GetValue(v));
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return v;
            if (t.IsDefined(typeof(System.SerializableAttribute), false))
            {
                var c = s_memberwise(v);
                map[v] = c;
                CopyFields(c, map);
                return c;
            }
            return v;
        }

        sealed class Same : IEqualityComparer<object>
        {
            public static readonly Same Instance = new Same();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        // ---- Destroy ----
        internal static readonly List<(Object obj, float due)> s_doomed = new List<(Object, float)>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj is not null) s_doomed.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) { if (obj is not null) Kill(obj); }
        /// <summary>
        /// Does nothing in this stub, so the object is not treated any differently; Unity keeps the
        /// target alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Destroys the queued objects whose time has come (end of frame).</summary>
        internal static void FlushDestroyed()
        {
            for (int guard = 0; guard < 16; guard++)
            {
                var due = s_doomed.FindAll(d => d.due <= Time.time);
                if (due.Count == 0) return;
                s_doomed.RemoveAll(d => d.due <= Time.time);
                foreach (var d in due) Kill(d.obj);
            }
        }

        static void Kill(Object obj)
        {
            if (obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.m_dying) return;
                    var tree = new List<GameObject>();
                    Collect(go, tree);
                    foreach (var g in tree) g.m_dying = true;
                    foreach (var g in tree)
                    {
                        g.m_activeInHierarchy = false;
                        foreach (var c in g.m_components.ToArray()) if (c is MonoBehaviour mb) mb.Sleep();
                    }
                    foreach (var g in tree)
                        foreach (var c in g.m_components.ToArray()) if (c is MonoBehaviour mb && mb.m_awoken) mb.Send(MonoBehaviour.OnDestroyMsg);
                    go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                    foreach (var g in tree)
                    {
                        foreach (var c in g.m_components) c.m_destroyed = true;
                        g.m_destroyed = true;
                    }
                    GameObject.s_live.RemoveAll(g => g.m_destroyed);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject instead.");
                    break;
                case Component comp:
                    if (comp is MonoBehaviour b) { b.Sleep(); if (b.m_awoken) b.Send(MonoBehaviour.OnDestroyMsg); }
                    comp.m_gameObject.m_components.Remove(comp);
                    comp.m_destroyed = true;
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var ch in go.m_transform.m_children) Collect(ch.gameObject, into);
        }

        // ---- Search ----
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.s_live)
            {
                if (go.m_destroyed || (findObjectsInactive == FindObjectsInactive.Exclude && !go.m_activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.m_components) if (c is T t) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return found.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var all = FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }
    }
}
