/*
 * Plays the client-side visuals and sounds of a gnome summon in two timed phases. OnSummon runs
 * for each GnomeNet.OnGnomeSummon event while the component is enabled. It clamps the message
 * timings, starts the fairy's charge and the gnome's own appear animation, and queues a Summon
 * record. Update moves each record on: sparks close in on the fairy core during the charge, Flash
 * fires when the charge ends, and a falling spark trail runs for the appear time. Greet then pops
 * the gnome and shows its name, and the record is dropped. Pooled particles started by Flash are
 * tracked apart and handed back to their pool after two seconds.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.UI;
using Mirror;
using UnityEngine;

namespace Gnomes.World;

/// <summary>Sucesso sem atraso: a duende carrega na cara, flash, gnomo já visível.</summary>
[DefaultExecutionOrder(660)]
internal class GnomeSummonFx : MonoBehaviour
{
    private static readonly Color Gold = new Color(1f, 0.86f, 0.42f, 1f);
    private static readonly Color Light = new Color(1f, 0.97f, 0.78f, 1f);
    private static readonly Color Magic = new Color(0.78f, 0.62f, 1f, 1f);
    private static readonly Color NameText = new Color(1f, 0.93f, 0.62f, 1f);
    /// <summary>
    /// Holds at most four summons in flight. Extra messages get no queued visuals, but each gnome
    /// still plays its appear animation.
    /// </summary>
    private readonly List<Summon> _running = new List<Summon>(4);
    /// <summary>
    /// Pooled particles still playing, capped at four by PlayGameFx.
    /// </summary>
    private readonly List<GameFx> _gameFx = new List<GameFx>(4);
    /// <summary>
    /// Unscaled time before which LogError stays silent.
    /// </summary>
    private float _nextErrorLog;
    private const string GameAppearFxId = "MAGICAL_HEAL_FEEDBACK";
    /// <summary>
    /// Audible compares squared distances, so 34 becomes 1156 there.
    /// </summary>
    private const float SoundDistance = 34f;

    private void OnEnable() => GnomeNet.OnGnomeSummon += OnSummon;

    private void OnDisable()
    {
        GnomeNet.OnGnomeSummon -= OnSummon;
    }

    private void OnSummon(GnomeSummonMsg msg)
    {
        try
        {
            GnomeEntity ent = Find(msg.NetId);
            // Both durations are clamped to 0..3 seconds. For example, a Charge of 5 becomes 3,
            // and -1 becomes 0, which flashes on the next Update.
            float charge = Mathf.Clamp(msg.Charge, 0f, 3f);
            float appear = Mathf.Clamp(msg.Appear, 0f, 3f);
            // With the summon effect off, the gnome still appears with no charge delay and a 0.2 s
            // appear, and nothing is queued.
            if (!FairyConfig.SummonOn)
            {
                ent?.PlaySummonAppear(0f, 0.2f);
                return;
            }

            FairyEntity fairy = FairyEntity.Current;
            // Without a current fairy, the core is estimated as the message's fairy position
            // raised by 1.2 plus the library's local core height.
            Vector3 core = fairy != null ? fairy.CoreWorld
                : msg.Fairy + Vector3.up * (1.2f + VoxelLibrary.FairyCoreLocal.y);
            fairy?.BeginCharge(charge);
            ent?.PlaySummonAppear(charge, appear);
            if (_running.Count < 4)
                _running.Add(new Summon
                {
                    NetId = msg.NetId,
                    Kind = msg.Kind,
                    Fairy = msg.Fairy,
                    Core = core,
                    Spot = msg.Spot,
                    Start = Time.unscaledTime,
                    Charge = charge,
                    Appear = appear,
                    Step = 0
                });
            // Played only when the camera is within SoundDistance of the fairy.
            if (Audible(msg.Fairy)) GameSounds.PlayUi("UPGRADE_UI_SHOW", 0.7f);
        }
        catch (Exception e)
        {
            LogError("começar a invocação", e);
        }
    }

    private static GnomeEntity Find(uint netId)
    {
        // Zero is treated as no id, so no search is made.
        if (netId == 0) return null;
        foreach (GnomeEntity ent in GnomeEntity.All)
            if (ent != null && ent.NetId == netId) return ent;
        return null;
    }

    // ------------------------------ frames --------------------------------

    private void Update()
    {
        // Skips all work when nothing is running.
        if (_running.Count == 0 && _gameFx.Count == 0) return;
        try
        {
            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt(i) does not shift entries not yet visited.
            for (int i = _running.Count - 1; i >= 0; i--)
            {
                // Summon is a struct, so s is a copy. Its changes only stick when written back
                // below.
                Summon s = _running[i];
                float age = now - s.Start;

                // o corpo vive nos updates da duende: este Update roda antes
                FairyEntity fairy = FairyEntity.Current;
                if (fairy != null) s.Core = fairy.CoreWorld;

                if (s.Step == 0)
                {
                    TickCharge(ref s, age, now);
                    // Age counts from Start, so the flash fires Charge seconds after the message
                    // and Greet at Charge + Appear. The else-if moves a record at most one step
                    // per frame, but a record that reaches step 2 is removed in that same frame.
                    if (age >= s.Charge)
                    {
                        Flash(in s);
                        s.Step = 1;
                    }
                }
                else if (s.Step == 1)
                {
                    TickAppear(ref s, age, now);
                    if (age >= s.Charge + s.Appear)
                    {
                        Greet(in s);
                        s.Step = 2;
                    }
                }
                if (s.Step == 2)
                {
                    _running.RemoveAt(i);
                    continue;
                }
                _running[i] = s;
            }

            // Pooled particles are ticked inside the same try, so an error here is logged like a
            // summon error.
            TickGameFx();
        }
        catch (Exception e)
        {
            LogError("efeito de invocação", e);
        }
    }

    /// <summary>Faíscas subindo da duende, cada vez mais rápido e raras.</summary>
    private void TickCharge(ref Summon s, float age, float now)
    {
        GnomeLevelFx fx = GnomeLevelFx.Instance;
        // NextSpark throttles spawning to about one spark every 0.035 s.
        if (fx == null || now < s.NextSpark) return;

        s.NextSpark = now + 0.035f;
        // t runs from 0 to 1 across the charge, and a near-zero charge counts as already done. At
        // t = 0.5 the radius is 1.55 and the life 0.425, so the fourth argument is about -3.65.
        float t = s.Charge > 0.01f ? Mathf.Clamp01(age / s.Charge) : 1f;
        float ang = UnityEngine.Random.value * Mathf.PI * 2f;
        float radius = Mathf.Lerp(2.2f, 0.9f, t);
        float life = Mathf.Lerp(0.55f, 0.3f, t);
        float h = UnityEngine.Random.Range(-0.8f, 0.8f);
        fx.SpawnWorldSpark(s.Core, ang, radius, -radius / life,
            h, -h / life,
            life, UnityEngine.Random.Range(0.05f, 0.10f),
            UnityEngine.Random.value < 0.5f ? Light : Gold, 3.5f);
    }

    /// <summary>Lampejo no ponto da duende: ondas saindo do corpo e descendo em cascata até o
    /// chão, onde o gnomo vai aparecer depois do atraso.</summary>
    private void Flash(in Summon s)
    {
        FairyEntity fairy = FairyEntity.Current;
        fairy?.Flash();

        GnomeLevelFx fx = GnomeLevelFx.Instance;
        if (fx == null) return;

        // esfera de faíscas do corpo
        const int n = 30;
        for (int i = 0; i < n; i++)
        {
            // Thirty sparks spaced evenly around the circle, each angle jittered by up to 0.2 rad.
            float ang = i / (float)n * Mathf.PI * 2f + UnityEngine.Random.Range(-0.2f, 0.2f);
            fx.SpawnWorldSpark(s.Core, ang, 0.12f,
                UnityEngine.Random.Range(1.6f, 3.2f), 0f,
                UnityEngine.Random.Range(-1.2f, 1.2f),
                UnityEngine.Random.Range(0.45f, 0.8f),
                UnityEngine.Random.Range(0.06f, 0.11f),
                i % 3 == 0 ? Magic : Light, 2.6f);
        }
        fx.SpawnWorldRing(s.Core, 0.2f, 2.6f, 0f, 0f, 0.55f, 0.08f, Light);

        // coluna de descida: da duende até o chão
        float drop = Mathf.Max(0.5f, s.Core.y - s.Spot.y);
        // Ring time is 55% of the appear phase, at least 0.25 s. For example, an Appear of 1 gives
        // 0.55.
        float fall = Mathf.Max(0.25f, s.Appear * 0.55f);
        fx.SpawnWorldRing(s.Spot, 1.5f, 0.5f, drop, 0.05f, fall, 0.12f, Gold);
        fx.SpawnWorldRing(s.Spot, 1.1f, 0.35f, drop * 0.7f, 0.05f, fall * 0.85f, 0.09f, Magic);
        fx.SpawnWorldRing(s.Spot, 0.2f, 1.9f, 0.05f, 0.05f, 0.8f, 0.07f, Gold);

        if (Audible(s.Fairy)) GameSounds.PlayUi("UPGRADE_UI_VALIDATION", 0.9f);
        // The pooled particle is placed at the ground spot, not at the fairy.
        PlayGameFx(s.Spot);
    }

    /// <summary>Depois do flash, o gnomo desce do corpo da duende até o chão.</summary>
    private void TickAppear(ref Summon s, float age, float now)
    {
        GnomeLevelFx fx = GnomeLevelFx.Instance;
        if (fx == null || now < s.NextSpark) return;

        s.NextSpark = now + 0.03f;
        // Age includes the charge time, so it is subtracted to get progress through the appear
        // phase alone.
        float t = s.Appear > 0.01f ? Mathf.Clamp01((age - s.Charge) / s.Appear) : 1f;
        float drop = Mathf.Max(0.5f, s.Core.y - s.Spot.y);

        // trilha de faíscas do gnomo descendo
        float ang = UnityEngine.Random.value * Mathf.PI * 2f;
        // Fixed life, so the height argument is -drop / 0.5. A drop of 2 gives -4.
        float life = 0.5f;
        fx.SpawnWorldSpark(s.Spot, ang, Mathf.Lerp(0.9f, 0.25f, t), -0.3f,
            drop * UnityEngine.Random.Range(0.3f, 1f), -drop / life, life,
            UnityEngine.Random.Range(0.05f, 0.09f), Light, 2f);
        fx.SpawnWorldSpark(s.Spot, ang + 1.7f, 0.55f, -0.25f, 0.05f,
            UnityEngine.Random.Range(0.8f, 1.6f), UnityEngine.Random.Range(0.35f, 0.7f),
            UnityEngine.Random.Range(0.04f, 0.08f), Gold, 3.2f);
    }

    private void Greet(in Summon s)
    {
        // o gnomo pula no chão
        GnomeEntity ent = Find(s.NetId);
        // The gnome pop plays even when the effect instance is missing.
        ent?.PlayPop(0.3f, 0.5f);

        GnomeLevelFx fx = GnomeLevelFx.Instance;
        // Without GnomeLevelFx, the ring, sparks and name text are skipped.
        if (fx == null) return;
        fx.SpawnWorldRing(s.Spot, 0.25f, 1.5f, 0.05f, 0.12f, 0.5f, 0.05f, Light);
        const int n = 12;
        for (int i = 0; i < n; i++)
        {
            float ang = i / (float)n * Mathf.PI * 2f;
            fx.SpawnWorldSpark(s.Spot, ang, 0.3f, 1.1f, 0.05f, 0.35f, 0.45f,
                0.06f, Gold, 1.6f);
        }

        // nome do gnomo saindo dele
        fx.AddWorldFloater(s.Spot, GnomeNet.KindName(s.Kind) + "!", NameText, true, 1.8f);
    }

    /// <summary>Efeito de porta do jogo aparecendo: só brilho de magia do pool, sem som.</summary>
    private void PlayGameFx(Vector3 pos)
    {
        VFXPoolManager vfx = VFXPoolManager.Instance;
        // Skips when the pool has no entry for this id or four particles are already tracked.
        if (vfx == null || vfx.vfxPools == null || !vfx.vfxPools.ContainsKey(GameAppearFxId) ||
            _gameFx.Count >= 4) return;

        ParticleSystem ps = vfx.GetPooledParticle(GameAppearFxId);
        if (ps == null) return;
        ps.transform.position = pos + Vector3.up * 0.1f;
        ps.transform.rotation = Quaternion.AngleAxis(-90f, Vector3.right);
        ps.transform.localScale = Vector3.one;
        ps.Play();
        // Release uses scaled Time.time, unlike the unscaled summon timers, so a time scale of
        // zero holds the particle.
        _gameFx.Add(new GameFx { Pool = vfx, Particle = ps, ReleaseAt = Time.time + 2f });
    }

    private void TickGameFx()
    {
        for (int i = _gameFx.Count - 1; i >= 0; i--)
        {
            GameFx g = _gameFx[i];
            // An entry whose pool or particle was destroyed, or whose pool is no longer the
            // current instance, is dropped without being returned.
            bool gone = g.Pool == null || g.Particle == null || g.Pool != VFXPoolManager.Instance;
            if (!gone && Time.time < g.ReleaseAt) continue;
            _gameFx.RemoveAt(i);
            if (!gone)
            {
                // Each return is caught separately, so one failure does not stop the loop.
                try { g.Pool.ReturnParticleToPool(GameAppearFxId, g.Particle); }
                catch (Exception e) { LogError("devolver partícula da invocação", e); }
            }
        }
    }

    private static bool Audible(Vector3 pos)
    {
        Camera cam = GnomeCamera.Get();
        return cam != null &&
               (cam.transform.position - pos).sqrMagnitude < SoundDistance * SoundDistance;
    }

    private void LogError(string what, Exception ex)
    {
        // At most one error is logged every 10 unscaled seconds. Errors in between are discarded.
        if (Time.unscaledTime < _nextErrorLog) return;
        _nextErrorLog = Time.unscaledTime + 10f;
        Plugin.Log.LogError($"Gnomes: erro ({what}): {ex}");
    }

    /// <summary>
    /// A pooled particle, the pool it came from, and the scaled time at which it is returned.
    /// </summary>
    private struct GameFx
    {
        public VFXPoolManager Pool;
        public ParticleSystem Particle;
        public float ReleaseAt;
    }

    /// <summary>
    /// Per-summon state, stored by value in _running and written back each frame by Update.
    /// </summary>
    private struct Summon
    {
        public uint NetId;
        public GnomeKind Kind;
        public Vector3 Fairy;     // ponto de origem usado no aviso
        public Vector3 Core;      // corpo da duende que está carregando
        public Vector3 Spot;      // chão onde o gnomo vai aparecer
        /// <summary>
        /// Unscaled time when the message arrived. All phase ages count from here.
        /// </summary>
        public float Start;
        public float Charge;   // segundos carregando na duende
        public float Appear;   // segundos descendo até o gnomo
        public int Step;       // 0 carregando, 1 descendo, 2 pronto
        /// <summary>
        /// Starts at 0, so the first tick of each phase spawns at once. It is shared by both
        /// phases.
        /// </summary>
        public float NextSpark;
    }
}
