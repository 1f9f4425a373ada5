using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Gnomes.Server {
    // A* over half-metre ground cells. Walkability and height are read from the
    // scene on demand -- rays down for ground, a capsule sweep for each leg -- so
    // terrain dug after setup is respected and nothing is baked.
    //
    // The search is stepped by the caller instead of run to completion: each call
    // gets an expansion budget and a few milliseconds.
    internal sealed class CavePathfinder {
        public enum SearchStatus { Idle, Running, Found, Failed }

        const float CellSize = 0.5f;
        internal const float MaxStepUp = 2.1f;
        const float MaxDrop = 2.6f;
        const float Radius = 0.13f;
        const float Bottom = 0.3f;
        const float Headroom = 0.8f;
        const float HopHeadroom = 0.6f;
        const float HopRise = 0.35f;
        const int MaxExpansions = 80_000;
        const int ShrinkAbove = 250_000;
        const float Lane = 0.125f;

        public SearchStatus Status { get; private set; } = SearchStatus.Idle;
        public Vector3 Goal { get; private set; }
        // When the search last ended.
        public float FinishedAt { get; private set; }

        // Expansions used so far.
        public int Expansions => _expansions;
        // Ran out of open nodes rather than hitting the expansion cap: growing the cap cannot help.
        public bool Exhausted { get; private set; }

        // Cost of the route found, from the start to the goal, with climbs
        // counting extra. Zero until a search has found one.
        public float PathCost { get; private set; }

        // Nodes the flood turned away for being past its radius. Zero for goal searches.
        public int PrunedByRadius { get; private set; }

        public readonly List<Vector3> Path = new();

        // Nodes the search is made of -- ground positions a gnome could stand on, a cell apart.
        public int NodeCount => _nodes.Count;
        public Vector3 BoundsMin => _min;      // box of ground reached since the start
        public Vector3 BoundsMax => _max;
        public bool StartSnapped { get; private set; }
        Dictionary<long, Node> _nodes = new();
        // Ground, no-ground and no-ledge answers. Reset each search.
        Dictionary<long, Vector3> _groundCache = new();
        HashSet<long> _noGround = new();
        HashSet<long> _noLedge = new();
        readonly MinHeap _open = new();
        int _expansions;
        Vector3 _start, _goalGround;
        bool _checkGoal;
        bool _reverse;
        long _bestKey;
        float _bestH;
        // Collections are pooled: clearing keeps their capacity. A search that
        // grew them past LargeCollection is large; once none has been for
        // ShrinkIdleSeconds, the next search replaces them, and past ShrinkAbove
        // they are replaced at once.
        int _peakCount;
        float _lastLargeAt = -1000f;
        const int LargeCollection = 16384;
        const float ShrinkIdleSeconds = 60f;
        int _maxExpansions = MaxExpansions;
        bool _flood;
        float _floodRadius;
        Vector3 _min, _max;
        readonly Transform _ignore;
        readonly List<Vector3> _simplified = new();

        /// <summary>
        /// Shared by every instance. Each query's results are read before the next query overwrites
        /// them, and hits beyond 24 are lost.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[24];
        static readonly Stopwatch Clock = new();

        public CavePathfinder(Transform ignore) { _ignore = ignore; }

        public void Start(Vector3 from, Vector3 to, bool reverse = false, int maxExpansions = MaxExpansions, bool checkGoal = false) => Begin(from, to, reverse, maxExpansions, checkGoal, false, 0f);
        // Explores everything within a radius of the start. The goal is the
        // start, the heuristic is zero so cost tracks distance walked, and the
        // expansion cap is the usual back-stop.
        public void StartFlood(Vector3 from, float radius, int maxExpansions) => Begin(from, from, false, maxExpansions, false, true, Mathf.Max(1f, radius));

        // maxExpansions is clamped to MaxExpansions.
        void Begin(Vector3 from, Vector3 to, bool reverse, int maxExpansions, bool checkGoal, bool flood, float floodRadius) {
            // A search abandoned mid-run is noted too, so its size counts
            // towards shrinking.
            if (Status == SearchStatus.Running) NoteSize();
            // The peak is kept across small searches until replacement happens. It shrinks
            // immediately when the peak exceeds 250,000, or when the peak exceeds 16,384 and no
            // search has reached that size for 60 s.
            if (_peakCount > ShrinkAbove || (_peakCount > LargeCollection && Time.time - _lastLargeAt > ShrinkIdleSeconds)) {
                _nodes = new Dictionary<long, Node>();
                _groundCache = new Dictionary<long, Vector3>();
                _noGround = new HashSet<long>();
                _noLedge = new HashSet<long>();
                // Any capacity above 0 counts as too large, so the heap list is always replaced.
                _open.Clear(0);      // drops the heap's capacity too
                _peakCount = 0;
            } else {
                _nodes.Clear();
                _groundCache.Clear();
                _noGround.Clear();
                _noLedge.Clear();
                // A heap grown above ShrinkAbove goes too.
                _open.Clear(ShrinkAbove);
            }
            Path.Clear();
            _expansions = 0;
            _blockedNoGround = _blockedHeight = _blockedMove = 0;
            _lastBlocker = null;
            // Any requested cap is clamped between 1 and 80,000.
            _maxExpansions = Mathf.Clamp(maxExpansions, 1, MaxExpansions);
            _reverse = reverse;
            _flood = flood;
            _floodRadius = floodRadius;
            PrunedByRadius = 0;
            Exhausted = false;
            PathCost = 0;
            _start = SnapStart(from);
            Goal = flood ? _start : to;
            _min = _max = _start;
            if (flood) { _goalGround = _start; _checkGoal = false; }
            else {
                // The ray starts 0.6 m above the goal and reaches 1.9 m below it. Without ground
                // there, the raw point is used.
                _goalGround = GroundBelow(to + Vector3.up * 0.6f, 2.5f, out var g) ? g : to;
                // Reaching the goal's cell doesn't mean the goal's ground is reachable; when asked, the last leg onto it is checked too.
                _checkGoal = checkGoal && PhysicsUtil.CapsuleFits(_goalGround, Radius, Bottom, Headroom, _ignore);
            }
            long root = Key(_start);
            _nodes[root] = new Node { Pos = _start, G = 0, Parent = long.MinValue };
            _bestKey = root;
            _bestH = Heuristic(_start);
            _open.Push(root, _bestH);
            Status = SearchStatus.Running;
        }

        public void Cancel() { if (Status == SearchStatus.Running) NoteSize(); Status = SearchStatus.Idle; }

        void NoteSize() {
            // This measures the node dictionary against the other caches combined and takes
            // whichever is larger.
            int n = Mathf.Max(_nodes.Count, _groundCache.Count + _noGround.Count + _noLedge.Count);
            if (n > LargeCollection) _lastLargeAt = Time.time;
            _peakCount = Mathf.Max(_peakCount, n);
        }

        // `maxMilliseconds` is the per-call ceiling; a search that runs out of
        // time simply continues on the next call. The clock is checked before
        // every expansion.
        public void Step(int budget, double maxMilliseconds = 2.5) {
            if (Status != SearchStatus.Running) return;
            Clock.Restart();
            while (budget-- > 0) {
                // The time is checked before the budget is spent. The first expansion almost
                // always runs.
                if (Clock.Elapsed.TotalMilliseconds > maxMilliseconds) return;
                // Running out of open nodes is checked first, so Exhausted is true whenever the
                // list is empty, even if the cap is reached at the same moment.
                if (_open.Count == 0 || _expansions >= _maxExpansions) { Exhausted = _open.Count == 0; Finish(false); return; }
                long key = _open.Pop();
                Node node = _nodes[key];
                // Nodes re-pushed at a lower cost leave their older heap entries behind. Those
                // entries are skipped here and use no expansions.
                if (node.Closed) continue;
                node.Closed = true;
                // Node is a struct, so the closed flag must be written back into the dictionary.
                _nodes[key] = node;
                _expansions++;

                // The goal is tested when a node is popped, not when it is pushed, so the cheapest
                // route to it wins. A flood never takes this branch: it ends through the cap or an
                // empty open list and finishes as Failed, with Exhausted telling whether the whole
                // radius was covered.
                if (!_flood && IsGoal(node.Pos) && ReachesGoal(node.Pos)) { PathCost = node.G; Build(key); Finish(true); return; }
                float h = Heuristic(node.Pos);
                if (h < _bestH) { _bestH = h; _bestKey = key; }

                Expand(key, node);
            }
        }

        /// <summary>
        /// The diagonals are unit length, so every step is 0.5 m flat, about 0.354 m on each axis.
        /// A diagonal step can land in the node's own cell; it is then skipped as closed.
        /// </summary>
        static readonly Vector2[] Dirs = {
            new(1, 0), new(-1, 0), new(0, 1), new(0, -1),
            new(0.7071f, 0.7071f), new(-0.7071f, 0.7071f), new(0.7071f, -0.7071f), new(-0.7071f, -0.7071f),
        };

        void Expand(long key, Node node) {
            float floodRadiusSq = _floodRadius * _floodRadius;
            foreach (var d in Dirs) {
                Vector3 cand = node.Pos + new Vector3(d.x, 0, d.y) * CellSize;
                if ((cand - _start).sqrMagnitude > 300f * 300f) continue;     // runaway guard, not a tuned measure
                // The radius is measured flat, and height is ignored.
                if (_flood && (new Vector2(cand.x - _start.x, cand.z - _start.z)).sqrMagnitude > floodRadiusSq) { PrunedByRadius++; continue; }
                TryStep(key, node, cand);
            }
        }

        enum StepResult { Added, Skipped, Blocked }

        // One neighbouring cell: the ground found below a ray from a step's
        // height above the node, a lower floor under a shelf that ground turns
        // out to be, and -- searching in reverse -- a ledge above.
        StepResult TryStep(long key, Node node, Vector3 cand) {
            StepResult result;
            // The ray starts 2.2 m above the node and is 4.8 m long, so it ends MaxDrop below the
            // node. It takes the nearest ground, which means a shelf above a reachable floor is
            // found first.
            if (GroundBelow(new Vector3(cand.x, node.Pos.y + MaxStepUp + 0.1f, cand.z), MaxStepUp + 0.1f + MaxDrop, out var g)) {
                result = StepTo(key, node, g);
                // Ground well above the node may be a shelf with a reachable floor under it.
                if (g.y - node.Pos.y > 0.6f) {
                    float lowest = node.Pos.y - MaxDrop;
                    // For example, with the node at y 0 and a shelf at 1.5, the ray runs from 1.45
                    // down 4.05 m to -2.6. The floor must also lie more than Headroom under the
                    // shelf for a gnome to stand there.
                    float len = g.y - 0.05f - lowest;
                    if (len > 0.1f && GroundBelow(g + Vector3.down * 0.05f, len, out var floor) && g.y - floor.y > Headroom) {
                        var shelf = StepTo(key, node, floor);
                        // A bad shelf does not answer for a good floor.
                        if (shelf == StepResult.Added || (shelf == StepResult.Skipped && result == StepResult.Blocked)) result = shelf;
                    }
                }
            } else {
                _blockedNoGround++;
                result = StepResult.Blocked;
            }
            // Searching backwards, the cell may be reached by dropping off a
            // ledge above the node's level.
            if (_reverse && TryLedgeAbove(cand, node.Pos, out var ledge)) {
                var up = StepTo(key, node, ledge);
                if (up == StepResult.Added || (up == StepResult.Skipped && result == StepResult.Blocked)) result = up;
            }
            return result;
        }

        // Adds `ground` as a neighbour of `node` if the move between them is
        // walkable and cheaper than any route to it found so far.
        StepResult StepTo(long key, Node node, Vector3 ground) {
            float rise = ground.y - node.Pos.y;
            // Judged in the direction the gnome walks: a reverse search walks
            // the move the other way round.
            float climb = _reverse ? -rise : rise;
            // Blocked steps of every kind are counted here and in the lines that follow for
            // BlockSummary. The counters are reset in Begin.
            if (climb > MaxStepUp || climb < -MaxDrop) { _blockedHeight++; return StepResult.Blocked; }
            long k = Key(ground);
            // Settled nodes are rejected before the costly sweep in CanMove.
            if (_nodes.TryGetValue(k, out var prev) && prev.Closed) return StepResult.Skipped;
            if (!(_reverse ? CanMove(ground, node.Pos) : CanMove(node.Pos, ground))) { _blockedMove++; return StepResult.Blocked; }
            // A climb costs more than the same length on the same level.
            float step = Vector3.Distance(node.Pos, ground) + (climb > 0.4f ? 0.6f : 0f);
            float g = node.G + step;
            // Re-found cheaper, it enters the open list again.
            if (_nodes.TryGetValue(k, out prev) && prev.G <= g) return StepResult.Skipped;
            // Positions are not snapped to cell centres. A node keeps the exact point its ray hit,
            // and a cheaper arrival in the same cell replaces it with its own point.
            _nodes[k] = new Node { Pos = ground, G = g, Parent = key };
            _open.Push(k, g + Heuristic(ground));
            _min = Vector3.Min(_min, ground);
            _max = Vector3.Max(_max, ground);
            return StepResult.Added;
        }

        // Can a gnome walk from ground `from` to ground `to`: headroom at both
        // ends, a capsule swept across at the higher level, and for a long leg
        // ground under its middle.
        bool CanMove(Vector3 from, Vector3 to) {
            float top = Mathf.Max(from.y, to.y);
            float rise = to.y - from.y;
            bool hop = rise > HopRise || rise < -HopRise;
            if (rise < -HopRise) {
                // When dropping, the landing spot needs clear space up to the upper level plus
                // HopHeadroom. Rays start 0.1 m up so they begin outside the floor.
                if (Blocked(to + Vector3.up * 0.1f, Vector3.up, -rise + HopHeadroom - 0.1f)) return false;
            } else if (Blocked(to + Vector3.up * 0.1f, Vector3.up, Headroom - 0.1f)) return false;
            if (rise > HopRise && Blocked(from + Vector3.up * 0.1f, Vector3.up, rise + HopHeadroom - 0.1f)) return false;
            Vector3 a = new Vector3(from.x, top, from.z), b = new Vector3(to.x, top, to.z);
            Vector3 dir = b - a;
            float len = dir.magnitude;
            // A leg of zero length, one straight up or down, needs only the headroom rays above.
            if (len < 0.001f) return true;
            dir /= len;
            float head = hop ? HopHeadroom : Headroom;
            // The capsule spans from Bottom to head above the higher end. Its lower edge at 0.3 m
            // lets it pass over lips lower than that. Its upper centre is 0.67 m up for a level
            // leg and 0.47 m for a hop.
            Vector3 p1 = a + Vector3.up * (Bottom + Radius);
            Vector3 p2 = a + Vector3.up * Mathf.Max(Bottom + Radius, head - Radius);
            int n = Physics.CapsuleCastNonAlloc(p1, p2, Radius, dir, Hits, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                if (!PhysicsUtil.IsSolid(Hits[i].collider, _ignore)) continue;
                // Floor the capsule starts touching is not a wall.
                if (Hits[i].distance <= 0f && Hits[i].normal.y > 0.6f) continue;
                _lastBlocker = Hits[i].collider;
                return false;
            }
            // Expand's steps are always 0.5 m flat, so this only applies to longer legs from
            // ReachesGoal and CanStepIntoExplored. The ray reaches 1 m below the lower end.
            if (len > 0.75f) {
                Vector3 mid = (a + b) * 0.5f;
                float drop = top - Mathf.Min(from.y, to.y) + 1f;
                if (!GroundBelow(mid + Vector3.up * Bottom, Bottom + drop, out _)) return false;
            }
            return true;
        }

        void Build(long key) => BuildInto(key, Path, _reverse);

        void BuildInto(long key, List<Vector3> into, bool reverse) {
            into.Clear();
            while (key != long.MinValue && _nodes.TryGetValue(key, out var node)) {
                into.Add(node.Pos);
                key = node.Parent;
            }
            // The list is read from the node back to the root. A forward search flips it to run
            // root first, while a reverse search leaves it as it is.
            if (!reverse) into.Reverse();
            Simplify(into);
        }

        // A route from the start to `key`'s node, read off the search tree and
        // simplified like Path.
        public bool BuildPathTo(long key, List<Vector3> into) {
            into.Clear();
            if (!_nodes.ContainsKey(key)) return false;
            // A reverse search returns the route starting at `key`'s node and ending at the search
            // start.
            BuildInto(key, into, _reverse);
            return into.Count > 0;
        }

        // Can a gnome at `ground` step onto a nearby node the search has explored?
        public bool CanStepIntoExplored(Vector3 ground, List<NodeRef> scratch) {
            // Up to six candidates are taken, cheapest first by G plus flat distance. Scratch is
            // overwritten.
            CollectNodesNear(ground, Headroom, MaxDrop, MaxStepUp, scratch, 6);
            int tested = 0;
            foreach (var r in scratch) {
                float dy = r.Pos.y - ground.y;
                // Standing on it already also qualifies.
                if (FlatDistance(r.Pos, ground) < 0.2f && Mathf.Abs(dy) < Bottom) return true;
                if (dy > MaxStepUp || dy < -MaxDrop) continue;
                // Only a few legs are swept.
                if (++tested > 3) break;
                if (CanMove(ground, r.Pos)) return true;
            }
            return false;
        }

        // Copies up to `max` of the explored nodes.
        public int CopyNodes(List<NodeRef> into, int max) {
            into.Clear();
            foreach (var kvp in _nodes) {
                if (into.Count >= max) break;
                into.Add(new NodeRef { Key = kvp.Key, Pos = kvp.Value.Pos, G = kvp.Value.G });
            }
            return into.Count;
        }

        public void CollectNodesNear(Vector3 p, float flatRadius, float below, float above, List<NodeRef> result, int max) {
            result.Clear();
            if (_nodes.Count == 0 || max <= 0) return;
            // One extra cell of margin, because node positions lie off cell centres.
            int half = Mathf.CeilToInt(flatRadius / CellSize) + 1;
            int cx = Mathf.FloorToInt(p.x / CellSize), cz = Mathf.FloorToInt(p.z / CellSize);
            int cy0 = Mathf.RoundToInt((p.y - below) / CellSize), cy1 = Mathf.RoundToInt((p.y + above) / CellSize);
            float flat2 = flatRadius * flatRadius;
            for (int x = -half; x <= half; x++)
                for (int z = -half; z <= half; z++)
                    for (int y = cy0; y <= cy1; y++) {
                        // Must pack exactly as Key and PackKey do, or lookups miss.
                        long k = ((long)((cx + x) & 0xFFFFF) << 40) | ((long)(y & 0xFFFFF) << 20) | (uint)((cz + z) & 0xFFFFF);
                        if (!_nodes.TryGetValue(k, out var node)) continue;
                        float dx = node.Pos.x - p.x, dz = node.Pos.z - p.z, flat = dx * dx + dz * dz;
                        if (flat > flat2 || node.Pos.y < p.y - below || node.Pos.y > p.y + above) continue;
                        float w = node.G + Mathf.Sqrt(flat);
                        int i = result.Count;
                        while (i > 0 && result[i - 1].G + FlatDistance(result[i - 1].Pos, p) > w) i--;
                        if (i >= max) continue;
                        result.Insert(i, new NodeRef { Key = k, Pos = node.Pos, G = node.G });
                        if (result.Count > max) result.RemoveAt(max);
                    }
        }

        public static void CellCoords(Vector3 p, out int x, out int y, out int z) {
            x = Mathf.FloorToInt(p.x / CellSize);
            y = Mathf.RoundToInt(p.y / CellSize);
            z = Mathf.FloorToInt(p.z / CellSize);
        }

        public static long PackKey(int x, int y, int z) => ((long)(x & 0xFFFFF) << 40) | ((long)(y & 0xFFFFF) << 20) | (uint)(z & 0xFFFFF);

        void Simplify(List<Vector3> path) {
            if (path.Count < 3) return;
            // A reused scratch list instead of one allocated per call.
            var simplified = _simplified; simplified.Clear();
            simplified.Add(path[0]);
            for (int i = 1; i < path.Count - 1; i++) {
                Vector3 a = simplified[simplified.Count - 1], b = path[i + 1], c = path[i];
                bool sameLevel = Mathf.Abs(c.y - a.y) < 0.2f && Mathf.Abs(b.y - c.y) < 0.2f;
                Vector3 d1 = c - a, d2 = b - c; d1.y = 0; d2.y = 0;
                // A dot product above 0.99 allows about 8 degrees of bend. The comparison is
                // against the last point kept, so a long straight level run collapses to its two
                // ends.
                bool straight = d1.sqrMagnitude > 0.0001f && d2.sqrMagnitude > 0.0001f && Vector3.Dot(d1.normalized, d2.normalized) > 0.99f;
                if (!(sameLevel && straight)) simplified.Add(c);
            }
            simplified.Add(path[path.Count - 1]);
            path.Clear(); path.AddRange(simplified);
            simplified.Clear();
        }

        void Finish(bool found) {
            NoteSize();
            Status = found ? SearchStatus.Found : SearchStatus.Failed;
            FinishedAt = Time.time;
            // A failed goal search keeps the route to the closest point it
            // reached; otherwise there is no route.
            if (!found && !_flood && _bestKey != Key(_start)) { Build(_bestKey); return; }
            if (!found) Path.Clear();
        }

        static float FlatDistance(Vector3 a, Vector3 b) {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Each axis gets 20 bits, masked, so negative cells wrap: x = -1 packs as 0xFFFFF. Keys
        /// use 60 bits and are never negative, which is why long.MinValue can mark the root's
        /// missing parent. The 300 m guard keeps a search within 600 cells of its start, far inside
        /// the 2^20 range. Height is rounded, not floored: 1.24 m is layer 2 and 1.26 m is layer 3.
        /// </summary>
        static long Key(Vector3 p) {
            long x = Mathf.FloorToInt(p.x / CellSize) & 0xFFFFF;
            long z = Mathf.FloorToInt(p.z / CellSize) & 0xFFFFF;
            long y = Mathf.RoundToInt(p.y / CellSize) & 0xFFFFF;
            return (x << 40) | (y << 20) | z;
        }

        // A finer column key for the no-ledge cache, per node level.
        static long ColumnKey(Vector3 cand, float fromY) {
            // Candidates lie off the cell grid, so columns are keyed at Lane spacing rather than
            // per cell.
            long x = Mathf.RoundToInt(cand.x / Lane) & 0xFFFFF;
            long z = Mathf.RoundToInt(cand.z / Lane) & 0xFFFFF;
            long y = Mathf.RoundToInt(fromY / CellSize) & 0xFFFFF;
            return (x << 40) | (y << 20) | z;
        }

        // Ground to start from: under the given point, else a little above or
        // below it, else the nearest spot a capsule fits within a metre and a
        // half that can be reached without a wall in between.
        Vector3 SnapStart(Vector3 from) {
            StartSnapped = false;
            if (GroundBelow(from + Vector3.up * 0.6f, 2.5f, out var g)) return g;
            StartSnapped = true;
            // The second attempt accepts ground up to 1.6 m above the point, if nothing solid lies
            // between.
            if (GroundBelow(from + Vector3.up * 1.6f, 1.6f, out g) && !PhysicsUtil.IsBlocked(from + Vector3.up * Bottom, g + Vector3.up * Bottom, _ignore)) return g;
            if (GroundBelow(from + Vector3.up * 0.6f, 6f, out g) && PhysicsUtil.CapsuleFits(g, Radius, Bottom, Headroom, _ignore)) return g;
            // The rings are 0.5, 1.0 and 1.5 m out in eight directions. If every attempt fails,
            // the raw point is used and StartSnapped reads false.
            for (int step = 1; step <= 3; step++) {
                float d = step * 0.5f;
                foreach (var dir in Dirs) {
                    Vector3 shifted = from + new Vector3(dir.x, 0, dir.y) * d;
                    if (!GroundBelow(shifted + Vector3.up * 1.2f, 4f, out g)) continue;
                    if (!PhysicsUtil.CapsuleFits(g, Radius, Bottom, Headroom, _ignore)) continue;
                    Vector3 a = from + Vector3.up * 0.5f, b = g + Vector3.up * 0.5f;
                    var dn = b - a;
                    // Never a spot with a wall across the way to it.
                    if (dn.sqrMagnitude > 0.0001f && PhysicsUtil.IsBlocked(a, b + dn.normalized * HopRise, _ignore)) continue;
                    return g;
                }
            }
            StartSnapped = false;
            return from;
        }

        bool Blocked(Vector3 origin, Vector3 dir, float length) {
            int n = Physics.RaycastNonAlloc(origin, dir, Hits, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (PhysicsUtil.IsSolid(Hits[i].collider, _ignore)) return true;
            return false;
        }

        // Nearest walkable ground hit by a ray straight down.
        bool GroundBelow(Vector3 origin, float length, out Vector3 ground) {
            ground = default;
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++) {
                // A normal.y of 0.45 accepts slopes up to about 63 degrees.
                if (Hits[i].normal.y < 0.45f || !PhysicsUtil.IsSolid(Hits[i].collider, _ignore) || Hits[i].distance >= nearest) continue;
                nearest = Hits[i].distance;
                ground = Hits[i].point;
            }
            return nearest < float.MaxValue;
        }

        // A ledge above the node, higher than a step but within a drop, from
        // which dropping back lands on the node's own floor. Columns with no
        // ground in that band at all are remembered.
        bool TryLedgeAbove(Vector3 cand, Vector3 node, out Vector3 ledge) {
            ledge = default;
            float fromY = node.y;
            long ck = ColumnKey(cand, fromY);
            if (_noLedge.Contains(ck)) return false;
            // The cached test covers the whole half-metre layer the node sits in.
            float nodeLayer = Mathf.RoundToInt(fromY / CellSize) * CellSize;
            // The cached band spans the whole layer, so it contains every node band in it. For a
            // node at 1.1 (layer 1.0), the cached test senses from 3.9 down to 2.9, while the
            // node's own band is 3.75 to 3.25. A column empty there is empty for every node in
            // that layer.
            float senseHigh = nodeLayer + 0.25f + MaxDrop + 0.05f, senseLow = nodeLayer - 0.25f + MaxStepUp + 0.05f;
            if (!GroundBelow(new Vector3(cand.x, senseHigh, cand.z), senseHigh - senseLow, out _)) { _noLedge.Add(ck); return false; }
            float hi = fromY + MaxDrop + 0.05f, lo = fromY + MaxStepUp + 0.05f;
            if (!GroundBelow(new Vector3(cand.x, hi, cand.z), hi - lo, out ledge)) return false;
            float rise = ledge.y - fromY;
            if (rise <= MaxStepUp || rise > MaxDrop) return false;
            // Looking down the node's column from the ledge has to find the node's floor.
            if (!GroundBelow(new Vector3(node.x, ledge.y + MaxStepUp + 0.1f, node.z), MaxStepUp + 0.1f + MaxDrop, out var below)) return false;
            return Mathf.Abs(below.y - fromY) < Bottom;
        }

        bool IsGoal(Vector3 p) {
            Vector3 d = Goal - p;
            float dy = Mathf.Abs(d.y);
            d.y = 0;
            // Measured against Goal itself, not its ground: within 0.8 m flat and 1.6 m
            // vertically.
            return d.magnitude < Headroom && dy < 1.6f;
        }

        // With the goal check on, the last leg onto the goal's ground has to be walkable too.
        bool ReachesGoal(Vector3 p) {
            if (!_checkGoal) return true;
            Vector3 d = _goalGround - p;
            float dy = d.y;
            d.y = 0;
            // Within 5 cm flat and Bottom vertically, the node already stands on the goal's
            // ground.
            if (d.sqrMagnitude < 0.05f * 0.05f && Mathf.Abs(dy) < Bottom) return true;
            float climb = _reverse ? -dy : dy;
            if (climb > MaxStepUp || climb < -MaxDrop) return false;
            return _reverse ? CanMove(_goalGround, p) : CanMove(p, _goalGround);
        }

        float Heuristic(Vector3 p) => _flood ? 0f : Vector3.Distance(p, Goal);

        int _blockedNoGround, _blockedHeight, _blockedMove;
        Collider _lastBlocker;
        public string BlockSummary {
            get {
                string last = _lastBlocker == null ? "" : $" (última: {_lastBlocker.name} [{PhysicsUtil.LayerName(_lastBlocker.gameObject.layer)}])";
                // Refusals are counted by cause: no ground, height, and wall. It also gives the
                // last wall collider and the closest straight-line distance left. For a flood,
                // that distance stays 0.
                return $"sem chão {_blockedNoGround}, altura {_blockedHeight}, parede {_blockedMove}" + last + $", mais perto do alvo: {_bestH:0.0} m" + (StartSnapped ? ", início ajustado ao chão" : "");
            }
        }

        sealed class MinHeap {
            List<(float F, long Key)> _items = new();

            public int Count => _items.Count;

            // Drops the list's capacity when it exceeds `shrinkAbove`.
            public void Clear(int shrinkAbove = int.MaxValue) {
                if (_items.Capacity > shrinkAbove) { _items = new List<(float, long)>(); return; }
                _items.Clear();
            }

            public void Push(long key, float f) {
                _items.Add((f, key));
                int i = _items.Count - 1;
                while (i > 0) {
                    int parent = (i - 1) / 2;
                    if (_items[parent].F <= _items[i].F) break;
                    (_items[parent], _items[i]) = (_items[i], _items[parent]);
                    i = parent;
                }
            }

            public long Pop() {
                long top = _items[0].Key;
                int last = _items.Count - 1;
                _items[0] = _items[last];
                _items.RemoveAt(last);
                int i = 0;
                while (true) {
                    int l = 2 * i + 1, r = l + 1, min = i;
                    if (l < _items.Count && _items[l].F < _items[min].F) min = l;
                    if (r < _items.Count && _items[r].F < _items[min].F) min = r;
                    if (min == i) break;
                    (_items[min], _items[i]) = (_items[i], _items[min]);
                    i = min;
                }
                return top;
            }
        }

        struct Node {
            public Vector3 Pos;
            public float G;
            public long Parent;
            public bool Closed;
        }

        public struct NodeRef {
            public long Key;
            public Vector3 Pos;
            public float G;
        }
    }
}
