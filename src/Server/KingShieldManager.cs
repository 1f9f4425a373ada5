/*
 * Keeps a server-side shield for the King whose size follows the King's max health and the fairy's
 * level. Harmony prefixes King.ServerApplyDamage and sends each hit through Absorb first, which
 * spends shield health and shrinks the damage passed on. Tick must run regularly. It resyncs the
 * maximum, hands out the first shield after a delay, fires the break burst, restores the shield
 * after a quiet spell, queues fairy heals while the shield is broken, and streams state to modded
 * clients. All of this is static state, and Reset clears it between matches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.Server
{
    // O escudo do Rei: quando a fada tem nível para isso, o Rei ganha um escudo
    // de vida proporcional à vida máxima dele. Enquanto o escudo existe, ele
    // absorve o dano que chegaria no Rei. Quando a vida do escudo acaba, ele
    // quebra com uma explosão em volta do Rei; depois de 10 s sem o Rei levar
    // dano, volta cheio. Com o escudo quebrado, a fada manda curas para o Rei.
    // Só o servidor simula.
    internal static class KingShield
    {
        /// <summary>
        /// Compared against Time.time since the last hit, so paused or slowed time also delays the
        /// shield's return.
        /// </summary>
        private const float BackAfterSeconds = 10f;
        /// <summary>
        /// Send throttling: state changes go out at most every 0.1 s, and a keep-alive goes out
        /// every 5 s even when nothing changed.
        /// </summary>
        private const float ResendEvery = 0.1f;
        private const float KeepAliveEvery = 5f;
        private const float FirstShieldDelay = 5f;
        /// <summary>
        /// Percent of the King's max health per fairy level; see WantedMax for a worked value.
        /// </summary>
        private const float ShieldHealthPercent = 1f;
        /// <summary>
        /// Burst damage is this multiple of the King's AttackPower value, not a percent of it.
        /// </summary>
        private const float BurstPercent = 10f;
        private const float BurstRadius = 8f;
        private const float HealPercent = 5f;
        private const float HealLandAfterSeconds = 1.2f;

        public static float Hp { get; private set; }
        public static float MaxHp { get; private set; }
        public static bool Broken { get; private set; }

        /// <summary>
        /// Starts far in the past so the first checks never see a recent hit.
        /// </summary>
        private static float _lastDamageAt = -100f;
        private static float _nextHealAt;
        /// <summary>
        /// Unscaled time at which a queued heal lands; -1 means no heal is in flight.
        /// </summary>
        private static float _healLandsAt = -1f;
        private static float _healAmount;
        private static bool _burstPending;
        private static int _seq;
        /// <summary>
        /// Set by any state change; cleared only by Send.
        /// </summary>
        private static bool _dirty;
        private static float _lastSendAt = -100f;
        private static float _absorbedSinceFull;
        private static int _hitsSinceFull;
        private static float _nextErrorLog;
        /// <summary>
        /// Time.time when the fairy first had a level for a shield; -1 while it has none.
        /// </summary>
        private static float _readyAt = -1f;
        /// <summary>
        /// False until the first Grant. Until then UpdateMax keeps MaxHp at 0, so Absorb does
        /// nothing.
        /// </summary>
        private static bool _given;
        private static bool _noticed;

        /// <summary>
        /// Overlap buffer for the burst; colliders beyond 256 in the radius are not returned.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[256];
        private static readonly List<EnemyController> Targets = new List<EnemyController>();

        public static void Reset()
        {
            Hp = 0f;
            MaxHp = 0f;
            Broken = false;
            _lastDamageAt = -100f;
            _nextHealAt = 0f;
            _healLandsAt = -1f;
            _healAmount = 0f;
            _burstPending = false;
            _seq = 0;
            _dirty = false;
            _lastSendAt = -100f;
            _absorbedSinceFull = 0f;
            _hitsSinceFull = 0;
            _readyAt = -1f;
            _given = false;
            _noticed = false;
            Targets.Clear();
        }

        // Chamado no ponto exato em que o servidor ia aplicar dano no Rei.
        // Devolve true quando o escudo consumiu o golpe todo; `damage` diminui
        // para o que ainda passar para o Rei.
        public static bool Absorb(ref float damage)
        {
            // Zero, negative or NaN damage leaves the shield and the return timer untouched.
            if (damage <= 0f)
            {
                return false;
            }

            // Todo golpe conta, mesmo com o escudo já quebrado, para a contagem
            // da volta do escudo recomeçar.
            _lastDamageAt = Time.time;
            if (Broken)
            {
                // O tempo até a volta mudou; manda o estado de novo.
                _dirty = true;
            }

            // Without a shield, damage comes back unchanged and the caller applies all of it.
            if (MaxHp <= 0f || Broken || Hp <= 0f)
            {
                return false;
            }

            // Example: Hp 30 and a 50 hit give absorbed 30, Hp 0 and damage 20. The shield breaks
            // and false is returned, so the 20 still reaches the King.
            float absorbed = Mathf.Min(Hp, damage);
            Hp -= absorbed;
            damage -= absorbed;
            _dirty = true;
            _absorbedSinceFull += absorbed;
            _hitsSinceFull++;
            // Snaps float leftovers to zero so a sliver of shield cannot survive as unbroken.
            if (Hp <= 0.01f)
            {
                Hp = 0f;
                Broken = true;
                _burstPending = true;
            }

            return damage <= 0f;
        }

        public static void Tick()
        {
            LevelManager level = LevelManager.Instance;
            King king = level != null ? level.King : null;
            if (king == null)
            {
                return;
            }

            // Runs before anything else so that Grant and the send below see the current maximum
            // even on ticks that return early.
            UpdateMax(king);
            if (king.IsDestroyed)
            {
                // Rei destruído: a cura em andamento não chega mais.
                _healLandsAt = -1f;
                return;
            }

            float now = Time.time;

            // A cura da fada acabou de chegar no Rei.
            if (_healLandsAt >= 0f && Time.unscaledTime >= _healLandsAt)
            {
                LandHeal(king);
            }

            if (!_given)
            {
                FirstShield(king, now);
            }
            else
            {
                // The burst runs here rather than inside Absorb, so the damage patch only adjusts
                // numbers and the area query happens once per tick.
                if (_burstPending)
                {
                    _burstPending = false;
                    Burst(king, now);
                }
                if (Broken)
                {
                    // Any hit while broken pushes _lastDamageAt forward, so the 10 s count
                    // restarts on every hit.
                    if (now - _lastDamageAt >= BackAfterSeconds)
                    {
                        Grant(king, "depois de " + BackAfterSeconds.ToString("0") + " s sem o Rei levar dano");
                    }
                    else if (now >= _nextHealAt)
                    {
                        // Com o escudo quebrado, a fada ainda cura o Rei.
                        _nextHealAt = now + 4f;
                        AuraHeal(king);
                    }
                }
            }

            float rt = Time.unscaledTime;
            // Send clears _dirty and stamps _lastSendAt, so event sends also satisfy this check.
            if ((_dirty && rt - _lastSendAt >= ResendEvery) || rt - _lastSendAt >= KeepAliveEvery)
            {
                Send(KingShieldEvent.None);
            }
        }

        // O primeiro escudo da partida sai FirstShieldDelay segundos depois de a
        // fada ter nível para ele.
        private static void FirstShield(King king, float now)
        {
            // If the fairy loses its level before the delay ends, the countdown is cancelled and
            // starts over later.
            if (WantedMax(king) <= 0f)
            {
                _readyAt = -1f;
                return;
            }
            // The tick that first sees a level only starts the countdown, so the grant comes at
            // least 5 s later.
            if (_readyAt < 0f)
            {
                _readyAt = now;
                Plugin.Log.LogInfo("Gnomes: a fada vai dar o primeiro escudo do Rei em " +
                    FirstShieldDelay.ToString("0") + " s.");
                return;
            }
            if (now - _readyAt >= FirstShieldDelay)
            {
                Grant(king, "no começo da partida");
            }
        }

        // No fim de cada wave, com o Rei de pé, o escudo volta cheio se estiver
        // quebrado ou gasto.
        public static void OnWaveEnded()
        {
            LevelManager level = LevelManager.Instance;
            King king = level != null ? level.King : null;
            if (king == null || king.IsDestroyed || !_given || WantedMax(king) <= 0f)
            {
                return;
            }
            // Already full and unbroken, allowing 0.01 for float error; nothing to restore or
            // announce.
            if (!Broken && Hp >= MaxHp - 0.01f)
            {
                return;
            }
            Grant(king, "no fim da wave");
        }

        private static float WantedMax(King king)
        {
            // Example: King max health 1000, ShieldHealthPercent 1 and fairy level 20 give 1000 ×
            // 1 × 20 / 100 = 200 shield health.
            float max = Mathf.Max(0f, king.currentMaxHealth) * ShieldHealthPercent *
                FairyLevel.Level / 100f;
            return float.IsNaN(max) || float.IsInfinity(max) ? 0f : max;
        }

        private static void UpdateMax(King king)
        {
            // Before the first Grant the wanted maximum is 0, which keeps MaxHp at 0.
            float next = _given ? WantedMax(king) : 0f;
            // Approximately ignores float noise so the state is not marked dirty every tick.
            if (Mathf.Approximately(next, MaxHp))
            {
                return;
            }
            float previous = MaxHp;
            MaxHp = next;
            // A zero maximum drops every shield state and cancels any heal in flight, but leaves
            // _given set.
            if (next <= 0f)
            {
                Hp = 0f;
                Broken = false;
                _burstPending = false;
                _healLandsAt = -1f;
            }
            else if (!Broken)
            {
                // Acompanha a mudança do máximo sem passar dele.
                Hp = Mathf.Clamp(Hp + (next - previous), 0f, next);
            }
            else
            {
                // Quebrado: continua vazio até a fada devolver.
                Hp = 0f;
            }
            _dirty = true;
            if (Plugin.VerboseLog)
            {
                Plugin.Log.LogInfo("Gnomes: escudo do Rei com máximo " + next.ToString("0") +
                    " (era " + previous.ToString("0") +
                    "; Rei " + king.currentMaxHealth.ToString("0") + ", fada nível " + FairyLevel.Level +
                    "), vida " + Hp.ToString("0") + ".");
            }
        }

        private static void Burst(King king, float now)
        {
            // Puts off the first fairy heal until 4 s after the break.
            _nextHealAt = now + 4f;
            float damage = !ReferenceEquals(king.AttackPower, null) ? BurstPercent * king.AttackPower.Value : 0f;

            // Monstros vivos no raio, cada um uma vez.
            int hits = 0;
            Targets.Clear();
            // Triggers are included; each collider is mapped to its parent EnemyController below.
            int count = Physics.OverlapSphereNonAlloc(
                king.transform.position, BurstRadius, Hits, GnomeCombat.EnemyMask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider c = Hits[i];
                EnemyController e = c != null ? c.GetComponentInParent<EnemyController>() : null;
                // One enemy can own several colliders, so Contains keeps it to one hit per enemy.
                if (IsAlive(e) && !Targets.Contains(e))
                {
                    Targets.Add(e);
                }
            }
            // Clears the used slots so the static buffer holds no references to scene colliders.
            Array.Clear(Hits, 0, count);

            if (damage > 0f)
            {
                NetworkIdentity source = king.netIdentity;
                for (int i = 0; i < Targets.Count; i++)
                {
                    EnemyController e = Targets[i];
                    // Rechecked because the list was built before any damage was applied.
                    if (!IsAlive(e))
                    {
                        continue;
                    }
                    try
                    {
                        // Calls the enemy's server damage body directly, with the King's
                        // NetworkIdentity as the source and Melee as the weapon type. One enemy's
                        // exception is logged, and the loop moves on.
                        e.UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(
                            new DamageResult(damage, false), WeaponDataSO.WeaponType.Melee, source);
                        hits++;
                    }
                    catch (Exception ex)
                    {
                        LogError("explosão do escudo num monstro", ex);
                    }
                }
            }
            Targets.Clear();

            // Logs the absorbed totals before Grant resets them.
            Plugin.Log.LogInfo("Gnomes: escudo do Rei quebrou depois de absorver " +
                _absorbedSinceFull.ToString("0") + " de dano em " + _hitsSinceFull + " golpes; " +
                "explosão de " + damage.ToString("0") + " em " + hits + " " +
                (hits == 1 ? "monstro" : "monstros") + " a até " + BurstRadius.ToString("0") + " m.");
            Send(KingShieldEvent.Break, damage, BurstRadius, hits);
        }

        private static bool IsAlive(EnemyController enemy)
        {
            // isActiveAndEnabled also drops pooled or disabled enemies.
            return enemy != null && !enemy.isDead && enemy.isActiveAndEnabled;
        }

        // Escudo quebrado: a fada manda uma cura para o Rei, que chega
        // HealLandAfterSeconds depois.
        private static void AuraHeal(King king)
        {
            float max = king.currentMaxHealth;
            float current = king.NetworkcurrentHealth;
            // !(max > 0f) also rejects NaN; a dead King or a King at full health gets no heal.
            if (!(max > 0f) || current <= 0f || current >= max)
            {
                return;
            }
            // Example: max 1000 and current 900 give min(100, 50) = 50; current 980 gives 20.
            float amount = Mathf.Min(max - current, max * HealPercent / 100f);
            if (amount <= 0f)
            {
                return;
            }
            // Only the landing time and amount are stored here. Health changes in LandHeal once
            // the effect has had time to travel.
            _healLandsAt = Time.unscaledTime + HealLandAfterSeconds;
            _healAmount = amount;
            // O efeito vai da fada até o Rei.
            Send(KingShieldEvent.Heal, amount, 0f, 0, FairyPoint(), KingPoint(king));
        }

        private static void LandHeal(King king)
        {
            _healLandsAt = -1f;
            float max = king.currentMaxHealth;
            float current = king.NetworkcurrentHealth;
            // Recomputed from current health, since the King may have been hit, healed or killed
            // in the meantime. _healAmount is only logged.
            if (!(max > 0f) || current <= 0f || current >= max)
            {
                return;
            }
            float amount = Mathf.Min(max - current, max * HealPercent / 100f);
            if (amount <= 0f)
            {
                return;
            }
            king.NetworkcurrentHealth = current + amount;
            if (Plugin.VerboseLog)
            {
                Plugin.Log.LogInfo("Gnomes: a esfera da fada chegou e curou o Rei em " +
                    amount.ToString("0") + " (" + (current + amount).ToString("0") + "/" +
                    max.ToString("0") + "; o tiro saiu com " + _healAmount.ToString("0") + ").");
            }
        }

        private static Vector3 KingPoint(King king)
        {
            // The bounds centre is used when the collider is enabled and not degenerate; otherwise
            // 1.2 above the transform.
            Collider col = king.col != null ? king.col : king.GetComponent<Collider>();
            if (col != null && col.enabled)
            {
                Bounds b = col.bounds;
                if (b.size.sqrMagnitude > 0.01f)
                {
                    return b.center;
                }
            }
            return king.transform.position + Vector3.up * 1.2f;
        }

        private static Vector3 FairyPoint()
        {
            GnomeDirector director = GnomeDirector.Instance;
            FairyEntity fairy = director != null ? director.Fairy : null;
            // Vector3.zero when there is no director or fairy.
            return fairy != null ? fairy.BodyWorld : Vector3.zero;
        }

        private static void Grant(King king, string why)
        {
            // Does nothing while the fairy has no level, so no shield and no message at level 0.
            float max = WantedMax(king);
            if (max <= 0f)
            {
                return;
            }
            bool first = !_given;
            _given = true;
            MaxHp = max;
            Hp = max;
            Broken = false;
            _absorbedSinceFull = 0f;
            _hitsSinceFull = 0;
            // Uma cura em andamento não pode cair depois do escudo novo cheio.
            _healLandsAt = -1f;
            Plugin.Log.LogInfo("Gnomes: a fada " + (first ? "deu o primeiro" : "devolveu o") +
                " escudo do Rei cheio (" + max.ToString("0") + ") " + why + ".");
            // O efeito sai da fada até o Rei.
            Send(KingShieldEvent.Restore, 0f, 0f, 0, FairyPoint(), KingPoint(king));
            // _noticed is only cleared by Reset, so players see the announcement once per match.
            if (first && !_noticed)
            {
                // Só na primeira vez da partida: aparecer um escudo depois de
                // quebrar não é novidade.
                _noticed = true;
                GnomeNet.NotifyAll(
                    "A fada criou um escudo em volta do Rei.",
                    "The fairy raised a shield around the King.",
                    NoticeStyle.Success);
            }
        }

        public static KingShieldMsg BuildMessage(
            KingShieldEvent ev, float amount = 0f, float radius = 0f, int hits = 0,
            Vector3 fairyPos = default, Vector3 kingPos = default)
        {
            // Wraps back to 1 before reaching int.MaxValue, so a sent sequence is never 0 or
            // negative.
            _seq = _seq >= int.MaxValue - 1 ? 1 : _seq + 1;
            KingShieldMsg m = new KingShieldMsg();
            m.Seq = _seq;
            m.Event = ev;
            m.Hp = Hp;
            m.MaxHp = MaxHp;
            m.Broken = Broken;
            // Seconds until the shield returns; e.g. 3 s after the last hit it is 7.
            m.BackIn = Broken ? Mathf.Max(0f, BackAfterSeconds - (Time.time - _lastDamageAt)) : 0f;
            m.Amount = amount;
            m.Radius = radius;
            // Clamped so that more than 255 hit enemies still fit in a byte.
            m.Hits = (byte)Mathf.Clamp(hits, 0, 255);
            m.FairyPos = fairyPos;
            m.KingPos = kingPos;
            return m;
        }

        private static void Send(
            KingShieldEvent ev, float amount = 0f, float radius = 0f, int hits = 0,
            Vector3 fairyPos = default, Vector3 kingPos = default)
        {
            GnomeNet.SendToModded(
                BuildMessage(ev, amount, radius, hits, fairyPos, kingPos), Channels.Reliable);
            // Stamps the send time for both the throttle and the keep-alive in Tick.
            _dirty = false;
            _lastSendAt = Time.unscaledTime;
        }

        internal static void LogError(string what, Exception ex)
        {
            // At most one error is logged per 10 s; errors in between are dropped.
            if (Time.unscaledTime < _nextErrorLog)
            {
                return;
            }
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro (" + what + "): " + ex);
        }
    }

    // Em partida, o escudo absorve o dano antes de King.ServerApplyDamage
    // aplicá-lo no Rei.
    [HarmonyPatch]
    internal static class KingShieldDamagePatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // Matches the overload by its exact parameter types; a null result makes Prepare
            // return false, and Harmony then skips the patch.
            System.Reflection.MethodInfo m = AccessTools.Method(
                typeof(King), nameof(King.ServerApplyDamage),
                new[] { typeof(DamageResult), typeof(WeaponDataSO.WeaponType), typeof(NetworkIdentity) });
            if (m == null)
            {
                Plugin.Log.LogWarning(
                    "Gnomes: King.ServerApplyDamage não encontrado (o escudo da fada não protege o Rei).");
            }
            return m;
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// __0 is the first argument, taken by position and by ref, so a reduced Damage is what the
        /// original method applies.
        /// </summary>
        private static bool Prefix(King __instance, ref DamageResult __0)
        {
            try
            {
                if (!NetworkServer.active || __instance == null || __instance.IsDestroyed)
                {
                    return true;
                }
                GnomeDirector director = GnomeDirector.Instance;
                if (director == null || !director.InMatch)
                {
                    return true;
                }
                float damage = __0.Damage;
                // Rejects zero, negative and NaN damage before the shield is touched.
                if (!(damage > 0f))
                {
                    return true;
                }
                // Returning false skips the original method for this hit, so nothing else it does
                // for the hit runs either.
                if (KingShield.Absorb(ref damage))
                {
                    // Inteiro no escudo: aquele golpe não chega no Rei.
                    return false;
                }
                __0.Damage = damage;
            }
            catch (Exception ex)
            {
                // After an error the original still runs, with whatever damage the argument holds.
                KingShield.LogError("escudo no dano do Rei", ex);
            }
            return true;
        }
    }
}
