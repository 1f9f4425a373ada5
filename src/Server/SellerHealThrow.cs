/*
 * Runs a server-only, timer-driven throw cycle for one gnome. Tick scans for hurt allies at most
 * every ScanInterval and picks the most urgent one through FindAlly and Consider, then starts a
 * windup. Later Ticks route to ContinueWindup, which re-checks the gnome, the ally, the potion
 * count and nearby threats, then either cancels or calls Release once _releaseAt passes. Release
 * takes a potion, queues a Flight and starts the cooldown. Update, separately from Tick, lands due
 * flights through Land. Windup, cancel, release and gnome heals are mirrored to clients with
 * messages keyed by net id.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.Server;

/// <summary>
/// Throwable healing potions. A gnome carrying potions throws one at a player
/// or gnome that is at or below <c>AllyHealThresholdPercent</c> health and
/// within <c>ThrowRange</c>. After a short windup the potion flies to the
/// target and heals <c>AllyHealPercent</c> of its max health when it lands.
/// A clear line of sight between hand and target is required and, when
/// <c>OutOfCombatOnly</c> is set, no monster may be within
/// <c>ThrowSafeRadius</c> of either of them and the gnome must not be
/// engaged.
///
/// The gnome's own low health (<c>HealThresholdPercent</c>) and its own
/// potion/revive actions take priority over throwing. A throw already in
/// flight keeps going, so the ally still gets the heal.
///
/// One throw at a time per gnome, with a <c>ThrowCooldownSeconds</c> pause
/// after each.
/// </summary>
internal class SellerHealThrow : MonoBehaviour
{
    /// <summary>
    /// Potions released but not yet landed. Several can be pending at once, because the cooldown
    /// (at least 0.5 s) can be shorter than the travel time (up to 3 s). InFlight reads this list
    /// so that no second potion is aimed at an ally who already has one coming.
    /// </summary>
    private readonly List<Flight> _flights = new List<Flight>();

    /// <summary>
    /// Seconds between ally scans while idle, and between threat checks during a windup.
    /// </summary>
    private const float ScanInterval = 0.35f;
    /// <summary>
    /// Vertical offsets added to transform positions: aiming points at chest height for players and
    /// gnomes, and a negative one that puts the heal particle below the player's pivot.
    /// </summary>
    private const float PlayerChestOffset = 0.2f;
    private const float GnomeChestOffset = 0.55f;
    private const float PlayerFeetOffset = -0.8f;
    /// <summary>
    /// Effect id passed to the game's particle RPC in PlayGameHealParticle.
    /// </summary>
    private const string GameHealFxId = "MAGICAL_HEAL_FEEDBACK";

    private GnomeWorker _worker;
    private bool _winding;
    private AllyRef _windupAlly;
    /// <summary>
    /// _releaseAt ends the windup, _nextScan throttles idle scans, _nextThrowAt holds the cooldown,
    /// _nextSafety throttles threat checks during a windup, and _nextErrorLog limits error logs to
    /// one per 10 s of unscaled time.
    /// </summary>
    private float _releaseAt, _nextScan, _nextThrowAt, _nextSafety, _nextErrorLog;

    private GnomeWorker Worker
    {
        // Unity's overloaded != makes a destroyed component compare as null, so it is fetched
        // again.
        get { return _worker != null ? _worker : (_worker = GetComponent<GnomeWorker>()); }
    }

    public bool IsWindingUp
    {
        get { return _winding; }
    }

    private static bool Enabled { get { return PotionConfig.AllyHealEnabled; } }
    private static bool CombatBlocks { get { return PotionConfig.OutOfCombatOnly; } }
    /// <summary>
    /// Never below 1 m, so a zero or negative config value still leaves a usable range.
    /// </summary>
    private static float Range { get { return Mathf.Max(1f, PotionConfig.ThrowRange); } }
    private static float SafeRadius { get { return Mathf.Max(0f, PotionConfig.ThrowSafeRadius); } }
    private static float Threshold
    {
        // Percent clamped to 1–99 and turned into a fraction. For example, 40 becomes 0.4, and an
        // ally at exactly 0.4 of max health still qualifies.
        get { return Mathf.Clamp(PotionConfig.AllyHealThresholdPercent, 1f, 99f) / 100f; }
    }

    /// <summary>
    /// Fraction of the struck target's max health the landed thrown potion
    /// heals, for players and gnomes alike.
    /// </summary>
    private static float HealFraction
    {
        // A configured 150 clamps to 1.0, a heal of the full max health; 0 clamps to 0.01.
        get { return Mathf.Clamp(PotionConfig.AllyHealPercent, 1f, 100f) / 100f; }
    }

    /// <summary>Server-side tick. Returns true while the gnome is winding up a
    /// throw and must hold still until it releases.</summary>
    public bool Tick(float dt, bool engaged)
    {
        // Clients never run the throw logic, and returning false leaves them free to move.
        if (!NetworkServer.active) return false;
        try
        {
            // A windup in progress skips the scan throttle and the cooldown, so it is re-checked
            // on every tick.
            if (_winding)
            {
                return ContinueWindup(engaged);
            }

            if (!Enabled || Time.time < _nextScan || Time.time < _nextThrowAt) return false;
            // The timer is reset before the checks below, so a scan that finds nothing also waits
            // a full ScanInterval.
            _nextScan = Time.time + ScanInterval;

            GnomeWorker w = Worker;
            if (w == null || w.CarriedPotions <= 0 || !CanAct(w)) return false;
            if (CombatBlocks && engaged) return false;
            // Own low health wins: the gnome keeps the potion rather than throwing it.
            if (SelfNeedsPotion(w)) return false;
            AllyRef ally;
            if (!FindAlly(w, out ally)) return false;
            BeginWindup(w, ally);
            // True tells the caller to hold the gnome still from the very first windup tick.
            return true;
        }
        catch (Exception e)
        {
            LogError("jogar poção", e);
            // An exception during a windup cancels it so the gnome is not left frozen. Cancel does
            // nothing when no windup was active.
            Cancel("erro");
            return false;
        }
    }

    /// <summary>Aborts a windup in progress; the gnome keeps the potion.</summary>
    public void Cancel(string reason)
    {
        if (!_winding) return;
        _winding = false;
        // A missing entity yields id 0, and then no cancel message is sent.
        uint id = Worker != null && Worker.Entity != null ? Worker.Entity.NetId : 0u;
        if (id != 0u)
        {
            GnomeNet.SendToModded(new GnomeThrowPotionMsg {
                NetId = id, Phase = PotionThrowPhase.Cancel, TargetNetId = _windupAlly.NetId
            });
        }
        if (Plugin.VerboseLog && Worker != null)
        {
            Plugin.Log.LogInfo("Gnomes: " + GnomeNet.KindName(Worker.Kind) +
                               " desistiu de jogar a poção (" + reason + "); continua com ela.");
        }
        _windupAlly = default(AllyRef);
        // After a cancel, the next scan waits a full second rather than ScanInterval.
        _nextScan = Time.time + 1f;
    }

    // ---- Gating ------------------------------------------------------------

    private static bool CanAct(GnomeWorker w)
    {
        // Any unlocked, inactive or knocked-out state, zero health, sleep, or a busy drink or
        // revive blocks a new throw.
        if (w == null || !w.Unlocked || w.State == GnomeState.None ||
            w.State == GnomeState.KnockedOut) return false;
        GnomeVitals v = w.Vitals;
        if (v == null || v.IsKnockedOut || v.Hp <= 0f || !v.IsAwake) return false;
        if (w.Potion != null && w.Potion.IsBusy) return false;
        if (w.Reviver != null && w.Reviver.IsBusy) return false;
        return true;
    }

    private static bool SelfNeedsPotion(GnomeWorker w)
    {
        GnomeVitals v = w.Vitals;
        float thr = Mathf.Clamp(PotionConfig.HealThresholdPercent, 1f, 99f);
        // Uses the gnome's own HealThresholdPercent. With 30 and MaxHp 200, any Hp of 60 or less
        // blocks throwing. A MaxHp of 1 or less never counts as needing a potion.
        return v != null && v.MaxHp > 1f && v.Hp <= v.MaxHp * thr / 100f;
    }

    private Vector3 HandPoint
    {
        // Throw origin about 0.9 m above the gnome's pivot. Range checks, line of sight and travel
        // time all measure from here.
        get { return transform.position + Vector3.up * 0.9f; }
    }

    /// <summary>Most urgent (lowest health fraction) valid ally within
    /// <c>ThrowRange</c> of the gnome's hand; near-ties go to the nearer
    /// one.</summary>
    private bool FindAlly(GnomeWorker w, out AllyRef best)
    {
        best = default(AllyRef);
        float thr = Threshold;
        // Starting at MaxValue lets the first valid in-range candidate pass the urgency test.
        float bestPct = float.MaxValue;
        float bestSqr = float.MaxValue;

        // Players are visited before gnomes. On equal urgency and equal distance the earlier
        // candidate stays, so a player keeps an exact tie.
        foreach (FirstPersonController p in FirstPersonController.LocalPlayers)
        {
            float pct;
            if (!PlayerHurt(p, thr, out pct)) continue;
            Vector3 point = p.transform.position + Vector3.up * PlayerChestOffset;
            Consider(new AllyRef { Player = p, NetId = p.netId }, point, pct, ref best, ref bestPct, ref bestSqr);
        }

        foreach (GnomeVitals g in GnomeVitals.All)
        {
            // The throwing gnome never targets itself.
            if (g == null || g == w.Vitals) continue;
            float pct;
            if (!GnomeHurt(g, thr, out pct)) continue;
            Vector3 point = g.transform.position + Vector3.up * GnomeChestOffset;
            // A gnome without a NetworkIdentity gets NetId 0. It can still be chosen, but messages
            // then carry target 0.
            Consider(new AllyRef
            {
                Gnome = g,
                NetId = g.NetworkIdentity != null ? g.NetworkIdentity.netId : 0u
            }, point, pct, ref best, ref bestPct, ref bestSqr);
        }

        return best.IsSet;
    }

    /// <summary>Keeps the candidate if it is in range, not already targeted
    /// by a potion in flight, and more urgent than the best so far (lower
    /// fraction; within 0.001 the nearer one wins). Line of sight and, when
    /// combat blocks throwing, the monster check run only after that.
    /// </summary>
    private void Consider(AllyRef ally, Vector3 point, float pct,
                          ref AllyRef best, ref float bestPct, ref float bestSqr)
    {
        Vector3 hand = HandPoint;
        float range = Range;
        float sqr = (point - hand).sqrMagnitude;
        // Compares squared distances, so no square root is needed.
        if (sqr > range * range) return;
        if (InFlight(ally)) return;
        // Urgency test with a 0.001 band. If the best so far is 0.30, a candidate at 0.302 is
        // dropped here, while one at 0.3005 goes on to the distance tie-break below.
        if (pct > bestPct + 0.001f) return;
        if (Mathf.Abs(pct - bestPct) <= 0.001f && sqr >= bestSqr) return;
        if (!PhysicsUtil.IsClearBothWays(hand, point, transform)) return;
        if (CombatBlocks)
        {
            // Both the target point and the gnome's own position must be clear of threats within
            // SafeRadius.
            if (GnomeCombat.AnyThreatNear(point, SafeRadius, null) ||
                GnomeCombat.AnyThreatNear(transform.position, SafeRadius, transform)) return;
        }
        best = ally;
        bestPct = pct;
        bestSqr = sqr;
    }

    private static bool PlayerHurt(FirstPersonController p, float threshold, out float pct)
    {
        pct = 1f;
        if (p == null || !p.isActiveAndEnabled || !p.IsAvailable ||
            p.PlayerStats == null || p.PlayerStats.isDead) return false;
        PlayerStats s = p.PlayerStats;
        float max = s.NetworksyncMaxHealth;
        // A max health of 1 or less is treated as invalid, and the player is skipped.
        if (max <= 1f) return false;
        pct = s.GetCurrentHealth() / max;
        // pct > 0 also excludes a player at zero health who is not flagged dead.
        return pct <= threshold && pct > 0f;
    }

    private static bool GnomeHurt(GnomeVitals g, float threshold, out float pct)
    {
        pct = 1f;
        if (!g.isActiveAndEnabled || !g.IsAwake || g.IsKnockedOut ||
            g.MaxHp <= 1f || g.Hp <= 0f) return false;
        GnomeWorker gw = g.Worker;
        // A gnome already drinking its own potion is skipped.
        if (gw != null && gw.State == GnomeState.DrinkingPotion) return false;
        pct = g.Hp / g.MaxHp;
        // No lower bound is needed, since Hp <= 0 was rejected above.
        return pct <= threshold;
    }

    /// <summary>Whether a potion already in flight targets this ally.</summary>
    private bool InFlight(AllyRef ally)
    {
        foreach (Flight f in _flights)
        {
            if (Same(f.Ally, ally)) return true;
        }
        return false;
    }

    private static bool Same(AllyRef a, AllyRef b)
    {
        // Compares the referenced component, not NetId, so two gnomes that both have NetId 0 still
        // count as distinct.
        return (a.Player != null && a.Player == b.Player) || (a.Gnome != null && a.Gnome == b.Gnome);
    }

    /// <summary>
    /// Checks only presence and state, not health. An ally healed above the threshold during the
    /// windup or flight is still thrown at and healed.
    /// </summary>
    private static bool AllyValid(AllyRef ally, out Vector3 point)
    {
        point = default(Vector3);
        if (ally.Player != null)
        {
            FirstPersonController p = ally.Player;
            if (!p.isActiveAndEnabled || !p.IsAvailable ||
                p.PlayerStats == null || p.PlayerStats.isDead) return false;
            point = p.transform.position + Vector3.up * PlayerChestOffset;
            return true;
        }
        if (ally.Gnome != null)
        {
            GnomeVitals g = ally.Gnome;
            if (!g.isActiveAndEnabled || g.IsKnockedOut || !g.IsAwake) return false;
            point = g.transform.position + Vector3.up * GnomeChestOffset;
            return true;
        }
        return false;
    }

    // ---- Windup / release (server side) ------------------------------------

    private void BeginWindup(GnomeWorker w, AllyRef ally)
    {
        Vector3 point;
        // Returns without starting a windup if the target stopped being valid since the scan.
        if (!AllyValid(ally, out point)) return;

        _winding = true;
        _windupAlly = ally;
        // Windup is clamped to 0.1–2 s, so a configured 5 becomes 2.
        float windup = Mathf.Clamp(PotionConfig.ThrowWindupSeconds, 0.1f, 2f);
        _releaseAt = Time.time + windup;
        // The first threat re-check happens one ScanInterval into the windup.
        _nextSafety = Time.time + ScanInterval;
        w.Mover.FaceTowards(point);

        uint netId = w.Entity != null ? w.Entity.NetId : 0u;
        if (netId != 0u)
        {
            GnomeNet.SendToModded(new GnomeThrowPotionMsg {
                NetId = netId, Phase = PotionThrowPhase.Windup,
                TargetNetId = ally.NetId, TargetPos = point, Windup = windup
            });
        }
        if (Plugin.VerboseLog)
        {
            Plugin.Log.LogInfo("Gnomes: " + GnomeNet.KindName(w.Kind) + " vai jogar uma poção em " +
                AllyName(ally) + " " + string.Format("(a {0:0.0} m; leva {1}).",
                Vector3.Distance(transform.position, point), w.CarriedPotions));
        }
    }

    private bool ContinueWindup(bool engaged)
    {
        GnomeWorker w = Worker;
        // Narrower than CanAct: it does not look at State, Hp or IsAwake, so only these conditions
        // interrupt a windup already started.
        if (!CanActWhileWinding(w))
        {
            Cancel("ocupado");
            return false;
        }

        Vector3 point;
        if (!AllyValid(_windupAlly, out point))
        {
            Cancel("o aliado sumiu");
            return false;
        }
        if (w.CarriedPotions <= 0)
        {
            Cancel("sem poção");
            return false;
        }
        if (CombatBlocks)
        {
            if (engaged)
            {
                Cancel("combate");
                return false;
            }
            // Threat queries are throttled to once per ScanInterval; engagement is checked every
            // tick.
            if (Time.time >= _nextSafety)
            {
                _nextSafety = Time.time + ScanInterval;
                if (GnomeCombat.AnyThreatNear(point, SafeRadius, null) ||
                    GnomeCombat.AnyThreatNear(transform.position, SafeRadius, transform))
                {
                    Cancel("monstro perto");
                    return false;
                }
            }
        }
        // Keeps turning toward the ally while it moves.
        w.Mover.FaceTowards(point);

        // Still winding up, so the caller keeps the gnome in place.
        if (Time.time < _releaseAt) return true;
        Release(w, point);
        // False on the release tick frees the gnome at once.
        return false;
    }

    /// <summary>Whether the gnome may keep winding up: unlocked, not knocked
    /// out, and not busy drinking or reviving.</summary>
    private static bool CanActWhileWinding(GnomeWorker w)
    {
        if (w == null || !w.Unlocked || w.Vitals == null || w.Vitals.IsKnockedOut) return false;
        if (w.Potion != null && w.Potion.IsBusy) return false;
        if (w.Reviver != null && w.Reviver.IsBusy) return false;
        return true;
    }

    private void Release(GnomeWorker w, Vector3 point)
    {
        AllyRef ally = _windupAlly;
        // Windup state is cleared first, so the next Tick takes the normal scan path, which the
        // cooldown below then delays.
        _winding = false;
        _windupAlly = default(AllyRef);

        // One potion is consumed at release. The Max keeps the count from going negative.
        w.CarriedPotions = Mathf.Max(0, w.CarriedPotions - 1);
        float speed = Mathf.Max(1f, PotionConfig.ThrowSpeed);
        float dist = Vector3.Distance(HandPoint, point);
        // Travel time is distance over speed, clamped to 0.15–3 s. For example, 12 m at speed 8
        // gives 1.5 s, while 0.5 m at speed 20 gives 0.025 s and becomes 0.15 s.
        float travel = Mathf.Clamp(dist / speed, 0.15f, 3f);

        // The heal amount is fixed at release time.
        _flights.Add(new Flight { Ally = ally, LandAt = Time.time + travel, HealFraction = HealFraction });

        // The cooldown is at least 0.5 s and counts from release, not from landing.
        float cooldown = Mathf.Max(0.5f, PotionConfig.ThrowCooldownSeconds);
        _nextThrowAt = Time.time + cooldown;

        uint netId = w.Entity != null ? w.Entity.NetId : 0u;
        if (netId != 0u)
        {
            GnomeNet.SendToModded(new GnomeThrowPotionMsg {
                NetId = netId, Phase = PotionThrowPhase.Release,
                TargetNetId = ally.NetId, TargetPos = point, Travel = travel
            });
        }
        if (Plugin.VerboseLog)
        {
            Plugin.Log.LogInfo(string.Format("Gnomes: {0} jogou uma poção em {1} " +
                "(chega em {2:0.00} s; restam {3}).",
                GnomeNet.KindName(w.Kind), AllyName(ally), travel, w.CarriedPotions));
        }
    }

    // ---- Landing -----------------------------------------------------------

    private void Update()
    {
        // Quick exit on clients and when nothing is in the air.
        if (_flights.Count == 0 || !NetworkServer.active) return;
        try
        {
            float now = Time.time;
            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                Flight f = _flights[i];
                if (now < f.LandAt) continue;
                // Removed before landing, so each flight lands at most once.
                _flights.RemoveAt(i);
                Land(f);
            }
        }
        catch (Exception e)
        {
            // Any failure drops every pending flight, including ones not yet due, so a bad entry
            // cannot throw again every frame.
            _flights.Clear();
            LogError("cura da poção jogada", e);
        }
    }

    private void Land(Flight f)
    {
        string who = AllyName(f.Ally);
        Vector3 point;
        // The target is re-validated on arrival. A dead, downed or departed ally gets nothing, and
        // the potion is still spent.
        if (!AllyValid(f.Ally, out point))
        {
            if (Plugin.VerboseLog)
            {
                Plugin.Log.LogInfo("Gnomes: a poção jogada não curou " + who +
                                   " (morreu, caiu ou saiu antes de ela chegar).");
            }
            return;
        }

        if (f.Ally.Player != null)
        {
            PlayerStats s = f.Ally.Player.PlayerStats;
            float max = s.NetworksyncMaxHealth;
            float before = s.GetCurrentHealth();
            // Heals a fraction of max health, not of missing health. The amount logged is measured
            // as the actual change in current health.
            s.ServerHealWithFX(max * f.HealFraction);
            float healed = s.GetCurrentHealth() - before;
            PlayGameHealParticle(f.Ally.Player);
            if (Plugin.VerboseLog)
            {
                Plugin.Log.LogInfo(string.Format("Gnomes: poção jogada curou {0} em {1:0} ({2:0}/{3:0}).",
                    who, healed, s.GetCurrentHealth(), max));
            }
        }
        else
        {
            GnomeVitals g = f.Ally.Gnome;
            // The gnome path uses the amount Heal returns. The client message is sent only when
            // something was healed and the gnome has a net id.
            float healed = g.Heal(g.MaxHp * f.HealFraction);
            uint netId = g.NetworkIdentity != null ? g.NetworkIdentity.netId : 0u;
            if (healed > 0f && netId != 0u)
            {
                GnomeNet.SendToModded(new GnomeHealMsg { NetId = netId, Amount = healed });
            }
            if (Plugin.VerboseLog)
            {
                Plugin.Log.LogInfo(string.Format("Gnomes: poção jogada curou {0} em {1:0} ({2:0}/{3:0}).",
                    who, healed, g.Hp, g.MaxHp));
            }
        }
    }

    /// <summary>Plays the game's own heal particle at the player's feet
    /// through <c>PlayerFX.RpcGetParticleAndRelease</c>. A failure here is
    /// only logged; the heal has already been applied.
    /// </summary>
    private static void PlayGameHealParticle(FirstPersonController player)
    {
        if (!PotionConfig.UseGameHealEffect) return;
        // No PlayerFX means no particle; the heal stands either way.
        PlayerFX fx = player != null ? player.PlayerFX : null;
        if (fx == null) return;
        try
        {
            fx.RpcGetParticleAndRelease(GameHealFxId,
                player.transform.position + Vector3.up * PlayerFeetOffset,
                Quaternion.AngleAxis(-90f, Vector3.right),
                Vector3.one,
                2f);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Gnomes: erro no efeito de cura do jogo: " + e.Message);
        }
    }

    private static string AllyName(AllyRef ally)
    {
        if (ally.Player != null) return ally.Player.name;
        // Falls back to the gnome's kind name, and to a generic label when neither reference is
        // set.
        if (ally.Gnome != null && ally.Gnome.Worker != null) return GnomeNet.KindName(ally.Gnome.Worker.Kind);
        return "um aliado";
    }

    private void OnDisable()
    {
        // Disabling drops the windup without a cancel message and discards flights in the air, so
        // their heals never land. Potions already taken at release are not given back.
        _winding = false;
        _flights.Clear();
    }

    private void LogError(string what, Exception ex)
    {
        // Unscaled time keeps the 10 s log throttle running even when time scale is zero.
        if (Time.unscaledTime < _nextErrorLog) return;
        _nextErrorLog = Time.unscaledTime + 10f;
        Plugin.Log.LogError("Gnomes: erro (" + what + "): " + ex);
    }

    private struct AllyRef
    {
        public FirstPersonController Player;
        public GnomeVitals Gnome;
        public uint NetId;

        public bool IsSet
        {
            // A default AllyRef has both references null, which FindAlly and the windup reset use
            // as "no ally".
            get { return Player != null || Gnome != null; }
        }
    }

    private struct Flight
    {
        public AllyRef Ally;
        public float LandAt;
        public float HealFraction;
    }
}
