// Stand-in for the Unity engine: GameObject, which holds a Transform (or a RectTransform) and its
// components, and wakes them (Awake) once it is active in the hierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_active = true;

        public GameObject(string name)
            : this(name, Type.EmptyTypes)
        {
        }

        /// <summary>With typeof(RectTransform) among the types, transform is that RectTransform.</summary>
        public GameObject(string name, params Type[] components)
        {
            m_name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            Engine.Run(() =>
            {
                foreach (Type type in components)
                    if (!typeof(Transform).IsAssignableFrom(type))
                        AddComponent(type);
            });
        }

        // For clones: the tree is built first and woken later.
        internal GameObject(string name, Transform transform)
        {
            m_name = name;
            Attach(transform);
        }

        private void Attach(Transform transform)
        {
            m_transform = transform;
            transform.m_gameObject = this;
            m_components.Add(transform);
        }

        public Transform transform => m_transform;

        /// <summary>A collider counts for a physics mask when (mask &amp; (1 &lt;&lt; layer)) != 0.</summary>
        public int layer { get; set; }

        public bool activeSelf => m_active;

        public bool activeInHierarchy => m_active && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            if (value)
                Engine.Run(() => Engine.Awaken(this));
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>The constructor runs first; Awake follows at once when the object is active in the hierarchy.</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("Not a component type: " + componentType);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform))
                    UseRectTransform();
                return m_transform;
            }
            Component component = null;
            Engine.Run(() =>
            {
                component = (Component)Engine.Create(componentType);
                if (component.NeedsRectTransform)
                    UseRectTransform();
                component.m_gameObject = this;
                m_components.Add(component);
                component.Attached();
                if (activeInHierarchy)
                    Engine.Awake(component);
            });
            return component;
        }

        // UI components live on a RectTransform: a plain Transform is swapped for one that keeps
        // its place in the tree and its local values.
        internal void UseRectTransform()
        {
            if (m_transform is RectTransform)
                return;
            Transform old = m_transform;
            var rect = new RectTransform { m_gameObject = this, m_parent = old.m_parent, m_localScale = old.m_localScale };
            if (old.m_parent != null)
                old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rect;
            rect.m_children.AddRange(old.m_children);
            foreach (Transform child in rect.m_children)
                child.m_parent = rect;
            m_components[m_components.IndexOf(old)] = rect;
            m_transform = rect;
            rect.localPosition = old.m_localPosition;
            old.m_destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T found)
                    return found;
            return default;
        }

        // By the component's class name.
        internal Component GetComponent(string type)
        {
            foreach (Component c in m_components)
                if (c.GetType().Name == type)
                    return c;
            return null;
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T found in InChildren<T>(this, includeInactive))
                return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return new List<T>(InChildren<T>(this, includeInactive)).ToArray();
        }

        // This object first, then its parents; only objects active in the hierarchy.
        internal T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!t.m_gameObject.activeInHierarchy)
                    continue;
                T found = t.m_gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        // This object first, then its children depth first.
        private static IEnumerable<T> InChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy)
                yield break;
            foreach (Component c in go.m_components.ToArray())
                if (c is T found)
                    yield return found;
            foreach (Transform child in go.m_transform.m_children.ToArray())
                foreach (T found in InChildren<T>(child.m_gameObject, includeInactive))
                    yield return found;
        }
    }
}
