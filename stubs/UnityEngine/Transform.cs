// Stand-in for the Unity engine: Transform, the tree of objects. Positions carry translation and
// scale only; the stand-in has no rotation, so forward is always +z.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Vector3 m_localScale = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent => m_parent;

        public int childCount => m_children.Count;

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        // A RectTransform derives its local position from its anchors instead.
        internal virtual Vector3 GetLocalPosition()
        {
            return m_localPosition;
        }

        internal virtual void SetLocalPosition(Vector3 value)
        {
            m_localPosition = value;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Vector3 forward => new Vector3(0f, 0f, 1f);

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 inParent = localPosition + Vector3.Scale(m_localScale, position);
            return m_parent == null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            Vector3 d = inParent - localPosition;
            return new Vector3(d.x / m_localScale.x, d.y / m_localScale.y, d.z / m_localScale.z);
        }

        /// <summary>False keeps the local values (for a RectTransform: anchors, anchoredPosition, sizeDelta).</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // A transform cannot go under itself or its own children.
            for (Transform t = parent; t != null; t = t.m_parent)
                if (t == this)
                    return;
            Vector3 world = position;
            Vector3 lossy = lossyScale;
            Link(parent);
            if (worldPositionStays)
            {
                Vector3 above = parent == null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(lossy.x / above.x, lossy.y / above.y, lossy.z / above.z);
                position = world;
            }
            Engine.Run(() =>
            {
                m_gameObject.GetComponent<Canvas>()?.Drive();
                Engine.Awaken(m_gameObject);
            });
        }

        internal void Link(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        /// <summary>A direct child by name (inactive ones too); '/' separates the names of a path.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.m_children)
                {
                    if (child.m_gameObject.m_name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                t = next;
            }
            return t;
        }

        public void SetAsFirstSibling()
        {
            if (m_parent == null)
                return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(0, this);
        }

        // By index, as Unity does, so a loop that reparents or destroys children does not throw.
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_children.Count; i++)
                yield return m_children[i];
        }
    }
}
