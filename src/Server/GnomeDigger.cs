using System;
using System.Collections.Generic;
using Gnomes.Net;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace Gnomes.Server
{
    /// <summary>
    /// A gnome's digging, on the server. Three things start a dig: a target shut in a closed pocket
    /// (Reach, from the route checker's PocketClosed), a gnome shut in a small closed pocket
    /// (Trapped, or Escape through air nobody has seen, from GnomeFloodClosed) and a wall the mover
    /// could not hop over (Wall, through HopStuck). The brain decides through the GnomeWorker dig
    /// hooks; every cell passes DigWorld.CheckDigCell, is swung at from a stand point and is broken
    /// through the game's dig command. Modded clients follow the swings through GnomeDigMsg.
    /// </summary>
    internal class GnomeDigger : MonoBehaviour
    {
        private const float SwingSeconds = 0.8f;
        // From the gnome's chest to the centre of the cell it swings at.
        private const float ReachDistance = 3f;
        private const float ChestHeight = 0.6f;
        private const float ArriveDistance = 0.35f;
        // A refusal that may pass (a player or a monster near) is waited out this long.
        private const float WaitLimit = 10f;
        // A plan that came to nothing is not tried again sooner than this.
        private const float PlanRetrySeconds = 2f;
        private const float TrapCheckSeconds = 5f;

        private GnomeWorker _worker;
        private GnomeMover _mover;
        private DigPlanner.Context _plan;       // the dig under way
        private DigPlanner.Context _pending;    // planned by a callback, begun by the next Tick
        private DigPlanner.Context _suspended;  // an interrupted reach dig, resumed later
        private float _suspendedUntil;
        private int _resumes;
        // Blocks broken this match (the gnome lives for one match).
        private int _reachBlocks, _escapeBlocks;
        private float _nextDigAt, _nextPlanAt, _nextTrapCheck, _nextErrorLog;
        private bool _trapDue;
        private CavePathfinder _flood;
        private readonly List<CavePathfinder.NodeRef> _nodes = new List<CavePathfinder.NodeRef>();

        // The cell under way.
        private Vector3 _stand;
        private bool _walking;
        private int _swings, _swingsNeeded, _texture;
        private float _nextSwingAt, _waitSince;

        private GnomeWorker Worker => _worker != null ? _worker : (_worker = GetComponent<GnomeWorker>());
        private int ReachBudgetLeft => NavConfig.ReachBlockBudget - _reachBlocks;
        private int EscapeBlocksLeft => DigConfig.EscapeBlockBudget - _escapeBlocks;

        private void Awake() => _mover = GetComponent<GnomeMover>();

        private void Start()
        {
            if (!DigConfig.IsEnabled || _mover == null) return;
            if (DigConfig.WallBlocks > 0) _mover.HopStuck = BreakAhead;
            if (DigConfig.NoTeleport) _mover.TeleportVeto = _ => true;
        }

        /// <summary>Server tick. True while the gnome digs: the dig claims the frame.</summary>
        public bool Tick(float dt)
        {
            if (!NetworkServer.active || !DigConfig.IsEnabled) return false;
            try
            {
                if (_plan == null && !TryBegin()) return false;
                Dig(dt);
                return _plan != null;
            }
            catch (Exception e)
            {
                LogError(e);
                Cancel("erro");
                return false;
            }
        }

        /// <summary>Stops the dig under way (and drops one not begun yet); a reach dig can resume.</summary>
        public void Cancel(string reason)
        {
            _pending = null;
            if (_plan != null) End(false, reason, true);
        }

        /// <summary>
        /// Route checker: <paramref name="target"/> lies in a pocket the gnome's side does not
        /// reach. <paramref name="route"/> leads from the gnome to the ground nearest the target
        /// (its last point); <paramref name="stand"/> is where the gnome would take the target.
        /// Plans a reach dig through the rock in between; the next Tick begins it.
        /// </summary>
        public void OnPocketClosed(NetworkBehaviour target, List<Vector3> route, Vector3 stand)
        {
            if (target == null || route == null || route.Count == 0 || !CanPlan()) return;
            int max = NavPolicy.ReachPlanBlocks(ReachBudgetLeft, NavConfig.ReachBlocks);
            if (max <= 0) return;
            var plan = PlanDig(DigKind.Reach, target, route[route.Count - 1], stand, max);
            if (plan == null) return;
            plan.Walk = new List<Vector3>(route);
            _suspended = null;
            _resumes = 0;
            _pending = plan;
        }

        /// <summary>
        /// Route checker: the flood round the gnome ran out of ground inside its radius. A flood of
        /// the digger's own (TrapRadius, TrapExpansions) then tells whether the gnome is shut in.
        /// </summary>
        public void OnGnomeFloodClosed() => _trapDue = true;

        private bool CanPlan()
        {
            return NetworkServer.active && DigConfig.IsEnabled && _plan == null && _pending == null
                && Time.time >= _nextDigAt && Time.time >= _nextPlanAt
                && Worker != null && Worker.Unlocked && DigWorld.IsReady;
        }

        // A dig of the kind from one ground point towards another; null (and logged) when the
        // planner, the brain or one of the cells says no.
        private DigPlanner.Context PlanDig(DigKind kind, NetworkBehaviour target, Vector3 from, Vector3 goal, int maxBlocks)
        {
            var plan = DigPlanner.Plan(from, goal, maxBlocks, transform, out string why);
            if (plan != null)
            {
                plan.Kind = kind;
                plan.Target = target;
                if (Wants(plan, out why) && CheckCells(plan, out why, out _)) return plan;
            }
            Refused(kind, why);
            return null;
        }

        private void Refused(DigKind kind, string why)
        {
            _nextPlanAt = Time.time + PlanRetrySeconds;
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Worker.Kind)} não cava ({kind}): {why}.");
        }

        /// <summary>What the brain says: the kind of dig now, and for a target, whether it still wants it.</summary>
        private bool Wants(DigPlanner.Context plan, out string why)
        {
            why = null;
            var w = Worker;
            if (!w.CanStartDig(plan.Kind))
            {
                why = "o gnomo não pode cavar agora";
                return false;
            }
            if (plan.Target == null) return true;
            if (!w.IsDigTargetValid(plan.Target))
            {
                why = "o alvo não vale mais";
                return false;
            }
            if (w.DigTargetHasRoute(plan.Target))
            {
                why = "o alvo já tem caminho";
                return false;
            }
            return w.WantsReach(plan.Target, plan, ReachBudgetLeft, out why);
        }

        private bool CheckCells(DigPlanner.Context plan, out string why, out bool temporary)
        {
            why = null;
            temporary = false;
            for (int i = plan.Next; i < plan.Cells.Count; i++)
            {
                if (CheckCell(plan, plan.Cells[i], out why, out temporary)) continue;
                why = $"bloco {i + 1} de {plan.Cells.Count}: {why}";
                return false;
            }
            return true;
        }

        private bool CheckCell(DigPlanner.Context plan, Vector3Int cell, out string why, out bool temporary)
        {
            bool escape = plan.Kind == DigKind.Escape;
            if (!DigWorld.CheckDigCell(cell, _mover, escape || plan.Kind == DigKind.Trapped, escape, out why, out temporary))
                return false;
            // No passage is opened towards monsters.
            if (DigWorld.EnemyNearFarSide(DigWorld.CenterOf(plan.Cells[plan.Cells.Count - 1])))
            {
                why = "monstro do outro lado";
                temporary = true;
                return false;
            }
            return true;
        }

        // Mover: hops in a row did not get past what is ahead. True when a dig through it is
        // planned (the next Tick begins it); false lets the mover give up that way.
        private bool BreakAhead()
        {
            if (!CanPlan() || Time.time - _mover.BlockedAheadAt > 1f) return false;
            var dir = _mover.BlockedAheadDir;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return false;
            var feet = _mover.SearchOrigin();
            var goal = feet + dir.normalized * ((DigConfig.WallBlocks + 1) * DigWorld.CellSize);
            _pending = PlanDig(DigKind.Wall, null, feet, goal, DigConfig.WallBlocks);
            return _pending != null;
        }

        private bool TryBegin()
        {
            if (!DigWorld.IsReady) return false;
            StepTrapCheck();
            var plan = _pending ?? Resume();
            _pending = null;
            if (plan == null) return false;
            Begin(plan);
            return true;
        }

        // Floods TrapRadius round the gnome, in slices. Shut in: the flood ran out of ground
        // before its radius and never came near the way out (the cave entry, else home).
        private void StepTrapCheck()
        {
            if (_flood == null || _flood.Status != CavePathfinder.SearchStatus.Running)
            {
                if (!_trapDue || Time.time < _nextTrapCheck || !CanPlan()) return;
                _trapDue = false;
                _nextTrapCheck = Time.time + TrapCheckSeconds;
                if (EscapeBlocksLeft <= 0) return;
                _flood ??= new CavePathfinder(transform);
                _flood.StartFlood(_mover.SearchOrigin(), DigConfig.TrapRadius, DigConfig.TrapExpansions);
            }
            _flood.Step(600, 2.5);
            if (_flood.Status == CavePathfinder.SearchStatus.Running || !_flood.Exhausted || _flood.PrunedByRadius > 0) return;
            var exit = _mover.HasCaveEntry ? _mover.CaveEntry : _mover.Home;
            if (DigPlanner.NearestGround(_flood, exit, _nodes, out var node) && (node.Pos - exit).sqrMagnitude > 2.25f)
                PlanWayOut(node, exit);
        }

        // From the pocket's ground nearest the way out, through the rock towards it: as Trapped
        // (only past air the players know), else as the emergency Escape.
        private void PlanWayOut(CavePathfinder.NodeRef node, Vector3 exit)
        {
            var plan = DigPlanner.Plan(node.Pos, exit, Mathf.Min(DigConfig.EscapeBlocks, EscapeBlocksLeft), transform, out string why);
            if (plan != null && !TryKind(plan, DigKind.Trapped, out why, out bool temporary)
                && (temporary || !DigConfig.EscapeEnabled || !TryKind(plan, DigKind.Escape, out why, out _)))
                plan = null;
            if (plan == null || !Wants(plan, out why))
            {
                Refused(DigKind.Trapped, why);
                return;
            }
            plan.Walk = new List<Vector3>();
            _flood.BuildPathTo(node.Key, plan.Walk);
            _pending = plan;
        }

        private bool TryKind(DigPlanner.Context plan, DigKind kind, out string why, out bool temporary)
        {
            plan.Kind = kind;
            return CheckCells(plan, out why, out temporary);
        }

        // An interrupted reach dig: the first ReachQuickResumes come back at once, later ones after
        // the cooldown; none after ReachResumeSeconds.
        private DigPlanner.Context Resume()
        {
            var plan = _suspended;
            if (plan == null || Time.time < _nextPlanAt
                || (_resumes >= NavConfig.ReachQuickResumes && Time.time < _nextDigAt)) return null;
            if (Time.time > _suspendedUntil || !Worker.IsDigTargetValid(plan.Target))
            {
                _suspended = null;
                return null;
            }
            if (!Wants(plan, out _))
            {
                _nextPlanAt = Time.time + PlanRetrySeconds;
                return null;
            }
            _suspended = null;
            _resumes++;
            return plan;
        }

        private void Begin(DigPlanner.Context plan)
        {
            _plan = plan;
            var w = Worker;
            w.BeginDig(plan.Kind);
            var cell = plan.Cells[plan.Next];
            Send(DigPhase.Start, cell, DigWorld.CenterOf(cell), Vector3.up, 0, -1);
            string name = GnomeNet.KindName(w.Kind);
            if (DigConfig.ShowNotice)
                GnomeNet.NotifyAll($"{name} está cavando uma passagem.", $"{name} is digging a passage.");
            Plugin.Log.LogInfo($"Gnomes: {name} vai cavar {plan.BlocksLeft} bloco(s) ({plan.Kind}" +
                               (plan.Target != null ? $", até {plan.Target.name})." : ")."));
            WalkTo(StandFor(plan), plan.Walk);
            plan.Walk = null;
        }

        /// <summary>Where to swing at the next cell from: the last opened cell a gnome fits in, else the start.</summary>
        private Vector3 StandFor(DigPlanner.Context plan)
        {
            for (int i = plan.Next - 1; i >= 0; i--)
            {
                if (DigWorld.TryStandInCell(plan.Cells[i], transform, out var stand)) return stand;
            }
            return plan.From;
        }

        // Hands the mover a route to the stand point: the one given (its leading corners on the
        // NavMesh walked as such), else a straight line. With neither, the mover finds its own way.
        private void WalkTo(Vector3 stand, List<Vector3> route)
        {
            _stand = stand;
            _walking = true;
            _swings = 0;
            _swingsNeeded = 0;
            _waitSince = -1f;
            if ((route == null || route.Count == 0) && DigWorld.CanWalkStraight(_mover.SearchOrigin(), stand, transform))
                route = new List<Vector3> { stand };
            if (route == null || route.Count == 0) return;
            int nav = 0;
            while (nav < route.Count && NavMesh.SamplePosition(route[nav], out _, 0.1f, NavMesh.AllAreas)) nav++;
            _mover.SetRoute(stand, route, nav);
            Worker.OnDigWalk(route, nav > 0);
        }

        private void Dig(float dt)
        {
            var plan = _plan;
            var w = Worker;
            if (plan.Target != null && (!w.IsDigTargetValid(plan.Target) || w.DigTargetHasRoute(plan.Target)))
            {
                End(false, "o alvo não precisa mais da passagem", false);
                return;
            }
            if (_walking)
            {
                if (!_mover.MoveTo(_stand, ArriveDistance, dt, false))
                {
                    if (_mover.GaveUp) End(false, "não chegou aonde cavar", false);
                    return;
                }
                _walking = false;
            }
            var cell = plan.Cells[plan.Next];
            var chest = transform.position + Vector3.up * ChestHeight;
            _mover.FaceTowards(DigWorld.CenterOf(cell));
            if (Time.time < _nextSwingAt) return;
            if ((DigWorld.CenterOf(cell) - chest).magnitude > ReachDistance)
            {
                End(false, "o bloco ficou longe demais", false);
                return;
            }
            // Checked again before every swing: players and monsters move.
            if (!CheckCell(plan, cell, out string why, out bool temporary))
            {
                if (!temporary) End(false, why, false);
                else if (_waitSince < 0f) _waitSince = Time.time;
                else if (Time.time - _waitSince > WaitLimit) End(false, why, true);
                return;
            }
            _waitSince = -1f;
            if (_swingsNeeded == 0)
            {
                _texture = DigWorld.TextureIndexAtCell(cell);
                _swingsNeeded = DigWorld.SwingsFor(_texture);
            }
            if (_swings < _swingsNeeded)
            {
                _swings++;
                _nextSwingAt = Time.time + SwingSeconds;
                Aim(chest, cell, out var point, out var normal);
                Send(DigPhase.Swing, cell, point, normal, (byte)(_swings * 255 / _swingsNeeded), _texture);
                return;
            }
            // The last swing has landed; the break waits for the one-break-a-second limit.
            if (!DigWorld.CanBreakNow)
            {
                _nextSwingAt = DigWorld.LastBreakAt + 1f;
                return;
            }
            Break(plan, cell, chest);
        }

        private void Break(DigPlanner.Context plan, Vector3Int cell, Vector3 chest)
        {
            if (!DigWorld.BreakCell(cell, chest, transform, false, out var info, out string why))
            {
                End(false, why, false);
                return;
            }
            Send(DigPhase.Break, cell, info.Point, info.Normal, 255, info.TextureIndex);
            if (!info.AlreadyOpen)
            {
                if (plan.Kind == DigKind.Reach) _reachBlocks++;
                else if (plan.Kind == DigKind.Trapped || plan.Kind == DigKind.Escape) _escapeBlocks++;
            }
            if (info.DropId != null && Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Worker.Kind)} cavou e soltou {info.DropId}.");
            plan.Next++;
            if (plan.BlocksLeft <= 0) End(true, null, false);
            else WalkTo(StandFor(plan), null);
        }

        private void End(bool opened, string why, bool resumable)
        {
            var plan = _plan;
            _plan = null;
            _walking = false;
            _nextDigAt = Time.time + DigConfig.Cooldown;
            var cell = plan.Cells[Mathf.Min(plan.Next, plan.Cells.Count - 1)];
            Send(DigPhase.End, cell, DigWorld.CenterOf(cell), Vector3.up, 0, -1);
            if (resumable && plan.Kind == DigKind.Reach)
            {
                _suspended = plan;
                _suspendedUntil = Time.time + NavConfig.ReachResumeSeconds;
            }
            var w = Worker;
            Plugin.Log.LogInfo(opened
                ? $"Gnomes: {GnomeNet.KindName(w.Kind)} abriu a passagem ({plan.Cells.Count} bloco(s))."
                : $"Gnomes: {GnomeNet.KindName(w.Kind)} parou de cavar ({why}).");
            if (opened) w.OnPassageOpened(plan.Target);
            w.EndDig(opened);
        }

        private void Aim(Vector3 chest, Vector3Int cell, out Vector3 point, out Vector3 normal)
        {
            if (DigWorld.TrySurfaceHit(chest, cell, transform, out var hit))
            {
                point = hit.point;
                normal = hit.normal;
                return;
            }
            point = DigWorld.CenterOf(cell);
            normal = (chest - point).normalized;
        }

        private void Send(DigPhase phase, Vector3Int cell, Vector3 point, Vector3 normal, byte progress, int texture)
        {
            var entity = Worker.Entity;
            uint id = entity != null ? entity.NetId : 0u;
            if (id == 0u) return;
            GnomeNet.SendToModded(new GnomeDigMsg
            {
                NetId = id, Phase = phase, Cell = DigWorld.CenterOf(cell), Point = point, Normal = normal,
                Progress = progress, Interval = SwingSeconds, TextureIndex = texture
            });
        }

        private void LogError(Exception e)
        {
            // At most once every 10 s of real time.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Gnomes: erro (escavação): {e}");
        }
    }
}
