// Stand-in for Unity's navigation (UnityEngine.AIModule): the walkable area is a set of flat
// rectangles the host's scene adds; paths are straight lines, complete when walkable all the way.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum OffMeshLinkType { LinkTypeManual, LinkTypeDropDown, LinkTypeJumpAcross }

    public struct NavMeshHit
    {
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public bool hit;
    }

    public struct OffMeshLinkData
    {
        public Vector3 startPos;
        public Vector3 endPos;
        public bool valid;
        public OffMeshLinkType linkType;
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] Points = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Mathf.Min(results.Length, Points.Length);
            for (int i = 0; i < n; i++) results[i] = Points[i];
            return n;
        }

        public void ClearCorners() { Points = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private const float Step = 0.1f;
        private const float HeightTolerance = 0.6f;
        private static readonly string[] AreaNames = { "Walkable", "Not Walkable", "Jump" };

        internal sealed class Area
        {
            public Vector3 Min, Max;
            public int AreaIndex;
        }

        internal sealed class Link
        {
            public Vector3 Start, End;
            public int AreaIndex;
            public OffMeshLinkType Type;
        }

        internal static readonly List<Area> Areas = new();
        internal static readonly List<Link> Links = new();

        /// <summary>Adds a flat walkable rectangle from min to max (x and z) at min.y, of the given area.</summary>
        public static void AddRectangle(Vector3 min, Vector3 max, int area = 0) =>
            Areas.Add(new Area { Min = Vector3.Min(min, max), Max = Vector3.Max(min, max), AreaIndex = area });

        /// <summary>Adds an off-mesh link (a jump) between two walkable points, of the given area.</summary>
        public static void AddOffMeshLink(Vector3 start, Vector3 end, int area = 2, OffMeshLinkType type = OffMeshLinkType.LinkTypeJumpAcross) =>
            Links.Add(new Link { Start = start, End = end, AreaIndex = area, Type = type });

        public static void RemoveAllNavMeshData() { Areas.Clear(); Links.Clear(); }

        public static int GetAreaFromName(string areaName) => System.Array.IndexOf(AreaNames, areaName);

        private static bool InMask(Area a, int mask) => (mask & (1 << a.AreaIndex)) != 0;

        private static Vector3 Closest(Area a, Vector3 p) =>
            new(Mathf.Clamp(p.x, a.Min.x, a.Max.x), a.Min.y, Mathf.Clamp(p.z, a.Min.z, a.Max.z));

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var a in Areas.Where(a => InMask(a, areaMask)))
            {
                Vector3 p = Closest(a, sourcePosition);
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best)
                {
                    best = d;
                    hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, hit = true };
                }
            }
            return hit.hit;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        internal static bool IsWalkable(Vector3 p, int areaMask) =>
            Areas.Any(a => InMask(a, areaMask) && p.x >= a.Min.x - 1E-4f && p.x <= a.Max.x + 1E-4f &&
                           p.z >= a.Min.z - 1E-4f && p.z <= a.Max.z + 1E-4f && Mathf.Abs(p.y - a.Min.y) <= HeightTolerance);

        private static float HeightAt(Vector3 p, int areaMask)
        {
            var a = Areas.Where(x => InMask(x, areaMask) && p.x >= x.Min.x - 1E-4f && p.x <= x.Max.x + 1E-4f &&
                                     p.z >= x.Min.z - 1E-4f && p.z <= x.Max.z + 1E-4f)
                .OrderBy(x => Mathf.Abs(p.y - x.Min.y)).FirstOrDefault();
            return a != null ? a.Min.y : p.y;
        }

        /// <summary>Walks the straight segment; true with the last walkable point where it leaves the walkable area.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up };
            if (!IsWalkable(sourcePosition, areaMask)) { hit.hit = true; return true; }
            float length = Vector3.Distance(sourcePosition, targetPosition);
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / Step));
            Vector3 last = sourcePosition;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(sourcePosition, targetPosition, (float)i / steps);
                p.y = HeightAt(p, areaMask);
                if (!IsWalkable(p, areaMask) || Mathf.Abs(p.y - last.y) > HeightTolerance)
                {
                    hit.position = last;
                    hit.distance = Vector3.Distance(sourcePosition, last);
                    hit.normal = (last - p).normalized;
                    hit.hit = true;
                    return true;
                }
                last = p;
            }
            hit.position = targetPosition;
            hit.distance = length;
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!SamplePosition(sourcePosition, out var start, 1f, areaMask)) return false;
            bool blocked = Raycast(start.position, targetPosition, out var hit, areaMask);
            bool targetOnMesh = IsWalkable(targetPosition, areaMask);
            Vector3 end = blocked ? hit.position : targetPosition;
            if (!blocked) end.y = HeightAt(end, areaMask);
            path.Points = new[] { start.position, end };
            path.status = !blocked && targetOnMesh ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour, IEngineTick
    {
        private NavMeshPath _path = new();
        private int _corner;
        private Vector3 _nextPosition;
        private bool _placed;
        private Vector3 _destination;
        private NavMesh.Link _onLink;

        public int agentTypeID { get; set; }
        public float speed { get; set; } = 3.5f;
        public float radius { get; set; } = 0.5f;
        public float baseOffset { get; set; }
        public float stoppingDistance { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        /// <summary>Paths are calculated at once here, so none is ever waiting.</summary>
        public bool pathPending => false;
        public bool hasPath => _path.Points.Length > 0;
        public NavMeshPathStatus pathStatus => _path.status;
        public Vector3 destination { get => _destination; set => SetDestination(value); }

        public Vector3 nextPosition
        {
            get { Place(); return _nextPosition; }
            set => _nextPosition = value;
        }

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                float d = Vector3.Distance(nextPosition, _path.Points[_corner]);
                for (int i = _corner; i < _path.Points.Length - 1; i++) d += Vector3.Distance(_path.Points[i], _path.Points[i + 1]);
                return d;
            }
        }

        public bool isOnNavMesh
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return false;
                Place();
                return NavMesh.IsWalkable(_nextPosition - Vector3.up * baseOffset, areaMask) || _onLink != null;
            }
        }

        public bool isOnOffMeshLink => _onLink != null;

        public OffMeshLinkData currentOffMeshLinkData => _onLink == null ? default : new OffMeshLinkData
        {
            startPos = _onLink.Start, endPos = _onLink.End, valid = true, linkType = _onLink.Type
        };

        private void Place()
        {
            if (_placed) return;
            _placed = true;
            _nextPosition = transform.position;
        }

        /// <summary>Re-enabled, the agent is placed anew where its transform is, off any link and without a path.</summary>
        private void OnEnable() { _placed = false; _onLink = null; ResetPath(); }

        public bool SetDestination(Vector3 target)
        {
            // Off the mesh this returns false silently, where Unity also logs an error.
            if (!isOnNavMesh) return false;
            _destination = target;
            return SetPath(PathTo(target));
        }

        private NavMeshPath PathTo(Vector3 target)
        {
            var p = new NavMeshPath();
            if (NavMesh.CalculatePath(_nextPosition, target, areaMask & ~LinkMask(), p) && p.status != NavMeshPathStatus.PathComplete)
            {
                // A jump link whose start this path reaches and whose end is nearer the target joins the path.
                foreach (var link in NavMesh.Links.Where(l => (areaMask & (1 << l.AreaIndex)) != 0))
                {
                    var toLink = new NavMeshPath();
                    var fromLink = new NavMeshPath();
                    if (NavMesh.CalculatePath(_nextPosition, link.Start, areaMask, toLink) && toLink.status == NavMeshPathStatus.PathComplete &&
                        NavMesh.CalculatePath(link.End, target, areaMask, fromLink) && fromLink.status == NavMeshPathStatus.PathComplete)
                    {
                        p.Points = toLink.Points.Concat(fromLink.Points).ToArray();
                        p.status = NavMeshPathStatus.PathComplete;
                        break;
                    }
                }
            }
            return p;
        }

        private static int LinkMask() => NavMesh.Links.Aggregate(0, (m, l) => m | (1 << l.AreaIndex)) & ~1;

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p)
        {
            if (!isOnNavMesh) return false;
            var found = PathTo(targetPosition);
            p.Points = found.Points;
            p.status = found.status;
            return found.Points.Length > 0;
        }

        public bool SetPath(NavMeshPath p)
        {
            _path = new NavMeshPath { Points = p.Points.ToArray(), status = p.status };
            _corner = _path.Points.Length > 1 ? 1 : 0;
            return _path.Points.Length > 0;
        }

        public void ResetPath() { _path = new NavMeshPath(); _corner = 0; velocity = Vector3.zero; }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var hit, 1f, areaMask)) return false;
            _placed = true;
            _onLink = null;
            _nextPosition = hit.position + Vector3.up * baseOffset;
            transform.position = _nextPosition;
            ResetPath();
            return true;
        }

        public void CompleteOffMeshLink()
        {
            if (_onLink == null) return;
            _nextPosition = _onLink.End + Vector3.up * baseOffset;
            _onLink = null;
            if (_corner < _path.Points.Length - 1) _corner++;
        }

        void IEngineTick.Tick(float dt)
        {
            if (!enabled) return;
            Place();
            // With updatePosition off, Unity still moves nextPosition along the path and only
            // leaves the transform alone. This stub stops simulating entirely and reports zero
            // velocity.
            if (!updatePosition) { velocity = Vector3.zero; return; }
            if (isStopped || !hasPath || _onLink != null || dt <= 0f) { velocity = Vector3.zero; _nextPosition = transform.position; return; }
            _nextPosition = transform.position;
            Vector3 before = _nextPosition;
            // Movement has no acceleration, no angular speed and no avoidance of other agents. The
            // agent runs at full speed from its first tick and stops dead, and its rotation snaps
            // at once, unlike Unity's agent.
            float budget = speed * dt;
            while (budget > 0f && _corner < _path.Points.Length)
            {
                Vector3 corner = _path.Points[_corner] + Vector3.up * baseOffset;
                bool last = _corner == _path.Points.Length - 1;
                float stopAt = last ? stoppingDistance : 0f;
                float d = Vector3.Distance(_nextPosition, corner);
                if (d <= stopAt + 1E-4f)
                {
                    if (last) break;
                    if (TryEnterLink(corner)) break;
                    _corner++;
                    continue;
                }
                float move = Mathf.Min(budget, d - stopAt);
                _nextPosition = Vector3.MoveTowards(_nextPosition, corner, move);
                budget -= move;
            }
            velocity = (_nextPosition - before) / dt;
            transform.position = _nextPosition;
            Vector3 flat = new(velocity.x, 0f, velocity.z);
            if (updateRotation && flat.sqrMagnitude > 1E-4f) transform.rotation = Quaternion.LookRotation(flat);
        }

        private bool TryEnterLink(Vector3 corner)
        {
            var link = NavMesh.Links.FirstOrDefault(l => Vector3.Distance(l.Start + Vector3.up * baseOffset, corner) < 0.05f);
            if (link == null) return false;
            // Automatic traversal here is instant: the agent jumps to the link's end in the same
            // tick, where Unity moves it across the link over time.
            if (autoTraverseOffMeshLink) { _nextPosition = link.End + Vector3.up * baseOffset; _corner++; return false; }
            _onLink = link;
            return true;
        }
    }

    /// <summary>
    /// An obstacle here only holds a flag. No path or walkability check consults it, so unlike in
    /// Unity it never blocks or carves the mesh.
    /// </summary>
    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
    }
}
