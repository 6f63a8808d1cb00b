// Stand-in for the Unity engine: the base of every engine object, with Unity's null semantics
// (a destroyed object is == null and false), Destroy, Instantiate and FindObjectsByType.
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
    }

    public class Object
    {
        internal string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            Engine.Live.Add(this);
        }

        // A component's name is its GameObject's, as in Unity.
        public string name
        {
            get => this is Component c && c.m_gameObject != null ? c.m_gameObject.m_name : m_name;
            set
            {
                if (this is Component c && c.m_gameObject != null)
                    c.m_gameObject.m_name = value;
                else
                    m_name = value;
            }
        }

        /// <summary>Deferred to the end of the frame; until then the object is still alive.</summary>
        public static void Destroy(Object obj)
        {
            Engine.Destroy(obj);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Cloner.Clone(original, null, false, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Transforms carry no rotation in the stand-in; the position is the clone's.
            return Cloner.Clone(original, null, false, position);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return Cloner.Clone(original, parent, instantiateInWorldSpace, null);
        }

        /// <summary>The live objects of type T; components only on objects active in the hierarchy.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.Live.OfType<T>().Where(o => !o.m_destroyed && Found(o)).ToArray();
        }

        private static bool Found(Object o)
        {
            if (o is GameObject go)
                return go.activeInHierarchy;
            if (o is Component c)
                return c.m_gameObject != null && c.m_gameObject.activeInHierarchy;
            return true;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_destroyed;
            bool yNull = y is null || y.m_destroyed;
            if (xNull || yNull)
                return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !(exists is null) && !exists.m_destroyed;
        }

        // Identity, not liveness: a destroyed object stays a valid dictionary key.
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }
}
