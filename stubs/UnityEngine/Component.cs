// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour (with coroutines) and
// ScriptableObject. The engine calls a MonoBehaviour's Awake, Start, Update, LateUpdate and
// OnDestroy by name, whatever their access (see StandIn.cs).
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        // The engine's own state; Instantiate copies every field below Component, none of these.
        internal GameObject m_gameObject;
        internal bool m_awake;
        internal bool m_started;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.m_transform;

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        /// <summary>By the component's class name.</summary>
        public Component GetComponent(string type)
        {
            return m_gameObject.GetComponent(type);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        /// <summary>This object first, then its parents; only objects active in the hierarchy.</summary>
        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }

        // UI components swap their object's Transform for a RectTransform.
        internal virtual bool NeedsRectTransform => false;

        // Called once the component sits on its object (after AddComponent or Instantiate), before Awake.
        internal virtual void Attached()
        {
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine to its first yield at once, then one step a frame (any yielded value
        /// waits one frame). It stops when this behaviour is destroyed or its object goes inactive.
        /// Returns null on an inactive object, which runs no coroutine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal readonly int m_frame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, int frame)
        {
            m_owner = owner;
            m_routine = routine;
            m_frame = frame;
        }
    }

    // A data object without a GameObject (the game's status effects and recipes).
    public class ScriptableObject : Object
    {
    }
}
