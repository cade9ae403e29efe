// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal bool m_destroyQueued;
        private string m_name = "";

        public Object()
        {
            if (this is GameObject go) Engine.s_gameObjects.Add(go);
            else if (!(this is Component)) Engine.s_objects.Add(this);
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_destroyed, yNull = y is null || y.m_destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !(exists is null) && !exists.m_destroyed; }
        public override bool Equals(object other) { return other is Object o ? ReferenceEquals(this, o) : other == null && m_destroyed; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed || obj.m_destroyQueued) return;
            obj.m_destroyQueued = true;
            Engine.s_destroyQueue.Add(obj);
        }

        public static void DestroyImmediate(Object obj) { Engine.DestroyNow(obj); }

        public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Clone(original, null, false); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = (T)Cloner.Clone(original, null, false, true, position, rotation);
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_activeSelf = true;
        /// <summary>
        /// A plain field here with no range check, unlike Unity's GameObject.layer property, which
        /// rejects values outside 0 to 31.
        /// </summary>
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (transform.m_parent is null || transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) Lifecycle.ActivationChanged(this, after);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform)) return Lifecycle.EnsureRect(this);
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(componentType) || componentType == typeof(Canvas)) Lifecycle.EnsureRect(this);
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (activeInHierarchy) Lifecycle.Wake(component);
            return component;
        }

        public T GetComponent<T>() { return Lookup.Self<T>(this).FirstOrDefault(); }
        public Component GetComponent(Type type) { return m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c)); }
        public T[] GetComponents<T>() { return Lookup.Self<T>(this).ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return Lookup.Children<T>(this, includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Lookup.Children<T>(this, includeInactive).ToArray(); }
        public T GetComponentInParent<T>() { return Lookup.Parents<T>(this).FirstOrDefault(); }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_enabledNotified;
        [NonSerialized] internal bool m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : ""; set { if (m_gameObject != null) m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy && m_awoken) Lifecycle.SetEnabledState(this, value);
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_resumeAt;
        internal bool m_done;
        internal int m_frame;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                return Engine.s_gameObjects.Where(g => !g.m_destroyed).SelectMany(g => g.m_components).OfType<T>().Where(c => !c.m_destroyed).ToArray();
            }
            if (typeof(T) == typeof(GameObject)) return Engine.s_gameObjects.Where(g => !g.m_destroyed).Cast<T>().ToArray();
            return Engine.s_objects.OfType<T>().Where(o => !o.m_destroyed).ToArray();
        }
    }

    internal static class Lookup
    {
        internal static IEnumerable<T> Self<T>(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (!c.m_destroyed && c is T t) yield return t;
            }
        }

        internal static IEnumerable<T> Children<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            foreach (T t in Self<T>(go)) yield return t;
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                foreach (T t in Children<T>(child.gameObject, includeInactive)) yield return t;
            }
        }

        internal static IEnumerable<T> Parents<T>(GameObject go)
        {
            for (Transform t = go.transform; t is object; t = t.m_parent)
            {
                foreach (T c in Self<T>(t.gameObject)) yield return c;
            }
        }
    }
}
