// Stand-in for Unity's physics (UnityEngine.PhysicsModule): every collider is the axis-aligned box
// of its bounds, on its GameObject's layer; queries test the enabled colliders in the layer mask,
// leaving out joined peers' replicas.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }

        /// <summary>The box in the collider's local space; its bounds are the world box around it.</summary>
        protected virtual Vector3 LocalSize => Vector3.zero;

        public Bounds bounds
        {
            get
            {
                Vector3 e = LocalSize * 0.5f;
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        protected override Vector3 LocalSize => size;
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        protected override Vector3 LocalSize => sharedMesh != null ? sharedMesh.bounds.size : Vector3.zero;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>
        /// Here UseGlobal lets triggers into every query; in Unity it follows
        /// Physics.queriesHitTriggers, which a project can turn off.
        /// </summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
            Object.Live.OfType<Collider>().Where(c =>
                !c.Destroyed && c.enabled && c.gameObject != null && !c.gameObject.IsAsset && c.gameObject.activeInHierarchy && !c.gameObject.OnJoinedPeer &&
                (layerMask & (1 << c.gameObject.layer)) != 0 &&
                (!c.isTrigger || q != QueryTriggerInteraction.Ignore))
            .ToList();

        private static bool HitBox(Collider c, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Bounds b = c.bounds;
            if (!b.IntersectRay(ray, out float d) || d > maxDistance) return false;
            Vector3 p = ray.GetPoint(d);
            Vector3 n = Vector3.zero;
            Vector3 local = p - b.center;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float gap = b.extents[i] - Mathf.Abs(local[i]);
                if (gap < best) { best = gap; n = Vector3.zero; n[i] = Mathf.Sign(local[i]); }
            }
            // A hit at distance zero is reported here, with its normal pointing back along the
            // ray; Unity's Raycast does not report a collider that contains the ray's origin.
            hit = new RaycastHit { point = p, normal = d == 0f ? -ray.direction : n, distance = d, collider = c };
            return true;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (HitBox(c, ray, maxDistance, out var h)) hits.Add(h);
            // Results come back nearest first; Unity's RaycastAll gives them in no guaranteed
            // order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, q);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, q);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, q);
            int n = Mathf.Min(hits.Length, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            if (d.sqrMagnitude < 1E-12f) { hitInfo = default; return false; }
            return Raycast(new Ray(start, d), out hitInfo, d.magnitude, layerMask, q);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, q);
            int n = Mathf.Min(found.Length, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        private static bool CapsuleTouches(Collider c, Vector3 p0, Vector3 p1, float radius)
        {
            Bounds b = c.bounds;
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(p0, p1) / Mathf.Max(0.05f, radius * 0.5f)));
            for (int i = 0; i <= steps; i++)
                if (b.SqrDistance(Vector3.Lerp(p0, p1, (float)i / steps)) <= radius * radius) return true;
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Any(c => CapsuleTouches(c, start, end, radius));

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            direction = direction.normalized;
            var colliders = Candidates(layerMask, q);
            float step = Mathf.Max(0.02f, radius * 0.25f);
            // The capsule moves in fixed steps, so the distance is rounded up to a step and the
            // normal always points against the motion. Unity sweeps exactly and returns the
            // surface normal. It also skips colliders the capsule overlaps at the start, which
            // this stub hits at distance zero.
            for (float d = 0f; d <= maxDistance; d += step)
            {
                Vector3 off = direction * d;
                foreach (var c in colliders)
                    if (CapsuleTouches(c, point1 + off, point2 + off, radius))
                    {
                        Vector3 mid = (point1 + point2) * 0.5f + off;
                        hitInfo = new RaycastHit { point = c.bounds.ClosestPoint(mid), normal = -direction, distance = d, collider = c };
                        return true;
                    }
                // With no maximum distance, the search here stops after about 1000 units; Unity
                // searches without that limit.
                if (float.IsInfinity(maxDistance) && d > 1000f) break;
            }
            return false;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, q);
    }
}
