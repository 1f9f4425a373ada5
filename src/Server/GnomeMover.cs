/*
 * Moves a gnome by writing its transform directly, with no physics. Height comes from the navmesh
 * or a downward raycast, and the gnome hops over steps and walls. MoveTo is the per-frame driver:
 * it takes waypoints from SetRoute or plans them itself (navmesh corners, a straight line, or a
 * sliced CavePathfinder search), then walks them in short sub-steps. The cave entry links navmesh
 * routes and cave routes. TickBackground advances the cave search and the separate reachability
 * probe, finishes hops of gnomes that MoveTo no longer drives, and sends fallen gnomes home. All
 * raycasts share one static 16-hit buffer, so each caller reads its hits before the next raycast.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace Gnomes.Server;

// Anda o caminho calculado pelo navmesh (ou pela busca na caverna), com a física
// desligada: só move o transform do gnomo.
class GnomeMover : MonoBehaviour
{
    /// <summary>
    /// Where Teleport puts the gnome when TickBackground finds it below y = -80.
    /// </summary>
    public Vector3 Home;
    /// <summary>
    /// Heading in degrees from Atan2(x, z): 0 faces +z and 90 faces +x. SubStep and FaceTowards set
    /// it; the mover never rotates the transform.
    /// </summary>
    public float Yaw;
    // Vezes que o gnomo foi teleportado; quem acompanha o gnomo vê esse número subir.
    public byte TeleportCount;
    // Chamado antes de teleportar o gnomo emperrado: se devolver true, não
    // teleporta e recomeça a contar o tempo parado.
    public Func<Vector3, bool> TeleportVeto;
    /// <summary>
    /// While held, MoveTo returns false and keeps clearing its stall tracking, and TryStartGrabHop
    /// refuses to start.
    /// </summary>
    public float HoldStillUntil;   // não anda enquanto Time.time é menor
    // Chamado depois de pulos seguidos sem passar: devolve true se quebrou o
    // bloco da frente; senão o gnomo desiste do caminho.
    public Func<bool> HopStuck;
    /// <summary>
    /// SubStep only asks HopStuck when off the navmesh, not hopping, and after this many failed
    /// hops counted by HopHeightAfterFailures.
    /// </summary>
    private const int HopStuckTries = 2;
    private const float HopStuckAskInterval = 1.5f;
    /// <summary>
    /// Until this time AskHopStuck returns false without calling HopStuck.
    /// </summary>
    private float _nextHopStuckAsk;
    /// <summary>
    /// MoveTo splits dt so that no sub-step moves more than 0.3 m. With the 32-step cap, one call
    /// moves at most 9.6 m and any extra dt is dropped.
    /// </summary>
    private const float MaxSubStep = 0.3f;
    private const int MaxSubSteps = 32;
    /// <summary>
    /// While hopping, horizontal travel per sub-step is speed*dt capped at max(1.6*MoveSpeed,
    /// 0.9*speed)*dt, so only gnomes faster than 1.6 times base speed slow down in the air.
    /// </summary>
    private const float HopMinHorizontalFactor = 1.6f;
    private const float HopSpeedFraction = 0.9f;
    /// <summary>
    /// Flat distance only; height does not matter when deciding that a corner is reached.
    /// </summary>
    private const float CornerReachedDistance = 0.3f;
    private const float WallCheckDistance = 0.6f;
    /// <summary>
    /// Wall rays reach at most 0.6 m, or the waypoint distance plus 0.0975 m when the waypoint is
    /// nearer. LimitHopHeight also uses 0.6 m as head room.
    /// </summary>
    private const float WallCheckPastWaypoint = 0.0975f;
    /// <summary>
    /// Index of the waypoint being walked to; equal to _corners.Count means head straight for the
    /// goal.
    /// </summary>
    private int _cornerIndex;
    /// <summary>
    /// Corners below this index get no wall checks and no hops, and take their height from a
    /// navmesh sample.
    /// </summary>
    private int _navCorners;        // corners do navmesh no começo da lista
    /// <summary>
    /// Replanning happens at most every 0.5 s; 0 forces a replan on the next MoveTo.
    /// </summary>
    private float _nextRepath;
    /// <summary>
    /// Only SetRoute sets these. A MoveTo to a goal more than 0.5 m from _routeGoal drops the
    /// route.
    /// </summary>
    private bool _hasRoute;
    private Vector3 _routeGoal;
    private readonly NavMeshPath _path = new();
    /// <summary>
    /// Last goal given to MoveTo; moving it by more than 0.5 m resets stall tracking and forces a
    /// replan.
    /// </summary>
    private Vector3 _goal;
    /// <summary>
    /// Seconds without progress on the current waypoint, compared with Plugin.StuckTeleportSeconds.
    /// </summary>
    private float _stuckTime;
    /// <summary>
    /// Progress is measured against this waypoint. When the waypoint shifts by more than 0.2 m,
    /// BestDistance restarts.
    /// </summary>
    private Vector3 _lastWaypoint;
    private readonly List<Vector3> _corners = new();
    /// <summary>
    /// _hasCaveEntry is set from the first raw navmesh sample so planning can use it at once.
    /// Validation may then move the entry; once validated, retries stop. Retries run every 2 s, up
    /// to 30.
    /// </summary>
    private Vector3 _caveEntry;
    private bool _hasCaveEntry;
    private bool _caveEntryValidated;
    private int _caveEntryTries;
    private float _nextCaveEntryTry;
    private const int MaxCaveEntryTries = 30;
    // Última posição em que o gnomo estava de pé no chão.
    private Vector3 _lastGrounded;
    private bool _hasLastGrounded;
    /// <summary>
    /// SmallHop is used for wall hops. BigHop caps the step hops that SubStep starts.
    /// </summary>
    private float _hopHeight = SmallHop;
    private const float SmallHop = 1.3f;
    private const float BigHop = 2.6f;
    // A cada FailedHopsToDouble pulos seguidos sem passar o próximo dobra de altura, até MaxHop.
    private const int FailedHopsToDouble = 2;
    /// <summary>
    /// From SmallHop, doubling gives 1.3, 2.6 and then 5.2 m, which is the cap.
    /// </summary>
    private const float MaxHop = 5.2f;
    /// <summary>
    /// Duration = 0.275*sqrt(max(0.5, height)). For example, 1.3 m lasts about 0.31 s and 5.2 m
    /// about 0.63 s.
    /// </summary>
    private const float HopTimePerSqrtMeter = 0.275f;
    private float _hopDuration = 0.3f;
    private float _hopElapsed = -1f;                 // -1 ⇒ sem pulo
    /// <summary>
    /// Height fixed at takeoff; the arc is added on top of it.
    /// </summary>
    private float _hopBaseY;
    private float _nextHopAllowed;                   // evita pular de novo sem andar
    /// <summary>
    /// Short pause after each landing before another hop may start.
    /// </summary>
    private const float HopCooldown = 0.06f;
    /// <summary>
    /// True only for hops started by TryStartGrabHop; StartHop clears it.
    /// </summary>
    private bool _grabHop;
    /// <summary>
    /// Starts far in the past, so the first hop can never count as a failure.
    /// </summary>
    private float _lastHopLandedAt = -10f;
    /// <summary>
    /// Lets TickBackground tell when MoveTo skipped this frame and the last.
    /// </summary>
    private int _lastMoveFrame = -10;
    /// <summary>
    /// Closest distance to the current waypoint so far; a new distance must beat it by 0.2 m to
    /// count as progress.
    /// </summary>
    private float BestDistance = float.MaxValue;
    /// <summary>
    /// Consecutive failed hops, plus the place and target of the last hop, used to detect hopping
    /// in place.
    /// </summary>
    private int _failedHops;
    private Vector3 _lastHopFrom;
    private Vector3 _lastHopWaypoint;
    private CavePathfinder? _caveInstance;
    /// <summary>
    /// Created on first use. _caveApplied tells whether its current result is already copied into
    /// _corners.
    /// </summary>
    private CavePathfinder Cave => _caveInstance ??= new(transform);
    private bool _caveApplied;

    /// <summary>
    /// The probe has its own pathfinder and NavMeshPath, so checking reachability never touches the
    /// walking route.
    /// </summary>
    private ProbeState _probeState;
    private CavePathfinder _probe;
    private readonly NavMeshPath _probePath = new();
    private float _probeStartedAt;

    /// <summary>
    /// None until BeginProbe, and again after CancelProbe. Running only while a cave probe search
    /// is being sliced.
    /// </summary>
    public enum ProbeState
    {
        None = 0,
        Running = 1,
        Reachable = 2,
        Unreachable = 3,
    }

    /// <summary>
    /// Set when MoveTo stalls with allowTeleport false. The next MoveTo, SetRoute or ResetPath
    /// clears it.
    /// </summary>
    public bool GaveUp { get; private set; }
    /// <summary>
    /// Last solid hit found by IsBlockedAhead and when it happened; BlockedAheadAt starts at -100,
    /// meaning nothing yet.
    /// </summary>
    public Vector3 BlockedAheadPoint { get; private set; }
    public Vector3 BlockedAheadDir { get; private set; }
    public float BlockedAheadAt { get; private set; } = -100f;
    public bool Hopping => _hopElapsed >= 0f;
    public bool GrabHopping => Hopping && _grabHop;
    /// <summary>
    /// Takeoff height, not the ground currently under the gnome.
    /// </summary>
    public float HopGroundY => _hopBaseY;
    /// <summary>
    /// MoveTo uses the product of both multipliers, floored at 0.1.
    /// </summary>
    public float SpeedMultiplier = 1f;
    public float CombatSpeedMultiplier = 1f;
    public Quaternion HomeRotation = Quaternion.identity;
    public Vector3 CaveEntry => _caveEntry;
    public bool HasCaveEntry => _hasCaveEntry;
    public ProbeState Probe => _probeState;
    /// <summary>
    /// Filled only when a probe fails with verbose logging on.
    /// </summary>
    public string LastProbeInfo { get; private set; } = "";

    /// <summary>
    /// Hits beyond 16 per raycast are dropped.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[16];

    /// <summary>
    /// The corner at _cornerIndex, or the goal once every corner is passed.
    /// </summary>
    public Vector3 CurrentCorner => _cornerIndex < _corners.Count ? _corners[_cornerIndex] : _goal;

    private void Start() => FindCaveEntry();

    // Ponto de entrada da caverna: a amostra do navmesh na posição inicial da
    // caverna, conferida no chão e com espaço em volta.
    private void FindCaveEntry()
    {
        // Every call counts a try, even if the digging manager is not ready yet.
        if (_caveEntryValidated || _caveEntryTries >= MaxCaveEntryTries) return;
        _caveEntryTries++;
        _nextCaveEntryTry = Time.time + 2f;
        if (DiggingManager.Instance == null || DiggingManager.Instance.CaveLevelGenerator == null) return;
        // Looks for the navmesh within 5 m of the cave's starting position.
        if (!NavMesh.SamplePosition(DiggingManager.Instance.CaveLevelGenerator.StartingCavePosition, out NavMeshHit hit, 5f, NavMesh.AllAreas)) return;
        // The raw sample is kept only once, so later retries do not overwrite a usable entry.
        if (!_hasCaveEntry) { _caveEntry = hit.position; _hasCaveEntry = true; }
        Vector3 sample = hit.position;
        if (!TryValidCaveEntry(sample, out Vector3 ground))
        {
            // A amostra não serve: procura em anéis de 0,5 m até 2 m um ponto do
            // navmesh que sirva e que se alcance sem parede no meio.
            bool found = false;
            // Rings at 0.5, 1, 1.5 and 2 m, eight directions 45 degrees apart. The first point
            // that passes wins: break ends the inner loop and !found ends the outer one.
            for (int ring = 1; ring <= 4 && !found; ring++)
                for (int i = 0; i < 8; i++)
                {
                    float ang = i * 45f * Mathf.Deg2Rad;
                    Vector3 dir = new(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    // The candidate must sample the navmesh within 0.4 m and be visible from the
                    // sample at 0.6 m above it.
                    if (NavMesh.SamplePosition(sample + dir * (ring * 0.5f), out NavMeshHit h2, 0.4f, NavMesh.AllAreas)
                        && !PhysicsUtil.IsBlocked(sample + Vector3.up * WallCheckDistance, h2.position + Vector3.up * WallCheckDistance, transform)
                        && TryValidCaveEntry(h2.position, out ground)) { found = true; break; }
                }
            // Leaves the entry unvalidated; TickBackground retries in 2 s.
            if (!found) return;
        }
        _caveEntry = ground;
        _caveEntryValidated = true;
        if (Plugin.VerboseLog) Plugin.Log.LogInfo($"Gnomes: entrada da caverna conferida em {ground} (amostra do navmesh em {sample}, tentativa {_caveEntryTries}).");
    }

    // Pousa e confere o ponto: chão a até meio metro da amostra, o gnomo cabe de
    // pé e pelo menos 4 das 8 direções em volta têm chão e passagem livre.
    private bool TryValidCaveEntry(Vector3 p, out Vector3 ground)
    {
        ground = p;
        // Rejects a point whose ground is more than 0.5 m above or below it, or that has no
        // ground.
        if (!TryGroundHeight(p, out float groundY) || Mathf.Abs(groundY - p.y) > 0.5f) return false;
        ground = new(p.x, groundY, p.z);
        if (!PhysicsUtil.CapsuleFits(ground, 0.13f, 0.3f, 0.8f, transform)) return false;
        int open = 0;
        // Each direction needs floor 0.5 m out, within 0.6 m of the centre's height, and a clear
        // 0.85 m ray from 0.5 m above the ground.
        Vector3 neckBase = ground + Vector3.up * 0.5f;
        for (int az = 0; az < 8; az++)
        {
            float ang = az * (360f / 8f) * Mathf.Deg2Rad;
            Vector3 forward = new(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
            Vector3 probeAt = ground + forward * 0.5f;
            if (TryGroundHeight(probeAt, out float floorY) && Mathf.Abs(floorY - groundY) <= 0.6f
                && !PhysicsUtil.IsBlocked(neckBase, neckBase + forward * 0.85f, transform)) open++;
        }
        // For example, a point on a ledge with 5 open directions passes, while a corridor end with
        // 3 fails.
        return open >= 4;
    }

    /// <summary>
    /// Checks only the walking search, not the probe. The goal must lie within 1 m of target.
    /// </summary>
    public bool CavePathFailedFor(Vector3 target) =>
        _caveInstance != null && _caveInstance.Status == CavePathfinder.SearchStatus.Failed && (_caveInstance.Goal - target).sqrMagnitude < 1f;

    // Ponto de partida da busca na caverna: o chão sob o gnomo se ele está de pé;
    // senão a última posição em que esteve no chão, se estiver a menos de 6 m.
    public Vector3 SearchOrigin()
    {
        Vector3 p = transform.position;
        // A gnome in mid-hop does not count as standing, because its height is on the arc.
        if (!Hopping && TryGroundHeight(p, out float groundY) &&
            Mathf.Abs(p.y - groundY) < 0.5f)
            return new(p.x, groundY, p.z);
        // 36 is 6 m squared. Beyond that distance the current position is used as is.
        if (_hasLastGrounded && (_lastGrounded - p).sqrMagnitude < 36f) return _lastGrounded;
        return p;
    }

    private void NoteGrounded(Vector3 pos, float groundY)
    {
        // Only heights within 0.25 m of the ground count as standing.
        if (Mathf.Abs(pos.y - groundY) > 0.25f) return;
        _lastGrounded = new(pos.x, groundY, pos.z);
        _hasLastGrounded = true;
    }

    // Avança a busca na caverna e a sondagem em fatias, termina o pulo de quem
    // não recebe MoveTo e devolve para casa o gnomo que caiu do mundo.
    public void TickBackground()
    {
        if (_caveInstance != null && _caveInstance.Status == CavePathfinder.SearchStatus.Running)
        {
            // Advances the running search by one slice per call. When it stops running, the result
            // is applied from the current position.
            _caveInstance.Step(600, 2.5);
            if (_caveInstance.Status != CavePathfinder.SearchStatus.Running)
            {
                ApplyCavePath(transform.position);
                if (Plugin.VerboseLog) Plugin.Log.LogInfo($"Gnomes: caminho na caverna {_caveInstance.Status} ({_caveInstance.Path.Count} pontos)");
            }
        }
        if (_probeState == ProbeState.Running) ProbeTick();
        if (!_caveEntryValidated && _caveEntryTries < MaxCaveEntryTries && Time.time >= _nextCaveEntryTry)
            FindCaveEntry();
        // A gap of more than one frame means MoveTo was not called this frame or the last, so the
        // hop is finished here instead.
        if (Hopping && Time.frameCount - _lastMoveFrame > 1) SettleHop(Time.deltaTime);
        if (transform.position.y < -80f) Teleport(Home);
    }

    /// <summary>
    /// Clears the route and stall tracking but keeps _goal, any hop in progress and the cave entry.
    /// The next MoveTo replans at once.
    /// </summary>
    public void ResetPath()
    {
        _caveInstance?.Cancel();
        _corners.Clear();
        _cornerIndex = 0;
        _navCorners = 0;
        _hasRoute = false;
        _nextRepath = 0f;
        BestDistance = float.MaxValue;
        _stuckTime = 0f;
        GaveUp = false;
    }

    // Caminho por waypoints já prontos. navCorners marca quantos dos primeiros
    // pontos são corners de navmesh.
    public bool SetRoute(Vector3 goal, List<Vector3> corners, int navCorners)
    {
        Vector3 pos = transform.position;
        _caveInstance?.Cancel();
        _corners.Clear();
        _corners.AddRange(corners);
        // Clamped so that a navCorners count larger than the list does not mark missing corners.
        _navCorners = Mathf.Clamp(navCorners, 0, _corners.Count);
        _cornerIndex = 0;
        // For a route with no navmesh corners, skips the first waypoint if the gnome already
        // stands on the segment after it.
        if (_navCorners == 0 && _cornerIndex + 1 < _corners.Count && IsPastCorner(pos, _cornerIndex)) _cornerIndex++;
        _hasRoute = true;
        _routeGoal = goal;
        _goal = goal;
        BestDistance = float.MaxValue;
        _stuckTime = 0f;
        // Starts stall tracking from the first waypoint still to walk.
        _lastWaypoint = _cornerIndex < _corners.Count ? _corners[_cornerIndex] : goal;
        GaveUp = false;
        return true;
    }

    /// <summary>
    /// 0.25 is 0.5 m squared, the same tolerance MoveTo uses for a changed goal.
    /// </summary>
    public bool HasRouteTo(Vector3 goal) => _hasRoute && (goal - _routeGoal).sqrMagnitude < 0.25f;

    /// <summary>
    /// Flat length from pos through the remaining corners to the goal. For example, 3 m to the next
    /// corner and then 4 m to the goal gives 7. Returns 0 with no route.
    /// </summary>
    public float RemainingRouteLength(Vector3 pos)
    {
        if (!_hasRoute) return 0f;
        float d = 0f;
        Vector3 prev = pos;
        for (int i = _cornerIndex; i < _corners.Count; i++) { d += FlatDistance(prev, _corners[i]); prev = _corners[i]; }
        return d + FlatDistance(prev, _routeGoal);
    }

    public void FaceTowards(Vector3 world)
    {
        Vector3 d = world - transform.position;
        d.y = 0f;
        // Targets within 0.1 m leave Yaw unchanged.
        if (d.sqrMagnitude > 0.01f) Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Returns true on arrival, or after a stall teleport to the goal. Call it once per frame with
    /// that frame's dt.
    /// </summary>
    public bool MoveTo(Vector3 goal, float arriveDistance, float dt, bool allowTeleport = true)
    {
        Vector3 pos = transform.position;
        GaveUp = false;
        _lastMoveFrame = Time.frameCount;
        // Holding also clears stall tracking, so the pause is never counted as being stuck.
        if (Time.time < HoldStillUntil)
        {
            _stuckTime = 0f;
            BestDistance = float.MaxValue;
            return false;
        }
        if ((goal - _goal).sqrMagnitude > 0.25f)
        {
            _goal = goal;
            BestDistance = float.MaxValue;
            _stuckTime = 0f;
            _nextRepath = 0f;
        }
        bool onRoute = HasRouteTo(goal);
        // The goal moved away from the SetRoute route, so the route is dropped and PlanPath takes
        // over.
        if (_hasRoute && !onRoute) { _hasRoute = false; _corners.Clear(); _cornerIndex = 0; _navCorners = 0; } // objetivo mudou
        // Mid-hop never counts as arrived, even close to the goal.
        if (!Hopping && RouteDone(pos, goal, onRoute) && IsArrived(pos, goal, arriveDistance)) return true;
        // SetRoute routes are never replanned; own plans refresh every 0.5 s.
        if (!onRoute && Time.time >= _nextRepath)
        {
            _nextRepath = Time.time + 0.5f;
            PlanPath(pos, goal);
        }
        float speed = Plugin.MoveSpeed * Mathf.Max(0.1f, SpeedMultiplier * CombatSpeedMultiplier);
        // While a cave search runs and no waypoint is left, the gnome heads straight for the goal
        // at no more than base speed.
        if (_cornerIndex >= _corners.Count && _caveInstance?.Status == CavePathfinder.SearchStatus.Running)
            speed = Mathf.Min(speed, Plugin.MoveSpeed); // sem caminho ainda: não corre além da velocidade normal
        // For example, speed 4 and dt 0.5 give maxDt = min(0.5, 9.6/4) = 0.5 and subSteps =
        // ceil(2/0.3) = 7, each about 0.071 s.
        float maxDt = Mathf.Min(Mathf.Max(0f, dt), MaxSubSteps * MaxSubStep / speed);
        int subSteps = Mathf.Clamp(Mathf.CeilToInt(speed * maxDt / MaxSubStep), 1, MaxSubSteps);
        float subDt = maxDt / subSteps;
        Vector3 waypoint = goal;
        bool arrived = false;
        for (int i = 0; i < subSteps; i++)
        {
            waypoint = SubStep(ref pos, goal, speed, subDt);
            if (!Hopping && RouteDone(pos, goal, onRoute) && IsArrived(pos, goal, arriveDistance))
            {
                arrived = true;
                break;
            }
        }
        // The transform is written once per call, after every sub-step.
        transform.position = pos;
        if (arrived) return true;
        if ((waypoint - _lastWaypoint).sqrMagnitude > 0.04f)
        {
            _lastWaypoint = waypoint;
            BestDistance = float.MaxValue;
        }
        // Progress counts only when the gnome gets 0.2 m closer than its best so far. Otherwise
        // dt, not subDt, adds to the stall time.
        float dist = Vector3.Distance(pos, waypoint);
        if (dist < BestDistance - 0.2f)
        {
            BestDistance = dist;
            _stuckTime = 0f;
        }
        else
        {
            _stuckTime += dt;
            if (_stuckTime >= Plugin.StuckTeleportSeconds)
            {
                // The caller forbade teleporting: reports GaveUp and starts a fresh stall count.
                if (!allowTeleport)
                {
                    GaveUp = true;
                    _stuckTime = 0f;
                    return false;
                }
                // A veto leaves the gnome in place and restarts the count, so it is asked again
                // after another full stall.
                if (TeleportVeto != null && TeleportVeto(goal))
                {
                    _stuckTime = 0f;
                    return false;
                }
                Teleport(goal);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Off a SetRoute route, arrival depends on distance alone. On a route, every corner must be
    /// passed first.
    /// </summary>
    private bool RouteDone(Vector3 pos, Vector3 goal, bool onRoute)
    {
        if (!onRoute) return true;
        CurrentWaypoint(pos, goal, out _);
        return _cornerIndex >= _corners.Count;
    }

    /// <summary>
    /// Flat distance must be within arriveDistance, with up to 2.5 m of height difference allowed.
    /// </summary>
    private static bool IsArrived(Vector3 pos, Vector3 goal, float arriveDistance)
    {
        Vector3 d = goal - pos;
        float dy = Mathf.Abs(d.y);
        d.y = 0f;
        return d.magnitude <= arriveDistance && dy <= 2.5f;
    }

    /// <summary>
    /// Advances _cornerIndex past every corner within 0.3 m, so calling it changes the route state.
    /// </summary>
    private Vector3 CurrentWaypoint(Vector3 pos, Vector3 goal, out bool onNav)
    {
        while (_cornerIndex < _corners.Count)
        {
            Vector3 corner = _corners[_cornerIndex];
            Vector3 d = corner - pos;
            d.y = 0f;
            if (d.magnitude < CornerReachedDistance)
            {
                _cornerIndex++;
                continue;
            }
            onNav = _cornerIndex < _navCorners;
            return corner;
        }
        onNav = false;
        return goal;
    }

    /// <summary>
    /// Walks up to four legs per sub-step, so the gnome can turn at corners without losing its move
    /// budget. Then it sets the height from the hop arc, the navmesh or the ground.
    /// </summary>
    private Vector3 SubStep(ref Vector3 pos, Vector3 goal, float speed, float dt)
    {
        bool hopping = _hopElapsed >= 0f;
        float hopStep = Mathf.Max(Plugin.MoveSpeed * HopMinHorizontalFactor, speed * HopSpeedFraction) * dt;
        float budget = speed * dt;
        if (hopping) budget = Mathf.Min(budget, hopStep);
        Vector3 waypoint = goal;
        bool onNav = false;
        for (int iter = 0; iter < 4 && budget > 0.0001f; iter++)
        {
            waypoint = CurrentWaypoint(pos, goal, out onNav);
            Vector3 dir = waypoint - pos;
            dir.y = 0f;
            float dist = dir.magnitude;
            if (dist <= 0.001f) break;
            dir /= dist;
            Yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // After repeated failed hops, HopStuck is asked to break the block ahead. If it does,
            // the sub-step ends without moving.
            if (!onNav && !hopping && _failedHops >= HopStuckTries && Time.time >= _nextHopAllowed && AskHopStuck()) break;
            // Degrau logo à frente: pula antes de encostar.
            if (!onNav && !hopping && waypoint.y - pos.y > 0.35f && dist < 0.9f && Time.time >= _nextHopAllowed)
            {
                // For example, a rise of 0.5 m wants clamp(1.1, 0.9, 2.6) = 1.1 m, raised by
                // earlier failures. A low ceiling can cut it, but not below rise + 0.15 = 0.65 m.
                float rise = waypoint.y - pos.y;
                float want = HopHeightAfterFailures(pos, waypoint, Mathf.Clamp(rise + 0.6f, 0.9f, BigHop));
                StartHop(pos.y, LimitHopHeight(pos, want, rise + 0.15f));
                hopping = true;
                budget = Mathf.Min(budget, hopStep);
            }
            float checkDistance = Mathf.Min(WallCheckDistance, dist + WallCheckPastWaypoint);
            // The ray at 0.65 m always runs; while airborne a lower one at 0.35 m also catches the
            // ledge being cleared.
            if (!onNav && (IsBlockedAhead(pos, dir, 0.65f, checkDistance) || (hopping && IsBlockedAhead(pos, dir, 0.35f, checkDistance))))
            {
                // Already airborne or cooling down: stops horizontal movement for this sub-step.
                if (hopping || Time.time < _nextHopAllowed) break;
                StartHop(pos.y, LimitHopHeight(pos, HopHeightAfterFailures(pos, waypoint, SmallHop), 0.5f));
                hopping = true;
                break;
            }
            float move = Mathf.Min(budget, dist);
            pos += dir * move;
            budget -= move;
            // Budget ran out before the waypoint, so no further leg.
            if (move < dist) break;
        }
        if (hopping)
        {
            AdvanceHop(ref pos, dt);
        }
        else if (onNav && NavMesh.SamplePosition(pos, out NavMeshHit navHit, 1.5f, NavMesh.AllAreas))
        {
            // On navmesh corners the height snaps straight to the navmesh.
            pos.y = navHit.position.y;
            NoteGrounded(pos, pos.y);
        }
        else if (TryGroundHeight(pos, out float groundY))
        {
            // Off the navmesh the gnome eases toward the ground at twice its speed. With no ground
            // found, it eases toward the waypoint height at its speed.
            pos.y = Mathf.MoveTowards(pos.y, groundY, speed * 2f * dt);
            NoteGrounded(pos, groundY);
        }
        else
        {
            pos.y = Mathf.MoveTowards(pos.y, waypoint.y, speed * dt);
        }
        return waypoint;
    }

    private void AdvanceHop(ref Vector3 pos, float dt)
    {
        _hopElapsed += dt;
        // The arc peaks at t = 0.5. For example, a 1.3 m hop is 1.3 m up at half its duration.
        float t = Mathf.Clamp01(_hopElapsed / _hopDuration);
        float y = _hopBaseY + _hopHeight * HopArc(t);
        // The hop ends on time even if no ground was found; the next SubStep then settles the
        // height.
        if (t >= 1f)
        {
            _hopElapsed = -1f;
            _nextHopAllowed = Time.time + HopCooldown;
            _lastHopLandedAt = Time.time;
        }
        // Na descida, pousa no chão que estiver acima do arco.
        if (t > 0.5f && TryGroundHeight(pos, out float groundY) && groundY > y)
        {
            y = groundY;
            _hopElapsed = -1f;
            _nextHopAllowed = Time.time + HopCooldown;
            _lastHopLandedAt = Time.time;
        }
        pos.y = y;
    }

    /// <summary>
    /// Finishes a hop without moving sideways, then places the gnome on the ground once it lands.
    /// </summary>
    private void SettleHop(float dt)
    {
        Vector3 pos = transform.position;
        AdvanceHop(ref pos, Mathf.Max(0f, dt));
        if (!Hopping && TryGroundHeight(pos, out float groundY))
        {
            pos.y = groundY;
            NoteGrounded(pos, groundY);
        }
        transform.position = pos;
    }

    private void PlanPath(Vector3 pos, Vector3 goal)
    {
        bool fromOnNav = NavMesh.SamplePosition(pos, out NavMeshHit fromHit, 1.5f, NavMesh.AllAreas);
        bool goalOnNav = NavMesh.SamplePosition(goal, out NavMeshHit goalHit, 1.5f, NavMesh.AllAreas);
        // Off the navmesh but within 6 m of a goal on it: a single straight waypoint.
        if (!fromOnNav && goalOnNav && Vector3.Distance(pos, goal) < 6f)
        {
            ResetCorners();
            _corners.Add(goal);
            return;
        }
        if (fromOnNav && goalOnNav)
        {
            ResetCorners();
            AddNavPath(fromHit.position, goalHit.position);
            return;
        }
        // On the navmesh with the goal in the cave: walks the navmesh to the cave entry first,
        // unless already within 2.5 m of it.
        if (fromOnNav && _hasCaveEntry && FlatDistance(pos, _caveEntry) > 2.5f)
        {
            ResetCorners();
            AddNavPath(fromHit.position, _caveEntry);
            return;
        }
        // Cave search toward the entry when the goal is on the navmesh, or toward the goal itself
        // otherwise.
        PlanCavePath(pos, goalOnNav && _hasCaveEntry ? _caveEntry : goal);
    }

    private static float FlatDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }

    private void ResetCorners()
    {
        _caveInstance?.Cancel();
        _corners.Clear();
        _cornerIndex = 0;
        _navCorners = 0;
    }

    private void PlanCavePath(Vector3 pos, Vector3 target)
    {
        // Within 1 m of the current search goal counts as the same target.
        bool sameTarget = (Cave.Goal - target).sqrMagnitude < 1f;
        if (sameTarget)
        {
            if (Cave.Status == CavePathfinder.SearchStatus.Running) return;
            // A found path is reused for 15 s and a failure for 3 s, so the search does not
            // restart every 0.5 s.
            bool fresh = (Cave.Status == CavePathfinder.SearchStatus.Found && Time.time - Cave.FinishedAt < 15f)
                || (Cave.Status == CavePathfinder.SearchStatus.Failed && Time.time - Cave.FinishedAt < 3f);
            if (fresh)
            {
                if (!_caveApplied) ApplyCavePath(pos);
                return;
            }
        }
        // Starts from SearchOrigin so a mid-hop gnome searches from the ground. One slice runs now
        // and the rest in TickBackground.
        Cave.Start(SearchOrigin(), target, false, 80000, false);
        _caveApplied = false;
        Cave.Step(400, 2.5);
        if (Cave.Status != CavePathfinder.SearchStatus.Running) ApplyCavePath(pos);
    }

    private void ApplyCavePath(Vector3 pos)
    {
        _caveApplied = true;
        _corners.Clear();
        _navCorners = 0;
        _cornerIndex = 0;
        // With an empty path, no corners remain and MoveTo heads straight for the goal.
        if (Cave.Path.Count == 0) return;
        _corners.AddRange(Cave.Path);
        // The goal is added only when the search succeeded.
        if (Cave.Status == CavePathfinder.SearchStatus.Found) _corners.Add(Cave.Goal);
        float best = float.MaxValue;
        // Resumes from the corner nearest in 3D, so a path computed from an earlier position does
        // not send the gnome back.
        for (int i = 0; i < _corners.Count; i++)
        {
            float d = (_corners[i] - pos).sqrMagnitude;
            if (d < best)
            {
                best = d;
                _cornerIndex = i;
            }
        }
        if (_cornerIndex + 1 < _corners.Count && IsPastCorner(pos, _cornerIndex)) _cornerIndex++;
    }

    // O gnomo já está no trecho entre o corner index e o seguinte, perto da
    // linha e com visão livre do seguinte.
    private bool IsPastCorner(Vector3 pos, int index)
    {
        Vector3 corner = _corners[index];
        Vector3 next = _corners[index + 1];
        Vector3 seg = next - corner;
        seg.y = 0f;
        Vector3 rel = pos - corner;
        rel.y = 0f;
        float segLength = seg.magnitude;
        if (segLength < 0.001f) return false;
        if (index > 0)
        {
            Vector3 prevSeg = corner - _corners[index - 1];
            prevSeg.y = 0f;
            // The gnome must be beyond the corner along the previous segment's direction.
            if (Vector3.Dot(prevSeg, rel) < 0f) return false;
        }
        Vector3 segDir = seg / segLength;
        float along = Vector3.Dot(segDir, rel);
        float off = (rel - segDir * along).magnitude;
        // It must lie strictly between the two corners and within 0.35 m of the line joining them.
        if (along <= 0f || along >= segLength || off >= 0.35f) return false;
        return !PhysicsUtil.IsBlocked(pos + Vector3.up * 0.7f, next + Vector3.up * 0.7f, transform);
    }

    private void AddNavPath(Vector3 from, Vector3 to)
    {
        // On failure nothing is added, so the gnome heads straight for the goal.
        if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, _path) || _path.status == NavMeshPathStatus.PathInvalid) return;
        Vector3[] corners = _path.corners;
        // Skips corners[0], which is the start point itself.
        for (int i = 1; i < corners.Length; i++) _corners.Add(corners[i]);
        _navCorners = _corners.Count;
    }

    public void Teleport(Vector3 goal)
    {
        Vector3 p = goal;
        // Searches for ground from 0.5 m above the goal; with none found, the gnome is placed at
        // the goal exactly.
        if (TryGroundHeight(p + Vector3.up * 0.5f, out float groundY))
        {
            p.y = groundY;
            NoteGrounded(p, groundY);
        }
        transform.position = p;
        TeleportCount++;
        _hopElapsed = -1f;
        // Also cancels any hop and the route, so the next MoveTo replans from the new spot.
        ResetPath();
    }

    /// <summary>
    /// Moves only for changes above 1 cm and counts a teleport only above 1 m. Cancels any hop but
    /// keeps the route.
    /// </summary>
    public void PlaceAt(Vector3 world)
    {
        Vector3 old = transform.position;
        if ((old - world).sqrMagnitude > 0.0001f)
        {
            transform.position = world;
            if ((old - world).sqrMagnitude > 1f) TeleportCount++;
        }
        _hopElapsed = -1f;
    }

    private void StartHop(float baseY, float height)
    {
        _hopElapsed = 0f;
        _hopBaseY = baseY;
        _hopHeight = height;
        _hopDuration = HopTimePerSqrtMeter * Mathf.Sqrt(Mathf.Max(0.5f, height));
        _grabHop = false;
    }

    /// <summary>
    /// Height is rise + 0.3, clamped to 0.9 to 5.2 m and cut by the ceiling to no less than 0.5 m.
    /// Stall tracking restarts so the hop is not taken as being stuck.
    /// </summary>
    public bool TryStartGrabHop(float rise)
    {
        if (Hopping || Time.time < _nextHopAllowed || Time.time < HoldStillUntil) return false;
        Vector3 pos = transform.position;
        StartHop(pos.y, LimitHopHeight(pos, Mathf.Clamp(rise + 0.3f, 0.9f, MaxHop), 0.5f));
        _grabHop = true;
        _stuckTime = 0f;
        BestDistance = float.MaxValue;
        return true;
    }

    // Pulo repetido do mesmo lugar para o mesmo waypoint logo após pousar conta
    // como falha; a cada FailedHopsToDouble falhas a altura dobra, até MaxHop.
    private float HopHeightAfterFailures(Vector3 from, Vector3 waypoint, float normal)
    {
        Vector3 moved = from - _lastHopFrom;
        float rose = moved.y;
        moved.y = 0f;
        bool failed = Time.time - _lastHopLandedAt < 1.5f && moved.sqrMagnitude < 0.36f && rose < 0.25f
            && (waypoint - _lastHopWaypoint).sqrMagnitude < 0.36f;
        _failedHops = failed ? _failedHops + 1 : 0;
        _lastHopFrom = from;
        _lastHopWaypoint = waypoint;
        int doublings = Mathf.Min(_failedHops / FailedHopsToDouble, 3);
        float height = Mathf.Min(normal * (1 << doublings), Mathf.Max(normal, MaxHop));
        if (failed && _failedHops % FailedHopsToDouble == 0 && _failedHops <= 6 && Plugin.VerboseLog)
            Plugin.Log.LogInfo($"Gnomes: {_failedHops} pulos seguidos sem passar, pulando o dobro ({height:0.0} m)");
        return height;
    }

    private bool AskHopStuck()
    {
        // Between asks, returns false without changing any state.
        if (Time.time < _nextHopStuckAsk) return false;
        _nextHopStuckAsk = Time.time + HopStuckAskInterval;
        bool broke = false;
        if (HopStuck != null)
        {
            try
            {
                broke = HopStuck();
            }
            catch (Exception e)
            {
                // A thrown error counts as nothing broken.
                Plugin.Log.LogWarning("Gnomes: erro ao pedir para quebrar o bloco da frente: " + e.Message);
            }
        }
        if (broke)
        {
            _failedHops = 0;
            return true;
        }
        // Pushes the stall time to the limit, so the next MoveTo without progress goes straight to
        // give-up, veto or teleport.
        _stuckTime = Mathf.Max(_stuckTime, Plugin.StuckTeleportSeconds);
        if (Plugin.VerboseLog) Plugin.Log.LogInfo($"Gnomes: {_failedHops} pulos seguidos sem passar e sem bloco para quebrar: desiste deste caminho.");
        _failedHops = 0;
        return false;
    }

    // Corta a altura do pulo pelo teto acima do gnomo, sem descer de need.
    private float LimitHopHeight(Vector3 pos, float want, float need)
    {
        Vector3 origin = pos + Vector3.up * 0.1f;
        int count = Physics.RaycastNonAlloc(origin, Vector3.up, Hits, want + WallCheckDistance, -5, QueryTriggerInteraction.Ignore);
        float ceiling = float.MaxValue;
        for (int i = 0; i < count; i++)
            if (Hits[i].distance < ceiling && PhysicsUtil.IsSolid(Hits[i].collider, transform)) ceiling = Hits[i].distance;
        if (ceiling == float.MaxValue) return want;
        float room = ceiling + 0.1f - WallCheckDistance;
        return Mathf.Min(want, Mathf.Max(need, room));
    }

    /// <summary>
    /// 0 at takeoff and landing, 1 at the midpoint.
    /// </summary>
    private static float HopArc(float t) => 4f * t * (1f - t);

    /// <summary>
    /// Only hits accepted by PhysicsUtil.IsSolid count. The nearest one is recorded in the
    /// BlockedAhead properties.
    /// </summary>
    private bool IsBlockedAhead(Vector3 pos, Vector3 dir, float height, float distance)
    {
        int count = Physics.RaycastNonAlloc(pos + Vector3.up * height, dir, Hits, distance, -5, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        Vector3 point = default;
        for (int i = 0; i < count; i++)
        {
            if (Hits[i].distance < nearest && PhysicsUtil.IsSolid(Hits[i].collider, transform))
            {
                nearest = Hits[i].distance;
                point = Hits[i].point;
            }
        }
        if (nearest == float.MaxValue) return false;
        BlockedAheadPoint = point;
        BlockedAheadDir = dir;
        BlockedAheadAt = Time.time;
        return true;
    }

    /// <summary>
    /// The ray starts 1.2 m above pos and goes 3.5 m down, so it finds ground from 1.2 m above to
    /// 2.3 m below. The nearest solid hit, the highest one, wins.
    /// </summary>
    public bool TryGroundHeight(Vector3 pos, out float y)
    {
        y = 0f;
        int count = Physics.RaycastNonAlloc(pos + Vector3.up * 1.2f, Vector3.down, Hits, 3.5f, -5, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            if (PhysicsUtil.IsSolid(Hits[i].collider, transform) && Hits[i].distance < nearest)
            {
                nearest = Hits[i].distance;
                y = Hits[i].point.y;
            }
        }
        return nearest < float.MaxValue;
    }

    public void CancelProbe()
    {
        _probeState = ProbeState.None;
        _probe?.Cancel();
    }

    // Confere se o alvo é alcançável: pelo navmesh na hora, ou por uma busca na
    // caverna que roda em fatias no TickBackground.
    public void BeginProbe(Vector3 target)
    {
        _probeStartedAt = Time.time;
        Vector3 origin = SearchOrigin();
        bool fromOnNav = NavMesh.SamplePosition(origin, out NavMeshHit fromHit, 1.5f, NavMesh.AllAreas);
        bool targetOnNav = NavMesh.SamplePosition(target, out NavMeshHit targetHit, 1.5f, NavMesh.AllAreas);
        if (fromOnNav && targetOnNav)
        {
            bool complete = NavMesh.CalculatePath(fromHit.position, targetHit.position, NavMesh.AllAreas, _probePath)
                && _probePath.status == NavMeshPathStatus.PathComplete;
            _probeState = complete ? ProbeState.Reachable : ProbeState.Unreachable;
            return;
        }
        if (!targetOnNav && Vector3.Distance(origin, target) < 2f)
        {
            _probeState = ProbeState.Reachable;
            return;
        }
        Vector3 start = origin;
        Vector3 end = target;
        // From the navmesh into the cave, the search starts at the cave entry; with no entry it
        // assumes reachable.
        if (fromOnNav && !targetOnNav)
        {
            if (!_hasCaveEntry)
            {
                _probeState = ProbeState.Reachable;
                return;
            }
            start = _caveEntry;
        }
        else if (!fromOnNav && targetOnNav)
        {
            // Matches PlanPath's straight-line case: within 6 m, or with no entry, counts as
            // reachable. Otherwise it searches to the entry.
            if (!_hasCaveEntry || Vector3.Distance(origin, target) < 6f)
            {
                _probeState = ProbeState.Reachable;
                return;
            }
            end = _caveEntry;
        }
        _probe ??= new CavePathfinder(transform);
        _probe.Start(start, end, false, 80000, false);
        _probeState = ProbeState.Running;
    }

    private void ProbeTick()
    {
        _probe.Step(600, 2.5);
        // Gives up after 20 s of slices and reports a search still running as unreachable.
        if (_probe.Status == CavePathfinder.SearchStatus.Running && Time.time - _probeStartedAt < 20f) return;
        bool found = _probe.Status == CavePathfinder.SearchStatus.Found;
        _probeState = found ? ProbeState.Reachable : ProbeState.Unreachable;
        if (!found && Plugin.VerboseLog)
        {
            string reason = _probe.Status == CavePathfinder.SearchStatus.Running ? "demorou demais"
                : _probe.Exhausted ? "bolsão fechado" : "limite de expansões";
            LastProbeInfo = $"{reason}, {_probe.Expansions} expansões; {_probe.BlockSummary}";
        }
        _probe.Cancel();
    }
}
