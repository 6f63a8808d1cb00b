// Stand-in for the Unity engine: colliders, meshes and the physics queries. Each collider is a
// world-aligned box: a BoxCollider's center and size, or a MeshCollider's mesh bounds, moved and
// scaled by its transform. Queries see enabled colliders on objects active in the hierarchy whose
// layer is in the mask.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct RaycastHit
    {
        /// <summary>Along the ray (for a sphere cast, how far the sphere's centre moved).</summary>
        public float distance { get; internal set; }
    }

    public sealed class PhysicMaterial : Object
    {
    }

    public class Mesh : Object
    {
        /// <summary>In the mesh's local space.</summary>
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public PhysicMaterial sharedMaterial { get; set; }

        // The world-aligned box it takes, if it has a shape.
        internal abstract bool WorldBox(out Vector3 min, out Vector3 max);

        private protected bool Box(Vector3 localMin, Vector3 localMax, out Vector3 min, out Vector3 max)
        {
            Vector3 a = transform.TransformPoint(localMin);
            Vector3 b = transform.TransformPoint(localMax);
            min = Vector3.Min(a, b);
            max = Vector3.Max(a, b);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool WorldBox(out Vector3 min, out Vector3 max)
        {
            return Box(center - size * 0.5f, center + size * 0.5f, out min, out max);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        // Without a mesh it has no shape and nothing hits it.
        internal override bool WorldBox(out Vector3 min, out Vector3 max)
        {
            if (sharedMesh == null)
            {
                min = max = default;
                return false;
            }
            Bounds b = sharedMesh.bounds;
            return Box(b.min, b.max, out min, out max);
        }
    }

    public static class Physics
    {
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach ((Vector3 min, Vector3 max) in Boxes(layerMask, queryTriggerInteraction))
                if (Distance(position, min, max) <= radius)
                    return true;
            return false;
        }

        /// <summary>The nearest box the ray enters; boxes holding the origin are not reported.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>The nearest box the moving sphere touches; boxes it overlaps at the start are not reported.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            float length = direction.magnitude;
            if (length < 1e-6f)
                return false;
            Vector3 dir = direction / length;
            float best = float.PositiveInfinity;
            foreach ((Vector3 min, Vector3 max) in Boxes(layerMask, query))
            {
                if (Distance(origin, min, max) <= radius)
                    continue;
                float hit = FirstTouch(origin, dir, radius, maxDistance, min, max);
                if (hit < best)
                    best = hit;
            }
            if (float.IsPositiveInfinity(best))
                return false;
            hitInfo.distance = best;
            return true;
        }

        // The distance from a point to a box is convex along a line, so its minimum on the path is
        // found by ternary search, and the first point within the radius by bisection before it.
        private static float FirstTouch(Vector3 origin, Vector3 dir, float radius, float maxDistance, Vector3 min, Vector3 max)
        {
            double lo = 0, hi = maxDistance;
            for (int i = 0; i < 100; i++)
            {
                double a = lo + (hi - lo) / 3, b = hi - (hi - lo) / 3;
                if (Distance(origin + dir * (float)a, min, max) <= Distance(origin + dir * (float)b, min, max))
                    hi = b;
                else
                    lo = a;
            }
            double closest = (lo + hi) / 2;
            if (Distance(origin + dir * (float)closest, min, max) > radius + 1e-5f)
                return float.PositiveInfinity;
            double outside = 0, inside = closest;
            for (int i = 0; i < 100; i++)
            {
                double mid = (outside + inside) / 2;
                if (Distance(origin + dir * (float)mid, min, max) <= radius)
                    inside = mid;
                else
                    outside = mid;
            }
            return (float)inside;
        }

        private static float Distance(Vector3 p, Vector3 min, Vector3 max)
        {
            Vector3 nearest = Vector3.Min(Vector3.Max(p, min), max);
            return (p - nearest).magnitude;
        }

        private static (Vector3 min, Vector3 max)[] Boxes(int layerMask, QueryTriggerInteraction query)
        {
            return Engine.Live.OfType<Collider>()
                .Where(c => !c.m_destroyed && c.enabled && c.m_gameObject != null && c.m_gameObject.activeInHierarchy
                    && (layerMask & (1 << c.m_gameObject.layer)) != 0
                    && !(c.isTrigger && query == QueryTriggerInteraction.Ignore))
                .Select(c => (ok: c.WorldBox(out Vector3 min, out Vector3 max), min, max))
                .Where(b => b.ok)
                .Select(b => (b.min, b.max))
                .ToArray();
        }
    }
}
