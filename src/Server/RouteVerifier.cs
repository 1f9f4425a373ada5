using System;
using System.Collections.Generic;
using System.Diagnostics;
using Gnomes.Net;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace Gnomes.Server
{
    /// <summary>
    /// Tells a gnome which of its targets it can really walk to. Candidates come from the rules;
    /// the nearest few get a route checked within the shared per-frame budget: the NavMesh first,
    /// the cave search where the gnome or the target lies off it. The brain takes a target only
    /// once its route is verified, and the route goes to the mover with it.
    /// </summary>
    internal class RouteVerifier<T> where T : NetworkBehaviour
    {
        public Action<NetworkBehaviour, List<Vector3>, Vector3> PocketClosed;
        public Action GnomeFloodClosed;

        public readonly RouteTargetRules<T> Rules;

        private enum Verdict : byte { Routed, Pending, Failed }

        // Flood: the search round a gnome in the cave, NearCheckRadius wide. Exit: its way out to
        // the cave entry. Far: a search back from one target towards the gnome; when that target
        // turns out shut in a pocket, the same job then searches from the gnome towards it for the
        // digger (that second search no longer counts as a far one).
        private enum JobKind : byte { Flood, Exit, Far }

        private sealed class Job
        {
            public CavePathfinder Search;
            public JobKind Kind;
            public T Target;
            public uint Id;
            public Vector3 Reach;
            public Vector3 From;
            public Vector3 Start;
            public bool NavStart;
            public bool ForDigger;
        }

        /// <summary>
        /// Corners from Start to Goal; the first NavCorners of them are NavMesh corners. A Start on
        /// the NavMesh (NavStart) serves the gnome from anywhere on it. At is when the ground along
        /// it was last read.
        /// </summary>
        private sealed class Route
        {
            public readonly List<Vector3> Corners = new List<Vector3>();
            public int NavCorners;
            public bool NavStart;
            public Vector3 Start, Goal, Min, Max;
            public float At;

            public void CopyFrom(Route other)
            {
                Corners.Clear();
                Corners.AddRange(other.Corners);
                NavCorners = other.NavCorners;
                NavStart = other.NavStart;
                Start = other.Start;
                Goal = other.Goal;
                At = other.At;
                Fit();
            }

            /// <summary>The box round the corners and the goal, for TerrainChangedNear.</summary>
            public void Fit()
            {
                Min = Max = Goal;
                foreach (var c in Corners)
                {
                    Min = Vector3.Min(Min, c);
                    Max = Vector3.Max(Max, c);
                }
            }
        }

        // A gnome that moved farther than this from where a route or the flood started needs a new one.
        private const float MovedDistance = 1f;
        // How far the gnome may stand from the remembered way out and still join it.
        private const float JoinDistance = 1.5f;
        private const float NavSample = 1.5f;

        private static float FloodRadius => Mathf.Max(1f, Plugin.NearCheckRadius);

        private readonly Transform _gnome;
        private readonly GnomeMover _mover;
        private readonly int _jobs, _candidates, _verifyAhead, _farJobs, _searchBudget;
        private readonly bool _nearFlood, _pocketMemory;
        private readonly float _farStartCooldown, _lookAhead;

        private readonly List<T> _list = new List<T>();
        // Far searches that found a way, by target netId.
        private readonly Dictionary<uint, Route> _routes = new Dictionary<uint, Route>();
        private readonly List<Job> _running = new List<Job>();
        private readonly Stack<CavePathfinder> _spare = new Stack<CavePathfinder>();
        private readonly CavePathfinder _flood;
        private Vector3 _floodFrom;
        private float _floodAt;
        // The digger hears of one target per flood that found the gnome shut in.
        private bool _floodTold;
        // The way out of the cave, from where the gnome stood to the cave entry.
        private readonly Route _exit = new Route();
        private bool _hasExit;
        private bool _exitFailed;
        private Vector3 _exitFailedFrom;
        private float _lastFarStart = -100f;
        // The route of the last candidate found routed, and the one handed to the mover.
        private readonly Route _pick = new Route();
        private uint _pickId;
        private readonly Route _walk = new Route();
        private bool _walking;
        private readonly NavMeshPath _navPath = new NavMeshPath();
        private readonly List<CavePathfinder.NodeRef> _near = new List<CavePathfinder.NodeRef>();
        private readonly List<Vector3> _dig = new List<Vector3>();
        private static readonly Stopwatch Clock = new Stopwatch();

        public RouteVerifier(Transform gnome, GnomeMover mover, RouteTargetRules<T> rules, int jobs, int candidates,
            int verifyAhead, bool nearFlood, int farJobs, float farStartCooldown, int searchBudget, bool pocketMemory,
            float lookAheadMaxDistance)
        {
            _gnome = gnome;
            _mover = mover;
            Rules = rules;
            _jobs = Mathf.Max(1, jobs);
            _candidates = Mathf.Max(1, candidates);
            _verifyAhead = Mathf.Clamp(verifyAhead, 1, _candidates);
            _nearFlood = nearFlood;
            _farJobs = Mathf.Max(0, farJobs);
            _farStartCooldown = farStartCooldown;
            _searchBudget = Mathf.Max(1, searchBudget);
            _pocketMemory = pocketMemory;
            _lookAhead = Mathf.Max(1f, lookAheadMaxDistance);
            _flood = new CavePathfinder(gnome);
        }

        public bool TryGetReach(T target, out Vector3 stand) => Rules.TryGetReach(target, out stand);

        /// <summary>
        /// One sweep: the nearest candidates the filter lets through, a route checked for the first
        /// verifyAhead of them, and the nearest Ready one whose route is verified. pending: some
        /// candidate is still being checked or is not ready yet.
        /// </summary>
        public bool TryPick(int maxRarity, Predicate<T> filter, out T target, out bool pending)
        {
            target = null;
            pending = false;
            Vector3 from = _mover.SearchOrigin();
            Rules.GetCandidates(from, maxRarity, _list, _candidates, filter);
            for (int i = 0; i < _list.Count && i < _verifyAhead; i++)
            {
                T c = _list[i];
                // Past the look-ahead distance only while nothing nearer is still being checked.
                if (pending && FlatDistance(from, c.transform.position) > _lookAhead)
                    break;
                var availability = Rules.Check(c, maxRarity, false);
                if (availability != ItemScanner.Availability.Ready && availability != ItemScanner.Availability.Waiting)
                    continue;
                Verdict v = Verify(c, from);
                if (v == Verdict.Routed && availability == ItemScanner.Availability.Ready)
                {
                    target = c;
                    return true;
                }
                if (v != Verdict.Failed)
                    pending = true;
            }
            return false;
        }

        /// <summary>Puts the mover on the route TryPick verified for this target. False when there is none.</summary>
        public bool Apply(T target)
        {
            if (target == null || target.netId != _pickId)
                return false;
            _walk.CopyFrom(_pick);
            _walking = true;
            return _mover.SetRoute(_walk.Goal, _walk.Corners, _walk.NavCorners);
        }

        /// <summary>
        /// Back to a spot on the NavMesh (the stash, home) from inside the cave along the remembered
        /// way out. False leaves the mover to plan on its own.
        /// </summary>
        public bool RouteTo(Vector3 goal)
        {
            Vector3 from = _mover.SearchOrigin();
            if (!_mover.HasCaveEntry || OnNav(from, out _) || !OnNav(goal, out Vector3 end))
                return false;
            _pickId = 0;
            _pick.Corners.Clear();
            if (!JoinExit(from, _pick) || !AddNav(_mover.CaveEntry, end, _pick.Corners))
                return false;
            _pick.NavCorners = 0;
            _pick.Goal = goal;
            _pick.At = _exit.At;
            _walk.CopyFrom(_pick);
            _walking = true;
            return _mover.SetRoute(goal, _walk.Corners, 0);
        }

        /// <summary>Forgets what is known about the way to this target, so the next sweep checks it anew.</summary>
        public void Forget(T target)
        {
            if (target != null)
                _routes.Remove(target.netId);
        }

        /// <summary>
        /// The gnome could not take the target: another place to stand if the rules know one,
        /// otherwise the target is backed off.
        /// </summary>
        public void Missed(T target, GnomeKind kind, string why)
        {
            bool elsewhere = Rules.TryAlternativeReach(target);
            if (elsewhere)
                Forget(target);
            float retry = elsewhere ? 0f : Rules.MarkUnreachable(target);
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(kind)} {why} em {Rules.Label(target)}; "
                    + (elsewhere ? "tenta de outro lugar." : $"tenta de novo em {retry:0} s."));
        }

        /// <summary>Stops the searches in flight (knocked out, fighting); what was found stays.</summary>
        public void Cancel()
        {
            foreach (var job in _running)
            {
                job.Search.Cancel();
                if (job.Kind != JobKind.Flood)
                    _spare.Push(job.Search);
            }
            _running.Clear();
        }

        /// <summary>
        /// Every frame: steps the searches within the frame's budget, and drops the route the gnome
        /// walks when the ground along it changed since it was checked (the mover then plans again).
        /// </summary>
        public void Tick()
        {
            if (_walking && _mover.HasRouteTo(_walk.Goal) && ItemScanner.TerrainChangedNear(_walk.Min, _walk.Max, _walk.At))
            {
                _walking = false;
                _mover.ResetPath();
            }
            for (int i = 0; i < _running.Count; i++)
            {
                double left = RouteCheckBudget.LeftThisFrame;
                if (left <= 0)
                    return;
                Job job = _running[i];
                // A search from where the gnome stood is of no use once it walked off.
                if (!job.NavStart && !Near(_gnome.position, job.From))
                {
                    job.Search.Cancel();
                    _running.RemoveAt(i--);
                    if (job.Kind != JobKind.Flood)
                        _spare.Push(job.Search);
                    continue;
                }
                Clock.Restart();
                // Half of what is left, so the route checks of this and the other gnomes still run.
                job.Search.Step(_searchBudget, left * 0.5);
                if (job.Search.Status != CavePathfinder.SearchStatus.Running)
                {
                    _running.RemoveAt(i--);
                    Finish(job);
                }
                RouteCheckBudget.Spend(Clock.Elapsed.TotalMilliseconds);
            }
        }

        private Verdict Verify(T c, Vector3 from)
        {
            if (!Rules.TryGetReach(c, out Vector3 reach))
            {
                Rules.OnNoReach(c);
                return Verdict.Failed;
            }
            uint id = c.netId;
            foreach (var job in _running)
            {
                if (job.Id == id)
                    return Verdict.Pending;
            }
            if (RouteCheckBudget.LeftThisFrame <= 0)
                return Verdict.Pending;
            Clock.Restart();
            Verdict v = Check(c, id, from, reach);
            RouteCheckBudget.Spend(Clock.Elapsed.TotalMilliseconds);
            return v;
        }

        private Verdict Check(T c, uint id, Vector3 from, Vector3 reach)
        {
            _pick.Corners.Clear();
            _pick.NavCorners = 0;
            _pick.Goal = reach;
            _pick.At = Time.time;
            bool fromNav = OnNav(from, out Vector3 fromOnNav);
            bool toNav = OnNav(Rules.NavProbePoint(c.transform.position, reach), out Vector3 toOnNav);
            bool entry = _mover.HasCaveEntry;
            if (fromNav && toNav)
            {
                if (!AddNav(fromOnNav, toOnNav, _pick.Corners))
                    return Unreachable(c, "o navmesh não liga os dois pontos");
                _pick.NavCorners = _pick.Corners.Count;
                return Picked(id);
            }
            if (toNav && entry)
                return ThroughExit(c, id, from, toOnNav);

            // Near and in plain sight across walkable ground: no search needed.
            if (FlatDistance(from, reach) <= FloodRadius && DigWorld.CanWalkStraight(from, reach, _gnome))
                return Picked(id);
            if (_routes.TryGetValue(id, out Route known))
            {
                if (Fresh(known, from, reach, fromNav))
                {
                    if (known.NavStart)
                    {
                        if (!AddNav(fromOnNav, known.Start, _pick.Corners))
                            return Verdict.Failed;
                        _pick.NavCorners = _pick.Corners.Count;
                    }
                    _pick.Corners.AddRange(known.Corners);
                    _pick.At = known.At;
                    return Picked(id);
                }
                _routes.Remove(id);
            }
            // A gnome in the cave floods round itself: targets near it are routed from what the
            // flood reached, the others get searches of their own.
            if (_nearFlood && !fromNav)
            {
                bool near = FlatDistance(from, reach) <= FloodRadius;
                if (!FloodFresh(from))
                {
                    StartJob(JobKind.Flood, c, id, from, reach, from, false);
                    if (near)
                        return Verdict.Pending;
                }
                else if (_flood.Status == CavePathfinder.SearchStatus.Running)
                {
                    if (near)
                        return Verdict.Pending;
                }
                else if (near && _flood.CanStepIntoExplored(reach, _near) && _near.Count > 0
                    && _flood.BuildPathTo(_near[0].Key, _pick.Corners))
                {
                    _pick.At = _floodAt;
                    return Picked(id);
                }
                else if (_flood.Exhausted && _flood.PrunedByRadius == 0)
                {
                    // Shut in: nothing outside the pocket can be reached. The digger gets the
                    // nearest target with the way to the pocket's ground closest to it.
                    if (!_floodTold && PocketClosed != null && PathToNearest(reach))
                    {
                        _floodTold = true;
                        PocketClosed(c, _dig, reach);
                    }
                    return Verdict.Failed;
                }
            }
            return StartJob(JobKind.Far, c, id, from, reach, fromNav && entry ? _mover.CaveEntry : from, fromNav);
        }

        /// <summary>A NavMesh target seen from the cave: the way out, then the NavMesh from the entry.</summary>
        private Verdict ThroughExit(T c, uint id, Vector3 from, Vector3 toOnNav)
        {
            if (JoinExit(from, _pick))
            {
                if (!AddNav(_mover.CaveEntry, toOnNav, _pick.Corners))
                    return Unreachable(c, "o navmesh não liga a entrada da caverna ao alvo");
                _pick.At = _exit.At;
                return Picked(id);
            }
            foreach (var job in _running)
            {
                if (job.Kind == JobKind.Exit)
                    return Verdict.Pending;
            }
            // No way out from here: the targets are not at fault, so none is marked.
            if (_exitFailed && Near(from, _exitFailedFrom))
                return Verdict.Failed;
            return StartJob(JobKind.Exit, c, id, from, from, from, false);
        }

        private Verdict Picked(uint id)
        {
            _pickId = id;
            _pick.Fit();
            return Verdict.Routed;
        }

        private Verdict Unreachable(T c, string why)
        {
            float retry = Rules.MarkUnreachable(c);
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: sem caminho até {Rules.Label(c)} ({why}); tenta de novo em {retry:0} s.");
            return Verdict.Failed;
        }

        private Verdict StartJob(JobKind kind, T c, uint id, Vector3 from, Vector3 reach, Vector3 start, bool navStart)
        {
            int far = 0;
            for (int i = _running.Count - 1; i >= 0; i--)
            {
                // A flood from where the gnome no longer stands gives way to the new one.
                if (kind == JobKind.Flood && _running[i].Kind == JobKind.Flood)
                    _running.RemoveAt(i);
                else if (_running[i].Kind == JobKind.Far && !_running[i].ForDigger)
                    far++;
            }
            if (kind == JobKind.Flood)
                _flood.Cancel();
            if (_running.Count >= _jobs)
                return Verdict.Pending;
            if (kind == JobKind.Far && (far >= _farJobs || Time.time - _lastFarStart < _farStartCooldown))
                return Verdict.Pending;
            var job = new Job
            {
                Kind = kind,
                Target = c,
                Id = kind == JobKind.Far ? id : 0u,
                Reach = reach,
                From = from,
                Start = start,
                NavStart = navStart,
                Search = kind == JobKind.Flood ? _flood : _spare.Count > 0 ? _spare.Pop() : new CavePathfinder(_gnome),
            };
            switch (kind)
            {
                case JobKind.Flood:
                    _floodTold = false;
                    _floodFrom = from;
                    _floodAt = Time.time;
                    job.Search.StartFlood(from, FloodRadius, _searchBudget);
                    break;
                case JobKind.Exit:
                    job.Search.Start(from, _mover.CaveEntry, false, _searchBudget, false);
                    break;
                default:
                    // Backwards from the target: a target shut in a small pocket runs out of
                    // ground quickly instead of searching the whole cave.
                    _lastFarStart = Time.time;
                    job.Search.Start(reach, start, true, _searchBudget, false);
                    break;
            }
            _running.Add(job);
            return Verdict.Pending;
        }

        private void Finish(Job job)
        {
            var search = job.Search;
            bool found = search.Status == CavePathfinder.SearchStatus.Found;
            switch (job.Kind)
            {
                case JobKind.Flood:
                    if (search.Exhausted && search.PrunedByRadius == 0)
                    {
                        if (Plugin.VerboseLog)
                            Plugin.Log.LogInfo($"Gnomes: gnomo fechado num bolsão ({search.NodeCount} pontos de chão em volta).");
                        GnomeFloodClosed?.Invoke();
                    }
                    return;
                case JobKind.Exit:
                    _exitFailed = !found;
                    _exitFailedFrom = job.From;
                    if (found)
                    {
                        _exit.Corners.Clear();
                        _exit.Corners.AddRange(search.Path);
                        _exit.Corners.Add(search.Goal);
                        _exit.Start = job.From;
                        _exit.Goal = search.Goal;
                        _exit.At = Time.time;
                        _exit.Fit();
                        _hasExit = true;
                    }
                    break;
                default:
                    if (found)
                    {
                        if (_routes.Count > 64)
                            _routes.Clear();
                        var route = new Route { NavStart = job.NavStart, Start = job.Start, Goal = job.Reach, At = Time.time };
                        route.Corners.AddRange(search.Path);
                        route.Fit();
                        _routes[job.Id] = route;
                        // The ground changed since the target was found shut in.
                        if (job.ForDigger && job.Target != null)
                            Rules.ClearUnreachable(job.Target);
                    }
                    else if (job.Target != null && job.ForDigger)
                    {
                        // The way from the gnome to the ground the search got nearest the target.
                        _dig.Clear();
                        if (!job.NavStart || (OnNav(_mover.SearchOrigin(), out Vector3 onNav) && AddNav(onNav, job.Start, _dig)))
                        {
                            _dig.AddRange(search.Path);
                            if (_dig.Count > 0)
                                PocketClosed?.Invoke(job.Target, _dig, job.Reach);
                        }
                    }
                    else if (job.Target != null)
                    {
                        Unreachable(job.Target, (search.Exhausted ? "bolsão fechado" : "limite de expansões")
                            + $", {search.Expansions} expansões; {search.BlockSummary}");
                        if (search.Exhausted && PocketClosed != null)
                        {
                            job.ForDigger = true;
                            search.Start(job.Start, job.Reach, false, _searchBudget, false);
                            _running.Add(job);
                            return;
                        }
                    }
                    break;
            }
            _spare.Push(search);
        }

        private bool Fresh(Route r, Vector3 from, Vector3 reach, bool fromNav)
        {
            return (reach - r.Goal).sqrMagnitude < 0.25f
                && (r.NavStart ? fromNav : Near(from, r.Start))
                && !ItemScanner.TerrainChangedNear(r.Min, r.Max, r.At);
        }

        private bool FloodFresh(Vector3 from)
        {
            // A flood cancelled (or never started) is back to Idle.
            if (_flood.Status == CavePathfinder.SearchStatus.Idle || !Near(from, _floodFrom))
                return false;
            if (_flood.Status == CavePathfinder.SearchStatus.Running)
                return true;
            return !ItemScanner.TerrainChangedNear(_flood.BoundsMin, _flood.BoundsMax, _floodAt);
        }

        /// <summary>
        /// Adds the way out to <paramref name="into"/> from where the gnome stands. Without pocket
        /// memory it serves only the spot it was searched from; with it, any spot beside it, for as
        /// long as the ground along it stays the same.
        /// </summary>
        private bool JoinExit(Vector3 from, Route into)
        {
            if (!_hasExit)
                return false;
            if (ItemScanner.TerrainChangedNear(_exit.Min, _exit.Max, _exit.At))
            {
                _hasExit = false;
                return false;
            }
            var corners = _exit.Corners;
            int join = Near(from, _exit.Start) ? 0 : -1;
            // The last stretch the gnome stands beside, so it never walks back along the way.
            for (int i = corners.Count - 1; _pocketMemory && join < 0 && i > 0; i--)
            {
                if (FlatDistanceToSegment(from, corners[i - 1], corners[i]) <= JoinDistance
                    && Mathf.Abs(from.y - corners[i].y) < 2f && DigWorld.CanWalkStraight(from, corners[i], _gnome))
                    join = i;
            }
            if (join < 0)
                return false;
            for (int i = join; i < corners.Count; i++)
                into.Corners.Add(corners[i]);
            return true;
        }

        /// <summary>The flood's way to its ground nearest <paramref name="p"/>, into _dig.</summary>
        private bool PathToNearest(Vector3 p)
            => DigPlanner.NearestGround(_flood, p, _near, out var node) && _flood.BuildPathTo(node.Key, _dig);

        private static bool OnNav(Vector3 p, out Vector3 onNav)
        {
            bool ok = NavMesh.SamplePosition(p, out NavMeshHit hit, NavSample, NavMesh.AllAreas);
            onNav = ok ? hit.position : p;
            return ok;
        }

        /// <summary>NavMesh corners after the start; false unless the path is complete.</summary>
        private bool AddNav(Vector3 from, Vector3 to, List<Vector3> into)
        {
            if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, _navPath) || _navPath.status != NavMeshPathStatus.PathComplete)
                return false;
            Vector3[] corners = _navPath.corners;
            for (int i = 1; i < corners.Length; i++)
                into.Add(corners[i]);
            return true;
        }

        private static bool Near(Vector3 a, Vector3 b)
            => FlatDistance(a, b) <= MovedDistance && Mathf.Abs(a.y - b.y) <= MovedDistance;

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static float FlatDistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = new Vector2(b.x - a.x, b.z - a.z);
            var ap = new Vector2(p.x - a.x, p.z - a.z);
            float len2 = ab.sqrMagnitude;
            float t = len2 > 0.0001f ? Mathf.Clamp01(Vector2.Dot(ap, ab) / len2) : 0f;
            return (ap - ab * t).magnitude;
        }
    }
}
