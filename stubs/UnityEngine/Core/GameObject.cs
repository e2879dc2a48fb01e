// Stand-in for Unity's UnityEngine (not the real engine): GameObject, Component, Behaviour and
// MonoBehaviour with Unity's activation rules; the messages are called by Frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true, m_activeInHierarchy = true, m_dying;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_live.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeInHierarchy;
        /// <summary>
        /// In this stub any int is stored, while Unity accepts only layers 0 to 31 and logs an
        /// error for the rest.
        /// </summary>
        public int layer { get; set; }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Refresh();
        }

        internal override void Fresh() { base.Fresh(); m_activeInHierarchy = false; m_dying = false; }

        /// <summary>Recomputes activeInHierarchy here and below; Awake/OnEnable/OnDisable follow the change.</summary>
        internal void Refresh()
        {
            var changed = new List<GameObject>();
            Mark(changed);   // the whole subtree first, so an Awake finds its children active
            foreach (var go in changed)
                foreach (var c in go.m_components.ToArray())
                {
                    if (c is not MonoBehaviour mb || mb.m_destroyed) continue;
                    if (go.m_activeInHierarchy) mb.Wake(); else mb.Sleep();
                }
        }

        void Mark(List<GameObject> changed)
        {
            var parent = m_transform.m_parent;
            bool now = m_activeSelf && !m_dying && (parent == null || parent.m_gameObject.m_activeInHierarchy);
            if (now == m_activeInHierarchy) return;
            m_activeInHierarchy = now;
            changed.Add(this);
            foreach (var ch in m_transform.m_children) ch.m_gameObject.Mark(changed);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType.IsInstanceOfType(m_transform) ? m_transform : ReplaceTransform(componentType);
            // In this stub no RequireComponent or DisallowMultipleComponent attribute is honoured,
            // while Unity adds the required components first and refuses a second copy of a
            // disallowed one.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.s_all.Add(mb);
                if (m_activeInHierarchy) mb.Wake();
            }
            return c;
        }

        /// <summary>Turns the plain Transform into a RectTransform (as Unity does for UI objects).</summary>
        Transform ReplaceTransform(Type type)
        {
            var old = m_transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_gameObject = this;
            t.m_parent = old.m_parent;
            t.m_children = old.m_children;
            t.localPosition = old.localPosition;
            t.m_localRotation = old.m_localRotation;
            t.m_localScale = old.m_localScale;
            if (t.m_parent != null) t.m_parent.m_children[t.m_parent.m_children.IndexOf(old)] = t;
            foreach (var ch in t.m_children) ch.m_parent = t;
            m_components[0] = t;
            m_transform = t;
            old.m_destroyed = true;
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !m_activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var ch in m_transform.m_children)
            {
                var found = ch.m_gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !m_activeInHierarchy) return;
            foreach (var c in m_components) if (c is T t) result.Add(t);
            foreach (var ch in m_transform.m_children) ch.m_gameObject.GetComponentsInChildren(includeInactive, result);
        }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.m_activeInHierarchy) continue;
                var found = t.m_gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.m_transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && m_gameObject.m_activeInHierarchy && mb.m_awoken)
                {
                    if (value) mb.Wake(); else mb.Sleep();
                }
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject.m_activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal const int AwakeMsg = 0, OnEnableMsg = 1, StartMsg = 2, FixedUpdateMsg = 3, UpdateMsg = 4, LateUpdateMsg = 5,
            OnDisableMsg = 6, OnDestroyMsg = 7;
        static readonly string[] s_names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> s_messages = new Dictionary<Type, MethodInfo[]>();
        internal static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();

        internal bool m_awoken, m_started, m_live;   // m_live: OnEnable ran and OnDisable has not yet

        internal override void Fresh() { base.Fresh(); m_awoken = m_started = m_live = false; }

        internal void Wake()
        {
            if (!m_awoken) { m_awoken = true; Send(AwakeMsg); }
            if (m_enabled && !m_live && !m_destroyed && m_gameObject.m_activeInHierarchy) { m_live = true; Send(OnEnableMsg); }
        }

        internal void Sleep()
        {
            if (!m_live) return;
            m_live = false;
            Send(OnDisableMsg);
        }

        /// <summary>Calls the message if this class or a base declares it, at any access level.</summary>
        internal void Send(int message)
        {
            var type = GetType();
            if (!s_messages.TryGetValue(type, out var found))
            {
                found = new MethodInfo[s_names.Length];
                for (int i = 0; i < s_names.Length; i++)
                    for (var k = type; k != null && k != typeof(MonoBehaviour) && found[i] == null; k = k.BaseType)
                        found[i] = k.GetMethod(s_names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                s_messages[type] = found;
            }
            var method = found[message];
            if (method == null) return;
            // In this stub a Start that returns IEnumerator is only called, and its iterator is
            // never stepped, so its body does not run; Unity runs such a Start as a coroutine.
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
