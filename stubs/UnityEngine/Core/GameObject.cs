// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour: components, activation, messages, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            base.SetName(name);
            s_live.Add(this);
            m_transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Unity accepts only layers 0 to 31 and logs an error otherwise; this stub stores any int.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Unity throws when a tag is assigned that is not defined in the tag manager, and
        /// CompareTag logs an error for an undefined tag; this stub accepts and compares any
        /// string.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform?.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var p = m_transform.m_parent;
            bool parentActive = p == null || p.gameObject.activeInHierarchy;
            m_activeSelf = value;
            if (!parentActive) return;
            if (value) ActivateTree(this); else DeactivateTree(this);
        }

        internal static void ActivateTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed && go.activeInHierarchy)
                {
                    mb.DoAwake();
                    if (mb.enabled && go.activeInHierarchy) mb.DoEnable();
                }
            foreach (var ch in go.transform.m_children.ToArray()) ActivateTree(ch.gameObject);
        }

        internal static void DeactivateTree(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb) { mb.DoDisable(); mb.StopAllCoroutines(); }
            foreach (var ch in go.transform.m_children.ToArray())
                if (ch.gameObject.m_activeSelf) DeactivateTree(ch.gameObject);
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) DeactivateTree(this);
            DestroyTree(this);
            m_transform.m_parent?.m_children.Remove(m_transform);
            m_transform.m_parent = null;
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var ch in go.transform.m_children.ToArray()) DestroyTree(ch.gameObject);
            foreach (var c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.m_awake) EngineLoop.Call(mb, "OnDestroy");
                c.MarkDestroyed();
            }
            go.m_components.Clear();
            go.m_destroyed = true;
            s_live.Remove(go);
            s_all.Remove(go);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("AddComponent: not a component type " + type);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in rc.Types)
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            Component.s_owner = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Component.s_owner = null; }
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.s_behaviours.Add(mb);
                if (activeInHierarchy) { mb.DoAwake(); if (mb.enabled && activeInHierarchy) mb.DoEnable(); }
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();

        IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform.m_children.ToArray())
                foreach (var g in ch.gameObject.Descendants(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            Descendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) =>
            Ancestors(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().m_material = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_owner;
        internal GameObject m_gameObject = s_owner;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        internal override string GetName() => m_gameObject?.name ?? "";
        internal override void SetName(string n) { if (m_gameObject != null) m_gameObject.name = n; }
        public bool CompareTag(string t) => m_gameObject.tag == t;

        internal virtual void ResetForClone(GameObject go) { m_gameObject = go; m_destroyed = false; }
        internal virtual void MarkDestroyed() { m_destroyed = true; s_all.Remove(this); }
        internal override void DestroyNow()
        {
            // Unity logs an error when asked to destroy a Transform; this stub returns silently
            // and leaves the Transform in place.
            if (m_destroyed || this is Transform) return;
            foreach (var other in m_gameObject.m_components)
                if (other != this && !other.m_destroyed)
                    foreach (RequireComponent rc in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                        if (rc.Types.Any(t => t != null && t.IsInstanceOfType(this)) && m_gameObject.GetComponents(GetType()).Length <= 1)
                        {
                            Debug.LogError($"Can't remove {GetType().Name} because {other.GetType().Name} depends on it");
                            return;
                        }
            if (this is MonoBehaviour mb)
            {
                mb.DoDisable(); mb.StopAllCoroutines();
                if (mb.m_awake) EngineLoop.Call(mb, "OnDestroy");
            }
            m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && m_gameObject != null && m_gameObject.activeInHierarchy)
                {
                    if (value) { mb.DoAwake(); mb.DoEnable(); } else mb.DoDisable();
                }
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && !m_gameObject.m_destroyed && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started, m_onEnableCalled;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        internal override void ResetForClone(GameObject go)
        {
            base.ResetForClone(go);
            m_awake = m_started = m_onEnableCalled = false;
            m_coroutines = new List<Coroutine>();
            EngineLoop.s_behaviours.Add(this);
        }
        internal override void MarkDestroyed() { base.MarkDestroyed(); EngineLoop.s_behaviours.Remove(this); }

        internal void DoAwake() { if (m_awake) return; m_awake = true; EngineLoop.Call(this, "Awake"); }
        internal void DoEnable() { if (m_onEnableCalled || m_destroyed) return; m_onEnableCalled = true; EngineLoop.Call(this, "OnEnable"); }
        internal void DoDisable() { if (!m_onEnableCalled) return; m_onEnableCalled = false; EngineLoop.Call(this, "OnDisable"); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            EngineLoop.s_coroutines.Add(co);
            co.Advance();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in m_coroutines) c.Stop(); m_coroutines.Clear(); }

    }
}
