/*
 * Server-side movement and potion rules for the gnomes. NavPolicy holds Unity-free decisions:
 * whether a dig may start, reach gating, XP per pickup, cluster pickup flow, and approach arrival
 * and stages. GnomeNav wraps one worker and its RouteVerifier and keeps per-approach state: best
 * flat distance, time of last progress, stage and nudge point. Sync resets that state whenever the
 * target netId or the end point changes. GnomePotion ticks only while NetworkServer.active, starts
 * drinking when health falls to a threshold, and heals and consumes the potion when the drink
 * ends.
 */
using System;
using Gnomes.Net;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>Regras do deslocamento dos gnomos, sem Unity.</summary>
    internal static class NavPolicy
    {
        /// <summary>
        /// Stages of a close approach: a First take attempt, an optional short Nudging step, a
        /// Second attempt, then Failed; NextStage allows at most one nudge.
        /// </summary>
        internal enum ApproachStage : byte { First, Nudging, Second, Failed }
        /// <summary>
        /// Outcomes of AfterPickup, from most to least eager to keep going after the cluster.
        /// </summary>
        internal enum ClusterPickup : byte { Clear, Remember, End, Nothing }
        internal enum ClusterStep : byte { Follow, Hold, End }

        /// <summary>O que está valendo na hora de começar um buraco.</summary>
        internal struct Facts
        {
            public bool Free;
            public bool GoingHome;
            public bool Walking;
        }

        /// <summary>
        /// Pocket and Reach need Free; Trapped and Escape also accept GoingHome; any other kind
        /// needs Walking or GoingHome, so Free alone is not enough there.
        /// </summary>
        internal static bool CanStartDig(DigKind kind, in Facts f)
        {
            switch (kind)
            {
                case DigKind.Pocket: return f.Free;
                case DigKind.Reach:  return f.Free;
                case DigKind.Trapped:
                case DigKind.Escape: return f.Free || f.GoingHome;
                default:             return f.Walking || f.GoingHome;
            }
        }

        internal enum ReachRefusal : byte { None, Budget, TargetUnknown, StandUnknown }

        internal static ReachRefusal ReachGate(bool targetKnown, bool standKnown, int budgetLeft)
        {
            // The checks run in order, so with no budget left the reason is Budget even if the
            // target is also unknown; zero and negative budgets both refuse.
            if (budgetLeft < 1) return ReachRefusal.Budget;
            if (!targetKnown)   return ReachRefusal.TargetUnknown;
            if (!standKnown)    return ReachRefusal.StandUnknown;
            return ReachRefusal.None;
        }

        /// <summary>Blocos que um buraco pode cavar: o que falta ATÉ O TETO e o que
        /// sobra do orçamento da partida, com nunca menos que zero.</summary>
        internal static int ReachPlanBlocks(int budgetLeft, int maxBlocks)
            => Math.Max(0, Math.Min(maxBlocks, budgetLeft));

        /// <summary>
        /// None and any unlisted value give null, so an accepted gate reports a null reason.
        /// </summary>
        internal static string ReachRefusalText(ReachRefusal r)
        {
            switch (r)
            {
                case ReachRefusal.Budget:        return "o orçamento de blocos para cavar até alvos acabou nesta partida";
                case ReachRefusal.TargetUnknown: return "o alvo não está num lugar que um jogador descobriu";
                case ReachRefusal.StandUnknown:  return "o ponto de pegar não está num lugar que um jogador descobriu";
                default:                          return null;
            }
        }

        /// <summary>XP de UMA peça, em décimos de ponto. Arma soma a recompensa da
        /// raridade; minério soma a sua tabela. O resto devolve 0.</summary>
        internal static int PickupXpTenths(bool weapon, bool ore, int rarity,
            int[] weaponXp, int[] oreTenths)
        {
            // Weapon wins over ore; the weapon table is in whole points and is scaled to tenths,
            // with negatives clamped to 0. With weaponXp {1,3,8} and rarity 5, the index clamps to
            // 2 and the result is 80.
            if (weapon) return Math.Max(0, ByRarity(weaponXp, rarity)) * 10;
            // The ore table is already in tenths, so it is not scaled.
            if (ore) return Math.Max(0, ByRarity(oreTenths, rarity));
            return 0;
        }

        /// <summary>Quantas unidades UMA entrada entrega de fato: o que restou na pilha
        /// menos o que caiu.</summary>
        internal static int XpUnits(int count, int dropped)
            => Math.Max(0, count - Math.Max(0, dropped));

        /// <summary>Valor da raridade na tabela. Sem tabela, zero.</summary>
        private static int ByRarity(int[] values, int rarity)
            => values != null && values.Length > 0 ? values[Math.Max(0, Math.Min(rarity, values.Length - 1))] : 0;

        /// <summary>
        /// With minItems 3, a cluster starts when 3 or more takeable items are left.
        /// </summary>
        internal static bool ClusterStarts(int takeableLeft, int minItems)
            => takeableLeft >= minItems;

        /// <summary>
        /// While clearing, a single leftover item is enough to continue. With minItems 3, not
        /// clearing, collecting, leftCarry 2 and leftAny 4, the result is Remember.
        /// </summary>
        internal static ClusterPickup AfterPickup(bool clearing, bool collecting,
            int leftCarry, int leftAny, int minItems)
        {
            if (collecting && leftCarry >= (clearing ? 1 : minItems))
                return ClusterPickup.Clear;
            if (leftAny >= (clearing ? 1 : minItems))
                return ClusterPickup.Remember;
            // Nothing left while clearing ends the clear; outside a clear nothing changes.
            return clearing ? ClusterPickup.End : ClusterPickup.Nothing;
        }

        /// <summary>
        /// A known route is always followed. With no route and nothing pending the cluster ends;
        /// otherwise the gnome waits.
        /// </summary>
        internal static ClusterStep ClusterNext(bool routed, bool pending, float holdSince, float now, float holdSeconds)
        {
            if (routed) return ClusterStep.Follow;
            if (!pending) return ClusterStep.End;
            // A negative holdSince means the hold timer has not started, so the wait never times
            // out. With holdSince 10, now 12.5 and holdSeconds 2, the result is End.
            return holdSince >= 0f && now - holdSince >= holdSeconds ? ClusterStep.End : ClusterStep.Hold;
        }

        /// <summary>
        /// A memory lapses either by time or once no items remain.
        /// </summary>
        internal static bool MemoryActive(float now, float until, int remaining)
            => now < until && remaining > 0;

        /// <summary>
        /// Either the mover reports arrival, or the gnome is within slack of the end and has made
        /// no progress for stillMin seconds.
        /// </summary>
        internal static bool ApproachArrived(bool moverArrived, float distToEnd, float stillSeconds,
            float slack, float stillMin)
            => moverArrived || (distToEnd <= slack && stillSeconds >= stillMin);

        /// <summary>
        /// First goes to Nudging only if a nudge spot was found, else Failed; Nudging goes to
        /// Second; Second and Failed both give Failed.
        /// </summary>
        internal static ApproachStage NextStage(ApproachStage stage, bool nudgePossible)
        {
            switch (stage)
            {
                case ApproachStage.First:   return nudgePossible ? ApproachStage.Nudging : ApproachStage.Failed;
                case ApproachStage.Nudging: return ApproachStage.Second;
                default:                    return ApproachStage.Failed;
            }
        }
    }

    internal sealed class GnomeNav<T> where T : NetworkBehaviour
    {
        /// <summary>
        /// Shared with the worker's digger, whose pocket and flood close callbacks are wired in the
        /// constructor.
        /// </summary>
        public readonly RouteVerifier<T> Routes;

        private readonly GnomeWorker _worker;
        /// <summary>
        /// Id and end point of the approach being tracked; Sync compares against them.
        /// </summary>
        private uint _apId;
        private Vector3 _apEnd;
        /// <summary>
        /// Time of the last real progress toward the end, used as the start of the standing-still
        /// timer.
        /// </summary>
        private float _apBestAt;
        private NavPolicy.ApproachStage _apStage;
        private Vector3 _apNudgeTo;
        private float _apNudgeUntil;
        /// <summary>
        /// Starts at MaxValue so the first measured distance always counts as progress.
        /// </summary>
        private float _apBest = float.MaxValue;

        /// <summary>
        /// The routes callbacks are set only when a worker with a Digger is given; otherwise they
        /// keep whatever they had.
        /// </summary>
        public GnomeNav(GnomeWorker worker, RouteVerifier<T> routes)
        {
            _worker = worker;
            Routes = routes;
            var digger = worker != null ? worker.Digger : null;
            if (digger == null) return;
            routes.PocketClosed = digger.OnPocketClosed;
            routes.GnomeFloodClosed = digger.OnGnomeFloodClosed;
        }

        /// <summary>
        /// Adds the per-worker Unlocked requirement on top of the policy rules.
        /// </summary>
        public static bool CanStartDig(GnomeWorker worker, DigKind kind, in NavPolicy.Facts facts)
            => worker != null && worker.Unlocked && NavPolicy.CanStartDig(kind, in facts);

        /// <summary>Só blocos que um jogador JÁ DESCOBRIU (AirKnowledge.Player).</summary>
        public static bool InDiscoveredPlace(Vector3 p)
        {
            // Any exception from DigWorld counts as not discovered.
            try
            {
                return DigWorld.IsReady && DigWorld.Knowledge(p) == AirKnowledge.Player;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Orçamento e alcance antes de um buraco: o alvo e o ponto de pegar
        /// precisam estar em lugar já descoberto.</summary>
        public bool ReachGate(T target, int budgetLeft, out string why)
        {
            // Both points are sampled slightly above their positions. The stand point is looked up
            // only when the target passed; a failed TryGetReach leaves standOk false.
            bool targetOk = target != null && InDiscoveredPlace(target.transform.position + Vector3.up * 0.3f);
            bool standOk = false;
            if (targetOk && Routes.TryGetReach(target, out var stand))
                standOk = InDiscoveredPlace(stand + Vector3.up * 0.5f);
            var r = NavPolicy.ReachGate(targetOk, standOk, budgetLeft);
            why = NavPolicy.ReachRefusalText(r);
            return r == NavPolicy.ReachRefusal.None;
        }

        /// <summary>
        /// A cleared id makes the next Sync treat any non-zero netId as a new approach.
        /// </summary>
        public void ResetApproach()
        {
            _apId = 0;
            _apBest = float.MaxValue;
            _apStage = NavPolicy.ApproachStage.First;
        }

        private void Sync(T target, Vector3 end)
        {
            uint id = target != null ? target.netId : 0u;
            // The same netId and an end within 0.1 m (squared 0.01) keep the progress; anything
            // else restarts the timer, best distance and stage.
            if (id == _apId && (end - _apEnd).sqrMagnitude < 0.01f) return;
            _apId = id;
            _apEnd = end;
            _apBest = float.MaxValue;
            _apBestAt = Time.time;
            _apStage = NavPolicy.ApproachStage.First;
        }

        public bool ApproachArrived(T target, Vector3 end, bool moverArrived)
        {
            Sync(target, end);
            var pos = _worker.transform.position;
            float flat = FlatDistance(pos, end);
            float t = Time.time;
            // Progress must beat the best by more than 0.05 m. With a best of 1.00, a distance of
            // 0.97 lets the still timer run, while 0.94 becomes the new best. Hopping keeps the
            // timer fresh so a hop is not read as standing still.
            if (flat < _apBest - 0.05f || _worker.Mover.Hopping)
            {
                _apBest = Mathf.Min(_apBest, flat);
                _apBestAt = t;
            }
            // A height gap over 1.2 m makes the slack test impossible, so only the mover's flag
            // can report arrival.
            float distToEnd = Mathf.Abs(pos.y - end.y) <= 1.2f ? flat : float.MaxValue;
            return NavPolicy.ApproachArrived(moverArrived, distToEnd, t - _apBestAt,
                NavConfig.ApproachSlack, NavConfig.ApproachStillSeconds);
        }

        /// <summary>
        /// Same distance and height tolerances as arrival, but without the still timer.
        /// </summary>
        public bool NearEnd(Vector3 end)
        {
            var pos = _worker.transform.position;
            return FlatDistance(pos, end) <= NavConfig.ApproachSlack && Mathf.Abs(pos.y - end.y) <= 1.2f;
        }

        public ApproachResult FinishApproach(T target, Vector3 end, Vector3 aim, float lookHeight,
            TakeFrom take, float dt)
        {
            Sync(target, end);
            var pos = _worker.transform.position;
            switch (_apStage)
            {
                case NavPolicy.ApproachStage.Nudging:
                    // While the nudge is moving the result is Busy. Once it ends, by reaching the
                    // spot or timing out, the stage becomes Second and the moved position is
                    // re-read before the second attempt.
                    if (StepNudge(dt)) return ApproachResult.Busy;
                    _apStage = NavPolicy.NextStage(_apStage, false);
                    pos = _worker.transform.position;
                    return Attempt(target, pos, end, aim, lookHeight, take);
                case NavPolicy.ApproachStage.Failed:
                    return ApproachResult.Failed;
                default:
                    // First and Second both try to take right away.
                    return Attempt(target, pos, end, aim, lookHeight, take);
            }
        }

        private ApproachResult Attempt(T target, Vector3 pos, Vector3 end, Vector3 aim,
            float lookHeight, TakeFrom take)
        {
            // A successful take resets the stage so the next target starts fresh.
            if (TryTake(pos, end, take))
            {
                _apStage = NavPolicy.ApproachStage.First;
                return ApproachResult.Took;
            }
            // A nudge is planned only from First; from Second, NextStage yields Failed.
            bool nudged = _apStage == NavPolicy.ApproachStage.First && PrepareNudge(pos, end, aim);
            _apStage = NavPolicy.NextStage(_apStage, nudged);
            if (_apStage != NavPolicy.ApproachStage.Failed) return ApproachResult.Busy;
            if (Plugin.VerboseLog) LogMiss(target, pos, end, aim, lookHeight);
            return ApproachResult.Failed;
        }

        private bool TryTake(Vector3 pos, Vector3 end, TakeFrom take)
        {
            var own = _worker.transform;
            // The ground is probed from 0.5 m above within 1.2 m; with no ground found, the raw
            // position is used.
            var feet = ItemScanner.GroundUnder(pos + Vector3.up * 0.5f, 1.2f, out var at) ? at : pos;
            // The first try uses the worker's own feet with verifiedEnd false.
            if (take(feet, false)) return true;
            if (FlatDistance(pos, end) > NavConfig.ApproachSlack
                || Mathf.Abs(pos.y - end.y) > 1.2f) return false;
            // Taking from the end point also requires being near it and a clear line both ways at
            // 0.7 m height.
            if (!PhysicsUtil.IsClearBothWays(pos + Vector3.up * 0.7f, end + Vector3.up * 0.7f, own)) return false;
            return take(end, true);
        }

        /// <summary>Um passo CURTO antes da última tentativa, parando no PRIMEIRO
        /// degrau livre em direção ao fim.</summary>
        private bool PrepareNudge(Vector3 pos, Vector3 end, Vector3 aim)
        {
            var own = _worker.transform;
            var feet = ItemScanner.GroundUnder(pos + Vector3.up * 0.5f, 1.2f, out var at) ? at : pos;
            // Heads toward the end, or toward the aim when already within 0.1 m of the end
            // horizontally; height is ignored.
            var toward = (FlatDistance(pos, end) > 0.1f ? end : aim) - feet;
            toward.y = 0f;
            float span = toward.magnitude;
            // Under 0.05 m there is no usable direction.
            if (span < 0.05f) return false;
            toward /= span;
            // Tries the farthest distance first, stepping back by 0.15 m while at least about 0.1
            // m remains. With NudgeDistance 0.5 and span 2, it probes 0.5, 0.35 and 0.2.
            for (float advance = Mathf.Min(NavConfig.NudgeDistance, span); advance >= 0.099f; advance -= 0.15f)
            {
                var probe = feet + toward * advance;
                // A spot counts only if ground is found within 1.4 m below a point 0.7 m above the
                // feet, the height changes by at most 0.5 m, a capsule fits there, and a straight
                // walk to it is possible.
                if (ItemScanner.GroundUnder(new Vector3(probe.x, feet.y + 0.7f, probe.z),
                        1.4f, out var land) && Mathf.Abs(land.y - feet.y) <= 0.5f
                    && PhysicsUtil.CapsuleFits(land, 0.13f, 0.3f, 0.8f, own)
                    && DigWorld.CanWalkStraight(feet, land, own))
                {
                    _apNudgeTo = land;
                    // The nudge gets one second; StepNudge stops after that even if the spot was
                    // not reached.
                    _apNudgeUntil = Time.time + 1.0f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the transform directly at half MoveSpeed and eases height at 2 units per second.
        /// It returns false once within 0.02 m or past the deadline, and a negative dt moves
        /// nothing.
        /// </summary>
        private bool StepNudge(float dt)
        {
            var own = _worker.transform;
            var pos = own.position;
            var to = _apNudgeTo - pos;
            to.y = 0f;
            float d = to.magnitude;
            if (d < 0.02f || Time.time > _apNudgeUntil) return false;
            float step = Mathf.Min(d, Plugin.MoveSpeed * 0.5f * Mathf.Max(0f, dt));
            pos += to / d * step;
            pos.y = Mathf.MoveTowards(pos.y, _apNudgeTo.y, 2f * Mathf.Max(0f, dt));
            own.position = pos;
            _worker.Mover.FaceTowards(_apNudgeTo);
            return true;
        }

        /// <summary>
        /// Diagnostics only: distances and heights to the end and aim, whether a body fits at the
        /// end, and line of sight to the eye point from both the current position and the end.
        /// </summary>
        private void LogMiss(T target, Vector3 pos, Vector3 end, Vector3 aim, float lookHeight)
        {
            var own = _worker.transform;
            var eye = aim + Vector3.up * lookHeight;
            bool byPosition = PhysicsUtil.IsClearBothWays(pos + Vector3.up * 0.7f, eye, own);
            bool byEnd = PhysicsUtil.IsClearBothWays(end + Vector3.up * 0.7f, eye, own);
            bool fits = PhysicsUtil.CapsuleFits(end, 0.13f, 0.3f, 0.8f, own);
            Plugin.Log.LogInfo(
                $"Gnomes: {GnomeNet.KindName(_worker.Kind)} não alcançou {Label(target)} de perto: parado a "
                + $"{FlatDistance(pos, end):0.00} m do fim "
                + $"({pos.y - end.y:+0.00;-0.00} m de altura), a {FlatDistance(pos, aim):0.00} m do alvo "
                + $"({aim.y - pos.y:+0.00;-0.00} m); o fim fica a {FlatDistance(end, aim):0.00} m do alvo, "
                + $"corpo {(fits ? "cabe" : "não cabe")} no fim; visão livre daqui "
                + $"{(byPosition ? "sim" : "não")}, do fim {(byEnd ? "sim" : "não")}.");
        }

        private static string Label(T target)
        {
            return target is PickableItem pickable ? pickable.SyncItemID
                : target is TreasureChest chest ? $"o baú {chest.SyncCarriableID}"
                : target != null ? target.name : "?";
        }

        /// <summary>
        /// Horizontal distance only; y is ignored.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public enum ApproachResult : byte { Took, Busy, Failed }

        /// <summary>
        /// Receives the point to take from and whether TryTake checked that end point for distance,
        /// height and line of sight.
        /// </summary>
        public delegate bool TakeFrom(Vector3 feet, bool verifiedEnd);
    }

    /// <summary>Poção carregada: só no servidor (<c>NetworkServer.active</c>), bebe
    /// quando a vida cai abaixo do limite e respeita cooldown. A cura vem ao fim
    /// do gole.</summary>
    internal class GnomePotion : MonoBehaviour
    {
        private GnomeWorker _worker;
        private bool _drinking;
        private float _phaseTime;
        private float _nextPlan;
        private float _nextDrinkAt;
        private float _nextErrorLog;
        private const float PlanInterval = 0.25f;

        /// <summary>
        /// Looked up once and then cached.
        /// </summary>
        private GnomeWorker Worker => _worker != null ? _worker : (_worker = GetComponent<GnomeWorker>());

        public bool IsBusy => _drinking;

        public GnomeState DisplayState => GnomeState.DrinkingPotion;

        /// <summary>
        /// Maps drink progress to 0–255; 0.5 s into a 2 s drink gives 64, and it is 0 when not
        /// drinking.
        /// </summary>
        public byte ActionProgress
        {
            get
            {
                float duration = ActionSeconds;
                return duration > 0f
                    ? (byte)Mathf.RoundToInt(Mathf.Clamp01(_phaseTime / duration) * 255f)
                    : (byte)0;
            }
        }

        public float ActionSeconds => _drinking ? PotionConfig.Drink : 0f;

        /// <summary>
        /// Returns whether the gnome is drinking after this tick. An exception is logged and
        /// cancels the drink without using the potion.
        /// </summary>
        public bool Tick(float dt, bool engaged)
        {
            if (!NetworkServer.active) return false;
            try
            {
                if (!_drinking) return TryStart(engaged);
                _phaseTime += dt;
                // Once the drink time is reached Finish clears _drinking, so this tick returns
                // false.
                if (_phaseTime >= PotionConfig.Drink) Finish();
                return _drinking;
            }
            catch (Exception ex)
            {
                LogError(ex);
                Cancel("erro");
                return false;
            }
        }

        private bool TryStart(bool engaged)
        {
            // Planning runs at most every 0.25 s and not before the cooldown after the last
            // finished drink.
            if (Time.time < _nextPlan || Time.time < _nextDrinkAt) return false;
            _nextPlan = Time.time + PlanInterval;
            var worker = Worker;
            var vitals = worker != null ? worker.Vitals : null;
            // Needs a potion, an awake gnome that is not knocked out, MaxHp above 1 and health
            // above 0.
            if (vitals == null || worker.CarriedPotions <= 0 || !vitals.IsAwake || vitals.IsKnockedOut
                || vitals.MaxHp <= 1f || vitals.Hp <= 0f)
                return false;
            // The threshold is clamped to 1–99 percent; with MaxHp 100 and 40, drinking starts at
            // Hp 40 or lower.
            float safety = Mathf.Clamp(PotionConfig.HealThresholdPercent, 1f, 99f);
            if (vitals.Hp > vitals.MaxHp * safety / 100f) return false;

            worker.BeginPotion(true);
            _drinking = true;
            _phaseTime = 0f;
            // Movement is stopped so the gnome drinks in place.
            worker.Mover.CancelProbe();
            worker.Mover.ResetPath();
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(worker.Kind)} vai beber uma poção (vida {vitals.Hp:0}/{vitals.MaxHp:0}; "
                    + $"leva {worker.CarriedPotions}{(engaged ? ", em combate" : "")}).");
            return true;
        }

        private void Finish()
        {
            var worker = Worker;
            _drinking = false;
            _phaseTime = 0f;
            // The cooldown counts from the end of the drink, not its start.
            _nextDrinkAt = Time.time + PotionConfig.Cooldown;
            // The potion is used up only here, so a cancelled drink keeps it.
            worker.CarriedPotions = Mathf.Max(0, worker.CarriedPotions - 1);
            var vitals = worker.Vitals;
            // The heal percent is clamped to 1–100; the amount Heal returns is the one reported.
            float healed = vitals != null
                ? vitals.Heal(vitals.MaxHp * Mathf.Clamp(PotionConfig.HealPercent, 1f, 100f) / 100f)
                : 0f;
            uint netId = worker.Entity != null ? worker.Entity.NetId : 0;
            // Peers are told only when something was healed and the entity has a netId.
            if (healed > 0f && netId != 0) GnomeNet.SendToModded(new GnomeHealMsg { NetId = netId, Amount = healed });
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(worker.Kind)} bebeu a poção (+{healed:0} de vida; restam {worker.CarriedPotions}).");
        }

        /// <summary>
        /// Does nothing when not drinking. It delays the next plan by 1 s, keeps the potion and
        /// leaves the cooldown untouched.
        /// </summary>
        public void Cancel(string reason)
        {
            if (!_drinking) return;
            _drinking = false;
            _phaseTime = 0f;
            _nextPlan = Time.time + 1f;
            var worker = Worker;
            if (worker != null && worker.Mover != null) worker.Mover.ResetPath();
            if (Plugin.VerboseLog && worker != null)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(worker.Kind)} parou de beber a poção ({reason}); continua com ela.");
        }

        private void LogError(Exception ex)
        {
            // Error logs are limited to one every 10 s of unscaled time.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Gnomes: erro (poção): {ex}");
        }
    }
}
