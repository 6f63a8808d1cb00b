// Stand-in for the Unity engine: RectTransform with Unity's anchor math, the overlay Canvas and
// RectTransformUtility. The screen is 1920 x 1080; a root Canvas in ScreenSpaceOverlay spans it,
// so world units are screen pixels. Cameras only keep their settings: the stand-in has overlay canvases.
using System;

namespace UnityEngine
{
    // Anchors, pivot, anchoredPosition and sizeDelta are the state; the local position follows from
    // them and the parent's rect, so children follow when a parent is resized, as in Unity.
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical,
        }

        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchoredPosition;
        internal Vector2 m_sizeDelta = new Vector2(100f, 100f);

        internal RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set => m_anchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set => m_anchorMax = value;
        }

        public Vector2 pivot
        {
            get => m_pivot;
            set => m_pivot = value;
        }

        /// <summary>The pivot's offset from the anchors' reference point (the anchors lerped by the pivot).</summary>
        public Vector2 anchoredPosition
        {
            get => m_anchoredPosition;
            set => m_anchoredPosition = value;
        }

        /// <summary>The size beyond what the anchors span; with anchorMin == anchorMax, the size.</summary>
        public Vector2 sizeDelta
        {
            get => m_sizeDelta;
            set => m_sizeDelta = value;
        }

        /// <summary>The lower-left corner's offset from the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 size = offsetMax - value;
                m_sizeDelta = size;
                m_anchoredPosition = value + Vector2.Scale(size, m_pivot);
            }
        }

        /// <summary>The upper-right corner's offset from the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 min = offsetMin;
                Vector2 size = value - min;
                m_sizeDelta = size;
                m_anchoredPosition = min + Vector2.Scale(size, m_pivot);
            }
        }

        /// <summary>In local space, around the pivot: x = -pivot.x * width, y = -pivot.y * height.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Fills [0] bottom-left, [1] top-left, [2] top-right, [3] bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
                throw new ArgumentException("Needs an array of four corners.", nameof(fourCornersArray));
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        /// <summary>Makes the rect size long along the axis; the pivot stays where it is.</summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect parent = ParentRect();
            if (axis == Axis.Horizontal)
                m_sizeDelta.x = size - parent.width * (m_anchorMax.x - m_anchorMin.x);
            else
                m_sizeDelta.y = size - parent.height * (m_anchorMax.y - m_anchorMin.y);
        }

        // A parent without a rect counts as a zero-size rect at its origin.
        private Rect ParentRect()
        {
            return m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        private Vector2 Size()
        {
            Rect parent = ParentRect();
            return new Vector2(parent.width * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x,
                parent.height * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
        }

        // The anchors' reference point in the parent's space: between the anchors, as far as the pivot is.
        private Vector2 Reference()
        {
            Rect parent = ParentRect();
            return new Vector2(parent.xMin + parent.width * (m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x),
                parent.yMin + parent.height * (m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y));
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 reference = Reference();
            return new Vector3(reference.x + m_anchoredPosition.x, reference.y + m_anchoredPosition.y, m_localPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 reference = Reference();
            m_anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
            m_localPosition.z = value.z;
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
    }

    // The stand-in's canvases are screen-space overlays, which use no camera; a camera only keeps
    // the settings the game gives it.
    public sealed class Camera : Behaviour
    {
        /// <summary>How near to the camera things are still drawn.</summary>
        public float nearClipPlane { get; set; } = 0.3f;
    }

    public sealed class Canvas : Behaviour
    {
        internal const float ScreenWidth = 1920f;
        internal const float ScreenHeight = 1080f;

        private float m_scaleFactor = 1f;

        internal override bool NeedsRectTransform => true;

        /// <summary>Screen pixels per canvas unit; a root canvas resizes itself to match.</summary>
        public float scaleFactor
        {
            get => m_scaleFactor;
            set
            {
                m_scaleFactor = value;
                Drive();
            }
        }

        public RenderMode renderMode => RenderMode.ScreenSpaceOverlay;

        public Camera worldCamera { get; set; }

        /// <summary>The topmost canvas above (or this one).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.m_parent; t != null; t = t.m_parent)
                {
                    Canvas c = t.m_gameObject.GetComponent<Canvas>();
                    if (c != null)
                        root = c;
                }
                return root;
            }
        }

        internal override void Attached()
        {
            Drive();
        }

        // A root overlay canvas spans the screen: its size is the screen over scaleFactor, its
        // scale scaleFactor, its centre the screen's. Run when it is added, rescaled or moved, and
        // at the start of each frame.
        internal void Drive()
        {
            if (m_destroyed || m_gameObject == null || rootCanvas != this)
                return;
            var rt = (RectTransform)transform;
            rt.m_anchorMin = rt.m_anchorMax = Vector2.zero;
            rt.m_pivot = new Vector2(0.5f, 0.5f);
            rt.m_sizeDelta = new Vector2(ScreenWidth / m_scaleFactor, ScreenHeight / m_scaleFactor);
            Vector3 above = rt.m_parent == null ? Vector3.one : rt.m_parent.lossyScale;
            rt.m_localScale = new Vector3(m_scaleFactor / above.x, m_scaleFactor / above.y, m_scaleFactor / above.z);
            rt.position = new Vector3(ScreenWidth / 2f, ScreenHeight / 2f, 0f);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>With a null camera (overlay canvases), world units are screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            NoCamera(cam);
            return new Vector2(worldPoint.x, worldPoint.y);
        }

        /// <summary>The screen point on the rect's plane, in world space.</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            NoCamera(cam);
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }

        private static void NoCamera(Camera cam)
        {
            if (cam != null)
                throw new NotSupportedException("The stand-in has overlay canvases only, which take a null camera.");
        }
    }
}
