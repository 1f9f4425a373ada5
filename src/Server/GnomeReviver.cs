/*
 * Runs on the server and lets a standing gnome walk to a knocked-out gnome and stay in range so
 * the game's own revive timer can run. Every enabled reviver registers in a shared static list.
 * That list is used to see which fallen gnomes are already claimed and whether another idle gnome
 * is closer. Tick drives everything: while idle it asks WantsToRevive, whose throttled scan picks
 * a candidate; Begin then starts a path probe, and Continue advances Probe, Walk and Hold, marking
 * this worker as the target's reviver while holding. Every exit goes through Finish or Stop, both
 * ending in Clear, and Stop can also block that target for this reviver for a while.
 */
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Quando outro gnomo cai, o servidor deixa os gnomos ainda inteiros fazerem o revive automático.
    /// O gnomo vai até o caído e segura ali; o tempo total continua sendo o padrão do jogo.
    /// </summary>
    internal class GnomeReviver : MonoBehaviour
    {
        /// <summary>
        /// Shared registry of enabled revivers, filled in OnEnable and emptied in OnDisable;
        /// ClaimedByOther and IsNearestAvailableFor walk it on every check.
        /// </summary>
        public static readonly System.Collections.Generic.List<GnomeReviver> All =
            new System.Collections.Generic.List<GnomeReviver>();

        /// <summary>
        /// Seconds between candidate scans; Clear also uses it to delay the next scan after a run
        /// ends.
        /// </summary>
        private const float EvaluateInterval = 0.5f;
        /// <summary>
        /// Seconds between threat checks, both for the cached self check and for the in-run check
        /// in Continue.
        /// </summary>
        private const float SafetyInterval = 0.4f;
        /// <summary>
        /// Used three ways: as the minimum hold distance, as the margin kept under the revive
        /// maximum, and as the extra range tolerated in Hold before dropping back to Walk.
        /// </summary>
        private const float HoldSlack = 0.6f;
        /// <summary>
        /// Seconds a hold may last beyond the configured revive time before it counts as failed.
        /// </summary>
        private const float HoldExtraSeconds = 6f;

        private enum Phase : byte { None, Probe, Walk, Hold }

        /// <summary>
        /// Time until which this reviver skips a given fallen gnome; written by Stop when the retry
        /// is positive and pruned by CleanupRetry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<GnomeVitals, float> _retryAt =
            new System.Collections.Generic.Dictionary<GnomeVitals, float>();
        /// <summary>
        /// Scratch list reused by CleanupRetry, because the dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private readonly System.Collections.Generic.List<GnomeVitals> _expired =
            new System.Collections.Generic.List<GnomeVitals>();

        private GnomeWorker _worker;
        private Phase _phase;
        private GnomeVitals _target;
        /// <summary>
        /// Result of the last scan, consumed by Begin; _target is the gnome actually being worked
        /// on while busy.
        /// </summary>
        private GnomeVitals _candidate;

        private float _nextEvaluate;
        private float _startedAt;
        private float _holdStartedAt;
        /// <summary>
        /// LastDamagedAt captured at Begin; any newer hit aborts the run.
        /// </summary>
        private float _damageMark;
        private float _nextSafety;
        /// <summary>
        /// Starts far in the past so the first ThreatNearSelf call always refreshes the cache.
        /// </summary>
        private float _selfThreatAt = -100f;
        private bool _selfThreat;

        private float _nextErrorLog;

        /// <summary>
        /// Lazily caches the sibling component; the Unity null comparison also re-fetches it if the
        /// cached one was destroyed.
        /// </summary>
        private GnomeWorker Worker => _worker != null ? _worker : _worker = GetComponent<GnomeWorker>();

        public bool IsBusy => _phase != Phase.None;

        public GnomeVitals Target => _phase != Phase.None ? _target : null;

        private static bool Enabled => CombatConfig.GnomesReviveEachOther;

        private static float SafeRadius =>
            Mathf.Max(0f, CombatConfig.GnomeReviveSafeRadius);

        /// <summary>
        /// Keeps the hold distance in [HoldSlack, max - HoldSlack - 0.2], so hold plus slack stays
        /// 0.2 under the revive limit; with ReviveMaxDistance 3 a configured 2.5 becomes 2.2, and
        /// Hold tolerates up to 2.8.
        /// </summary>
        private static float HoldDistance
        {
            get
            {
                float max = Mathf.Max(1f, CombatConfig.ReviveMaxDistance);
                return Mathf.Clamp(CombatConfig.GnomeReviveHoldDistance,
                    HoldSlack, Mathf.Max(HoldSlack, max - HoldSlack - 0.2f));
            }
        }

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
            // Staggers the first scan by the registry size mod 3: offsets of 0.25, about 0.33 or
            // about 0.42 s, so revivers enabled together do not all scan on the same frame.
            _nextEvaluate = Time.time
                + EvaluateInterval * (0.5f + 0.5f * (All.Count % 3) / 3f);
        }

        private void OnDisable()
        {
            All.Remove(this);
            // Releases the claim on the target so the fallen gnome is not left pointing at a
            // disabled reviver.
            if (_target != null && Worker != null) _target.SetGnomeReviver(Worker, false);
            _phase = Phase.None;
            _target = null;
            _candidate = null;
        }

        /// <summary>
        /// true = o reviver venceu o round e a máquina de estados não deve tocar a IA normal.
        /// </summary>
        public bool Tick(float dt)
        {
            // Off the server nothing happens, and false lets the normal AI run.
            if (!Mirror.NetworkServer.active) return false;

            try
            {
                // WantsToRevive leaves a validated _candidate; Begin consumes it, and Continue
                // runs in the same tick.
                if (_phase == Phase.None)
                {
                    if (!WantsToRevive()) return false;
                    Begin(_candidate);
                }
                return Continue(dt);
            }
            catch (System.Exception ex)
            {
                // Logging is throttled; the stop applies the normal retry delay, and returning
                // false hands control back to the AI.
                LogError("reviver outro gnomo", ex);
                Stop("erro", RetrySeconds);
                return false;
            }
        }

        public bool WantsToRevive()
        {
            // A busy reviver always reports wanting to revive, so callers keep routing ticks here
            // until it stops.
            if (_phase != Phase.None) return true;
            if (!Mirror.NetworkServer.active || !Enabled)
            {
                _candidate = null;
                return false;
            }

            // The full scan runs at most every EvaluateInterval; between scans only the cached
            // candidate is rechecked below.
            if (Time.time >= _nextEvaluate)
            {
                _nextEvaluate = Time.time + EvaluateInterval;
                Evaluate();
            }

            // Entre uma varredura e outra o candidato ou eu mesmo podemos ter mudado.
            if (_candidate != null && (!IsFallen(_candidate) || ClaimedByOther(_candidate) || !IsAvailable()))
                _candidate = null;
            return _candidate != null;
        }

        /// <summary>
        /// Stops without a retry timer, so the same target can be picked again on the next scan.
        /// </summary>
        public void Cancel(string reason)
        {
            Stop(reason, 0f);
        }

        // ------------------------------------------------------------------
        // critérios: agir só quando eu mesmo sei que estou seguro
        // ------------------------------------------------------------------
        private bool IsAvailable()
        {
            // Availability requires an unlocked, enabled worker that is not idle-stated or knocked
            // out, has live, awake vitals, and has no potion or chest task.
            var me = Worker;
            if (me == null || !me.isActiveAndEnabled || !me.Unlocked || me.State == Gnomes.Net.GnomeState.None
                || me.State == Gnomes.Net.GnomeState.KnockedOut)
                return false;

            var v = me.Vitals;
            if (v == null || v.IsKnockedOut || v.Hp <= 0f || !v.IsAwake) return false;

            if (me.Potion != null && me.Potion.IsBusy) return false;
            if (me is ChestRunnerBrain chest && chest.IsCarrying) return false;

            float cool = Mathf.Max(0f, CombatConfig.GnomeReviveHitCooldownSeconds);
            // Being hit within the cooldown blocks starting; for example, with a 3 s cooldown, a
            // hit 2 s ago still blocks.
            if (Time.time - v.LastDamagedAt < cool) return false;

            // Checked last because it is the most expensive test, even though its result is
            // cached.
            if (ThreatNearSelf()) return false;
            return true;
        }

        private bool ThreatNearSelf()
        {
            // The result is cached for SafetyInterval; Continue runs its own uncached checks
            // during a run.
            if (Time.time - _selfThreatAt >= SafetyInterval)
            {
                _selfThreatAt = Time.time;
                _selfThreat = GnomeCombat.AnyThreatNear(transform.position, SafeRadius, transform);
            }
            return _selfThreat;
        }

        /// <summary>
        /// A valid target is enabled, knocked out, belongs to an unlocked worker, and is never this
        /// reviver's own worker.
        /// </summary>
        private bool IsFallen(GnomeVitals v) =>
            v != null && v.isActiveAndEnabled
            && v.IsKnockedOut
            && v.Worker != null
            && v.Worker.Unlocked
            && v.Worker != Worker;

        /// <summary>
        /// A fallen gnome counts as claimed if any other busy reviver has it as its target,
        /// whatever that reviver's phase.
        /// </summary>
        private bool ClaimedByOther(GnomeVitals fallen)
        {
            foreach (var other in All)
            {
                if (other == null || other == this) continue;
                if (other._phase != Phase.None && other._target == fallen) return true;
            }
            return false;
        }

        /// <summary>
        /// Expired entries stay in the dictionary until CleanupRetry removes them, so the time
        /// comparison is what decides.
        /// </summary>
        private bool WaitingRetry(GnomeVitals fallen) =>
            _retryAt.TryGetValue(fallen, out float t) && Time.time < t;

        private void Evaluate()
        {
            _candidate = null;
            // With fewer than two vitals there cannot be both a reviver and a fallen gnome.
            if (GnomeVitals.All.Count < 2) return;
            // O vasculho é barato, mas vale perguntar antes se há alguém caído.
            if (!AnyFallen()) return;
            if (!IsAvailable()) return;
            CleanupRetry();

            Vector3 me = transform.position;
            // A radius of zero or less means no distance limit.
            float searchRadius = Mathf.Max(0f, CombatConfig.GnomeReviveSearchRadius);
            GnomeVitals best = null;
            float bestSqr = float.MaxValue;

            foreach (var v in GnomeVitals.All)
            {
                if (!IsFallen(v) || WaitingRetry(v) || ClaimedByOther(v)) continue;

                float d = (v.transform.position - me).sqrMagnitude;
                if (searchRadius > 0f && d > searchRadius * searchRadius) continue;
                // Only strictly closer targets are considered, and this check runs before the
                // costlier tests below.
                if (d >= bestSqr) continue;

                // This is what keeps several idle gnomes from all choosing the same body.
                if (!IsNearestAvailableFor(v, d)) continue;
                // A fallen gnome with a threat near it is skipped, using the same safe radius as
                // the reviver's own check.
                if (GnomeCombat.AnyThreatNear(v.transform.position, SafeRadius, v.transform)) continue;

                best = v;
                bestSqr = d;
            }

            _candidate = best;
        }

        private static bool AnyFallen()
        {
            foreach (var v in GnomeVitals.All)
                if (v != null && v.IsKnockedOut) return true;
            return false;
        }

        /// <summary>
        /// Entre os gnomos que hoje poderiam ir, o mais perto precisa ser eu.
        /// Gnomos que ainda esperam para tentar de novo esse corpo não contam.
        /// </summary>
        private bool IsNearestAvailableFor(GnomeVitals fallen, float mySqr)
        {
            foreach (var other in All)
            {
                if (other == null || other == this) continue;
                if (other._phase != Phase.None) continue;
                var w = other.Worker;
                if (w == null) continue;
                var v = w.Vitals;
                if (v == null || v == fallen) continue;

                float theirSqr = (fallen.transform.position - other.transform.position).sqrMagnitude;
                if (theirSqr + 0.25f >= mySqr) continue;
                if (other.WaitingRetry(fallen)) continue;
                if (other.IsAvailable()) return false;
            }
            return true;
        }

        private void CleanupRetry()
        {
            if (_retryAt.Count == 0) return;
            _expired.Clear();
            foreach (var kv in _retryAt)
                if (kv.Key == null || Time.time >= kv.Value) _expired.Add(kv.Key);
            foreach (var v in _expired) _retryAt.Remove(v);
        }

        /// <summary>
        /// Floors keep the configured times from dropping below 0.5 s, 1 s and 5 s respectively.
        /// </summary>
        private static float RetrySeconds =>
            Mathf.Max(0.5f, CombatConfig.GnomeReviveRetrySeconds);

        private static float UnreachableRetrySeconds =>
            Mathf.Max(1f, CombatConfig.GnomeReviveUnreachableRetrySeconds);

        private static float TimeoutSeconds =>
            Mathf.Max(5f, CombatConfig.GnomeReviveTimeoutSeconds);

        // ------------------------------------------------------------------
        // execução
        // ------------------------------------------------------------------
        private void Begin(GnomeVitals fallen)
        {
            // Precondition: fallen is the non-null candidate from WantsToRevive.
            var me = Worker;
            _candidate = null;
            me.BeginRevive();

            _target = fallen;
            _phase = Phase.Probe;
            _startedAt = Time.time;
            // Without vitals the mark falls back to -100; Continue stops on missing vitals anyway.
            _damageMark = me.Vitals != null ? me.Vitals.LastDamagedAt : -100f;
            _nextSafety = Time.time + SafetyInterval;

            var mover = me.Mover;
            // Any earlier probe and path are discarded so the new probe's result refers to this
            // target alone.
            mover.CancelProbe();
            mover.ResetPath();
            mover.BeginProbe(fallen.transform.position);

            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {Gnomes.Net.GnomeNet.KindName(me.Kind)} vai reviver "
                                   + $"{NameOf(fallen, true)} "
                                   + $"(a {Vector3.Distance(transform.position, fallen.transform.position):0} m).");
        }

        /// <summary>
        /// Checks run in a fixed order before the phase logic: target gone, self down, hit taken,
        /// carrying a chest, then the throttled threat check.
        /// </summary>
        private bool Continue(float dt)
        {
            var me = Worker;
            var fallen = _target;

            // A target that is no longer knocked out ends the run through Finish, with no retry
            // timer.
            if (fallen == null || !fallen.isActiveAndEnabled || !fallen.IsKnockedOut)
            {
                Finish(fallen);
                return false;
            }

            if (me.Vitals == null || me.Vitals.IsKnockedOut)
            {
                // Falling is not given a retry timer, because the reviver is knocked out itself.
                Stop("caiu", 0f);
                return false;
            }
            if (me.Vitals.LastDamagedAt > _damageMark)
            {
                Stop("levou dano", RetrySeconds);
                return false;
            }
            if (me is ChestRunnerBrain chest && chest.IsCarrying)
            {
                Stop("carregando um baú", RetrySeconds);
                return false;
            }

            if (Time.time >= _nextSafety)
            {
                _nextSafety = Time.time + SafetyInterval;
                float safe = SafeRadius;
                if (GnomeCombat.AnyThreatNear(transform.position, safe, transform)
                    || GnomeCombat.AnyThreatNear(fallen.transform.position, safe, fallen.transform))
                {
                    Stop("monstro perto", RetrySeconds);
                    return false;
                }
            }

            var mover = me.Mover;
            var target = fallen.transform.position;
            float distance = HoldDistance;

            switch (_phase)
            {
                case Phase.Probe:
                {
                    // _startedAt is set only in Begin, so Probe and Walk share one timeout
                    // measured from the start.
                    if (Time.time - _startedAt > TimeoutSeconds)
                    {
                        Stop("demorou demais conferindo o caminho", UnreachableRetrySeconds);
                        return false;
                    }
                    mover.FaceTowards(target);

                    // If the gnome is already in range, it holds without waiting for the probe.
                    bool ready = !mover.Hopping && CanHoldFrom(transform.position, target, distance);
                    if (ready)
                    {
                        mover.CancelProbe();
                        StartHold(fallen);
                        return true;
                    }

                    if (mover.Probe == GnomeMover.ProbeState.Running) return true;

                    bool reachable = mover.Probe == GnomeMover.ProbeState.Reachable;
                    // Failure info must be read before CancelProbe, which ends the probe.
                    string info = reachable ? null : mover.LastProbeInfo;
                    mover.CancelProbe();

                    if (!reachable)
                    {
                        Stop(string.IsNullOrEmpty(info) ? "sem caminho" : $"sem caminho: {info}",
                             UnreachableRetrySeconds);
                        return false;
                    }
                    _phase = Phase.Walk;
                    mover.ResetPath();
                    return true;
                }

                case Phase.Walk:
                {
                    if (Time.time - _startedAt > TimeoutSeconds)
                    {
                        Stop("demorou demais para chegar", UnreachableRetrySeconds);
                        return false;
                    }

                    if (!mover.Hopping && CanHoldFrom(transform.position, target, distance))
                    {
                        StartHold(fallen);
                        return true;
                    }

                    // The mover stops at 0.6 of the hold distance, so arrival lands well inside
                    // range; with a hold distance of 2, it stops at 1.2.
                    if (mover.MoveTo(target, distance * 0.6f, dt, false) && !mover.Hopping)
                    {
                        if (CanHoldFrom(transform.position, target, distance)) { StartHold(fallen); return true; }
                        // Arriving without a hold, for example because of a height gap over 1.5 or
                        // a blocked line, counts as unreachable.
                        Stop("chegou, mas não alcança", UnreachableRetrySeconds);
                        return false;
                    }

                    if (mover.GaveUp || mover.CavePathFailedFor(target))
                    {
                        Stop("travou no caminho", UnreachableRetrySeconds);
                        return false;
                    }
                    return true;
                }

                case Phase.Hold:
                {
                    // A margem impede vaivém na borda da distância de revive.
                    if (!CanHoldFrom(transform.position, target, distance + HoldSlack))
                    {
                        fallen.SetGnomeReviver(me, false);
                        _phase = Phase.Walk;
                        mover.ResetPath();
                        return true;
                    }

                    // The hold may last ReviveSeconds (floored at 0.1) plus 6 s; with 5 s, it
                    // gives up after 11 s.
                    float max = Mathf.Max(0.1f, CombatConfig.ReviveSeconds) + HoldExtraSeconds;
                    if (Time.time - _holdStartedAt > max)
                    {
                        Stop("segurou e não reviveu", UnreachableRetrySeconds);
                        return false;
                    }

                    mover.FaceTowards(target);
                    // The claim is reasserted every tick while holding.
                    fallen.SetGnomeReviver(me, true);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Holding requires a horizontal distance within range, a vertical gap of 1.5 or less, and
        /// a clear line in both directions. That line runs from 0.7 above the reviver to 0.4 above
        /// the fallen gnome and ignores the reviver's own transform.
        /// </summary>
        private bool CanHoldFrom(Vector3 pos, Vector3 fallen, float distance)
        {
            var diff = fallen - pos;
            float dy = Mathf.Abs(diff.y);
            diff.y = 0f;
            if (diff.sqrMagnitude > distance * distance || dy > 1.5f) return false;
            return PhysicsUtil.IsClearBothWays(pos + Vector3.up * 0.7f,
                                               fallen + Vector3.up * 0.4f, transform);
        }

        private void StartHold(GnomeVitals fallen)
        {
            var me = Worker;
            _phase = Phase.Hold;
            _holdStartedAt = Time.time;
            me.Mover.ResetPath();
            me.Mover.FaceTowards(fallen.transform.position);
            fallen.SetGnomeReviver(me, true);

            // The announcement timestamp lives on the fallen gnome, so at most one notice every 20
            // s goes out per body, whichever reviver starts; it carries Portuguese and English
            // text.
            if (Time.time - fallen.GnomeReviveNoticeAt > 20f)
            {
                fallen.GnomeReviveNoticeAt = Time.time;
                Gnomes.Net.GnomeNet.NotifyAll(
                    $"{Gnomes.Net.GnomeNet.KindName(me.Kind)} está revivendo {NameOf(fallen, true)}.",
                    $"{Gnomes.Net.GnomeNet.KindName(me.Kind)} is reviving {NameOf(fallen, false)}.");
            }

            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {Gnomes.Net.GnomeNet.KindName(me.Kind)} segurando o reviver "
                                   + $"em {NameOf(fallen, true)} "
                                   + $"({Mathf.RoundToInt(fallen.ReviveProgress * 100f)}%, "
                                   + $"{(Time.time - _startedAt):0.0} s depois de sair).");
        }

        private void Finish(GnomeVitals fallen)
        {
            var me = Worker;
            if (Plugin.VerboseLog && me != null)
            {
                // The reason is "gone" unless the target still exists and is awake; it is then
                // "revived" if this reviver was holding, otherwise "another revived first".
                string why = !(fallen != null && fallen.isActiveAndEnabled && !fallen.IsKnockedOut)
                    ? "o gnomo caído sumiu"
                    : _phase == Phase.Hold ? "reviveu" : "outro reviveu antes";
                Plugin.Log.LogInfo($"Gnomes: {Gnomes.Net.GnomeNet.KindName(me.Kind)} "
                                   + $"terminou de reviver {NameOf(fallen, true)} ({why}).");
            }
            Clear();
        }

        private void Stop(string reason, float retrySeconds)
        {
            // When idle there is no target to release, so only the cached candidate is dropped;
            // this covers Cancel and exceptions thrown before Begin.
            if (_phase == Phase.None) { _candidate = null; return; }

            var me = Worker;
            var fallen = _target;
            // A zero retry leaves the target immediately eligible again.
            if (fallen != null && retrySeconds > 0f)
                _retryAt[fallen] = Time.time + retrySeconds;

            if (Plugin.VerboseLog && me != null)
                Plugin.Log.LogInfo($"Gnomes: {Gnomes.Net.GnomeNet.KindName(me.Kind)} parou de reviver "
                                   + $"{NameOf(fallen, true)} ({reason})"
                                   + (retrySeconds > 0f ? $"; tenta de novo em {retrySeconds:0} s." : "."));
            Clear();
        }

        private void Clear()
        {
            var me = Worker;
            // The claim is released before the state is reset, while _target is still known.
            if (_target != null && me != null) _target.SetGnomeReviver(me, false);
            if (me != null && me.Mover != null)
            {
                // Only Probe can still have a probe running; Walk and Hold have already cancelled
                // it.
                if (_phase == Phase.Probe) me.Mover.CancelProbe();
                me.Mover.ResetPath();
            }
            _phase = Phase.None;
            _target = null;
            _candidate = null;
            // Delays the next scan so a stopped reviver does not re-pick on the very next tick.
            _nextEvaluate = Time.time + EvaluateInterval;
        }

        private static string NameOf(GnomeVitals v, bool pt)
        {
            // Falls back to a generic name in the requested language when the worker is unknown.
            if (v == null || v.Worker == null) return pt ? "um gnomo" : "a gnome";
            return Gnomes.Net.GnomeNet.KindName(v.Worker.Kind);
        }

        private void LogError(string what, System.Exception ex)
        {
            // Unscaled time keeps the 10 s throttle working even when the game's time scale is
            // zero.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Gnomes: erro ({what}): {ex}");
        }
    }
}
