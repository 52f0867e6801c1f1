// Stand-in for UnityEngine.Object: identity, "destroyed equals null", Instantiate (tree copy), Destroy, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity-style objects whose destroyed instances compare equal to null; Instantiate copies a
    /// GameObject tree and points the copies' fields at the copied objects, and Destroy is deferred
    /// to the engine loop.
    /// </summary>
    public class Object
    {
        static int s_nextId;
        internal static readonly HashSet<Object> s_all = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        internal int m_id;
        internal bool m_destroyed;
        string m_name = "";

        public Object() { m_id = --s_nextId; s_all.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string n) => m_name = n ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && m_destroyed;
        public override int GetHashCode() => m_id;

        static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Instantiate ----
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, position, rotation);

        internal virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.m_id = --s_nextId; c.m_destroyed = false; s_all.Add(c);
            return c;
        }

        static Object CloneObject(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original is GameObject g ? g : (original as Component)?.gameObject;
            if (srcGo == null) { var a = original.CloneAsset(); a.m_name = original.name + "(Clone)"; return a; }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var newRoot = CopyTree(srcGo, map);
            newRoot.m_name = srcGo.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) Repoint(c, map);
            var t = newRoot.transform;
            var st = srcGo.transform;
            if (parent != null) t.SetParentNoEvents(parent, false);
            if (pos != null) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (parent == null) { t.position = st.position; t.rotation = st.rotation; }
            GameObject.ActivateTree(newRoot);
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, m_activeSelf = src.m_activeSelf };
            map[src] = go;
            var st = src.transform; var nt = go.transform;
            map[st] = nt;
            nt.m_localPosition = st.m_localPosition; nt.m_localRotation = st.m_localRotation; nt.m_localScale = st.m_localScale;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                // MemberwiseClone copies every field, including private non-serialized ones,
                // unlike Unity's Instantiate, which copies only serialized fields.
                var n = (Component)c.MemberwiseClone();
                n.m_id = --s_nextId; s_all.Add(n);
                n.ResetForClone(go);
                go.m_components.Add(n);
                map[c] = n;
            }
            foreach (var ch in st.m_children.ToArray())
            {
                if (ch.m_destroyed) continue;
                var cg = CopyTree(ch.gameObject, map);
                cg.transform.m_parent = nt; nt.m_children.Add(cg.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] FieldsOf(Type t)
        {
            if (s_fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var x = t; x != null && x != typeof(Component); x = x.BaseType)
                list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return s_fields[t] = list.Where(fi => !fi.FieldType.IsPrimitive && !fi.FieldType.IsEnum && fi.FieldType != typeof(string)).ToArray();
        }

        // Fields pointing into the copied tree point at the copies; arrays and lists are copied.
        static void Repoint(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(c.GetType()))
            {
                var v = f.GetValue(c);
                if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                else if (v is Array arr && !(arr.GetType().GetElementType().IsValueType))
                {
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var n)) copy.SetValue(n, i);
                    f.SetValue(c, copy);
                }
                else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e);
                    f.SetValue(c, copy);
                }
            }
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.s_pendingDestroy.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { m_destroyed = true; s_all.Remove(this); }
        /// <summary>
        /// This does nothing in this stub, unlike Unity, which moves the object's root into a
        /// DontDestroyOnLoad scene so it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Find ----
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var go in GameObject.s_live)
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                if (go is T g) r.Add(g);
                foreach (var c in go.m_components) if (!c.m_destroyed && c is T t) r.Add(t);
            }
            return r.ToArray();
        }
    }
}
