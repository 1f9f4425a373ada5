using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace Gnomes.Server;

/// <summary>
/// Combate dos gnomos (só servidor): quando o <b>portão é destruído</b> os gnomos ficam
/// <b>furiosos</b> e atacam qualquer monstro no alcance.
///
/// O servidor decide dano, alvo e resultado; o efeito visual vai para os clientes com o mod
/// (veja <see cref="GnomeAttackMsg"/>).
///
/// <para><b>Anti-rubber-band:</b> a velocidade dos gnomos é multiplicada por
/// <see cref="GnomeMover.CombatSpeedMultiplier"/> durante a perseguição e alvos inalcançáveis
/// são descartados (com cooldown).</para>
/// </summary>
internal class GnomeCombat : MonoBehaviour
{
    private const float SearchInterval = 0.3f;
    /// <summary>
    /// Radius of the first, cheaper pass. The full rage radius is scanned only if nothing reachable
    /// turns up here.
    /// </summary>
    private const float NearSearchRadius = 8f;
    /// <summary>
    /// Limit on fresh reach tests per radius pass. Cached answers do not count.
    /// </summary>
    private const int MaxReachChecksPerSearch = 4;
    /// <summary>
    /// How long a reach answer stays valid for one monster.
    /// </summary>
    private const float ReachCacheSeconds = 2f;
    private const float MeleeVerticalReach = 2.5f;
    private const float RangedVerticalReach = 8f;
    /// <summary>
    /// A shot whose monster is gone may switch to another burst target within this distance of its
    /// aim point.
    /// </summary>
    private const float RedirectRadius = 4f;
    private const int MaxShotLineChecks = 8;

    private static readonly Collider[] Hits = new Collider[256];
    private static readonly RaycastHit[] GroundHits = new RaycastHit[16];

    /// <summary>Cache instanceId-do-collider → inimigo (mantido entre frames): evita
    /// <c>GetComponentInParent</c> a cada consulta.</summary>
    private static readonly Dictionary<int, EnemyController> EnemyByCollider = new Dictionary<int, EnemyController>();
    private static float _enemyCacheClearAt;
    private static int _enemyMask = -1;
    /// <summary>Um aviso (broadcast) por fúria, mesmo com dezenas de gnomos revoltados.</summary>
    private static bool _rageAnnounced;
    /// <summary>
    /// Instance id of the LevelManager the rage flag belongs to.
    /// </summary>
    private static int _rageLevelKey;
    private float _nextNearbyCheck;
    private bool _enemyNearby;
    /// <summary>
    /// Frame in which the shared rage checks last ran.
    /// </summary>
    private static int _rageFrame = -1;

    private float _lastSearchAt = -10f;
    /// <summary>
    /// Time of the last Tick, used to detect a pause in calls.
    /// </summary>
    private float _lastTick = -10f;
    /// <summary>
    /// -100 puts it far past any guard time.
    /// </summary>
    private float _lastEngagedAt = -100f;
    private GnomeWorker _worker;
    private GnomeVitals _vitals;
    private NetworkIdentity _identity;
    private EnemyController _target;
    private Collider _targetCollider;
    private float _nextSearch;
    private float _nextAttack;
    /// <summary>
    /// Time of the last chase progress or target change. The chase is dropped after
    /// ChaseGiveUpSeconds (at least 2 s) without either.
    /// </summary>
    private float _progressAt;
    private float _nextErrorLog;
    private readonly Dictionary<EnemyController, float> _ignoredUntil = new Dictionary<EnemyController, float>();
    private readonly Dictionary<EnemyController, int> _giveUps = new Dictionary<EnemyController, int>();
    private readonly Dictionary<EnemyController, ReachInfo> _reach = new Dictionary<EnemyController, ReachInfo>();
    private readonly List<EnemyController> _cleanup = new List<EnemyController>();
    private readonly List<Candidate> _candidates = new List<Candidate>();
    private readonly List<Candidate> _shootable = new List<Candidate>();
    private readonly Dictionary<EnemyController, int> _shootIndex = new Dictionary<EnemyController, int>();
    private readonly Stack<Burst> _burstPool = new Stack<Burst>();
    private readonly NavMeshPath _path = new NavMeshPath();
    private readonly List<PendingHit> _pending = new List<PendingHit>();

    private GnomeWorker Worker => _worker != null ? _worker : (_worker = GetComponent<GnomeWorker>());
    private GnomeVitals Vitals => _vitals != null ? _vitals : (_vitals = GetComponent<GnomeVitals>());

    /// <summary>Alvo atual (servidor), se houver.</summary>
    public EnemyController Target => _target;

    /// <summary>Modo de fúria ativo (o portão principal foi destruído e o gnomo está ativo).</summary>
    public virtual bool IsAngry
    {
        get
        {
            var w = Worker;
            // State None means the gnome is not active.
            if (w == null || !w.Unlocked || w.State == GnomeState.None) return false;
            var v = Vitals;
            if (v != null && v.IsKnockedOut) return false; // caído: sem combate.
            return GnomeDirector.GateDestroyed;
        }
    }

    /// <summary>Verdadeiro enquanto o gnomo está engajado: em fúria e lutou há pouco (guarda),
    /// ou há algum monstro vivo no raio de fúria.</summary>
    public bool IsEngaged
    {
        get
        {
            if (!IsAngry) return false;
            // Aguarda (guarda) um tempo após a última luta: mantém o estado de fúria.
            if (Time.time - _lastEngagedAt < Mathf.Max(0f, CombatConfig.GuardSeconds)) return true;
            if (Time.time >= _nextNearbyCheck)
            {
                // Between checks the cached answer is returned, so it can lag by up to 0.5 s.
                _nextNearbyCheck = Time.time + 0.5f; // throttle da consulta física
                _enemyNearby = AnyEnemyNearby(Mathf.Max(2f, CombatConfig.RageSearchRadius));
            }
            return _enemyNearby;
        }
    }

    /// <summary>Há algum monstro vivo (e não ignorado) no raio em volta deste gnomo?</summary>
    private bool AnyEnemyNearby(float radius)
    {
        // Hits holds 256 colliders. In a crowded sphere, any beyond that are not seen.
        int n = Physics.OverlapSphereNonAlloc(transform.position, radius, Hits, EnemyMask, QueryTriggerInteraction.Collide);
        bool any = false;
        for (int i = 0; i < n && !any; i++)
        {
            var enemy = Hits[i] != null ? Hits[i].GetComponentInParent<EnemyController>() : null;
            any = IsAlive(enemy) && !_ignoredUntil.ContainsKey(enemy);
        }
        // Os Hits são estáticos compartilhados: zera as referências, para não segurar monstros mortos.
        System.Array.Clear(Hits, 0, n);
        return any;
    }

    /// <summary>Há algum monstro vivo em <paramref name="pos"/> num raio?</summary>
    public static bool AnyLivingEnemyWithin(Vector3 pos, float radius)
    {
        if (radius <= 0.01f) return false;
        int n = Physics.OverlapSphereNonAlloc(pos, radius, Hits, EnemyMask, QueryTriggerInteraction.Collide);
        bool any = false;
        for (int i = 0; i < n && !any; i++)
        {
            var enemy = Hits[i] != null ? Hits[i].GetComponentInParent<EnemyController>() : null;
            any = IsAlive(enemy);
        }
        System.Array.Clear(Hits, 0, n);
        return any;
    }

    /// <summary>Há uma ameaça (monstro vivo) em <paramref name="pos"/> num raio, muito perto ou à vista
    /// (ver <see cref="PhysicsUtil.IsBlocked"/>)?</summary>
    public static bool AnyThreatNear(Vector3 pos, float radius, Transform ignore)
    {
        if (radius <= 0.01f) return false;
        int n = Physics.OverlapSphereNonAlloc(pos, radius, Hits, EnemyMask, QueryTriggerInteraction.Collide);
        bool any = false;
        Vector3 eye = pos + Vector3.up * 0.8f;
        for (int i = 0; i < n && !any; i++)
        {
            var col = Hits[i];
            if (IsAlive(col != null ? col.GetComponentInParent<EnemyController>() : null))
                // Muito perto (~2 m) dispensa o raycast; senão, precisa estar à vista.
                any = (col.bounds.ClosestPoint(eye) - eye).sqrMagnitude < 4f
                      || !PhysicsUtil.IsBlocked(eye, col.bounds.center, ignore);
        }
        System.Array.Clear(Hits, 0, n);
        return any;
    }

    private void Awake()
    {
        _identity = GetComponent<NetworkIdentity>();
    }

    private void OnDisable()
    {
        // Resets the mover's multiplier so a disabled gnome is not left at chase speed.
        RestoreSpeed();
        _target = null;
        _targetCollider = null;
        ClearPending();
    }

    private void Update()
    {
        // Ataques na fila: libera o golpe no instante previsto e resolve (dano/estado) no impacto.
        if (_pending.Count == 0 || !NetworkServer.active) return;
        try
        {
            float now = Time.time;
            var w = Worker;
            var vitals = Vitals;
            // Potion, reviving and horn states stop new swings. Only unreleased hits are cancelled
            // below.
            bool canStrike = w != null && w.State != GnomeState.None && !GnomeWorker.IsPotionState(w.State)
                             && w.State != GnomeState.RevivingGnome && w.State != GnomeState.BlowingHorn
                             && (vitals == null || !vitals.IsKnockedOut);
            bool changed = false;
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var p = _pending[i];
                // Gnomo derrubado (ou ocupado): golpes ainda não soltos são cancelados.
                if (!p.Released && !canStrike)
                {
                    _pending.RemoveAt(i);
                    ReleaseBurst(p.Burst);
                    changed = true;
                    continue;
                }
                // À distância: o tiro segue o corpo atual do monstro previsto.
                if (!p.Melee && IsAlive(p.Enemy) && p.Enemy.netId == p.EnemyNetId)
                {
                    // Keeping Aim on the monster's current center lets a redirect search around
                    // where it is now, not where it was at launch.
                    p.Aim = BoundsOf(p.Enemy, p.Collider).center;
                }
                if (!p.Released)
                {
                    // Each PendingHit is a struct copy, so every change to p, including the Aim
                    // refresh above, must be written back into _pending before moving on.
                    if (now < p.ReleaseAt) { _pending[i] = p; continue; }
                    p.Released = true;
                }
                _pending[i] = p;
                if (now < p.ImpactAt) continue;
                _pending.RemoveAt(i);
                Resolve(p);
                ReleaseBurst(p.Burst);
            }
            // One Cancelled result per frame, however many unreleased hits were dropped. Hits
            // already released keep flying and resolve normally.
            if (changed) SendResult(AttackResult.Cancelled);
        }
        catch (Exception ex)
        {
            // Any exception drops the whole queue and returns its bursts to the pool.
            ClearPending();
            LogError("resolver ataque", ex);
        }
    }

    private void ClearPending()
    {
        for (int i = 0; i < _pending.Count; i++) ReleaseBurst(_pending[i].Burst);
        _pending.Clear();
    }

    /// <summary>Pega (do pool) o registro coletivo de uma rajada.</summary>
    private Burst TakeBurst()
    {
        // Cleared here as well, so a new Burst and a pooled one start the same.
        var b = _burstPool.Count > 0 ? _burstPool.Pop() : new Burst();
        b.Targets.Clear();
        b.Provoked.Clear();
        b.Pending = 0;
        return b;
    }

    private void ReleaseBurst(Burst burst)
    {
        // Each hit queued for a burst raised Pending by one. The burst goes back to the pool only
        // when its last hit is resolved or dropped, so Targets and Provoked stay valid for hits
        // still in flight. The pool keeps at most 4 bursts.
        if (burst == null || burst.Pending <= 0 || --burst.Pending > 0) return; // alguém da rajada ainda espera resolver
        burst.Targets.Clear();
        burst.Provoked.Clear();
        if (_burstPool.Count < 4) _burstPool.Push(burst);
    }

    /// <summary>Um ataque está na janela de preparar (ainda não solto)?
    /// Enquanto for verdade, o gnomo fica parado virado para o alvo.</summary>
    private bool IsWindingUp
    {
        get
        {
            float now = Time.time;
            foreach (var p in _pending)
            {
                if (!p.Released && now < p.ReleaseAt) return true;
            }
            return false;
        }
    }

    /// <summary>Chamado pelo <see cref="GnomeWorker"/> a cada passo. Devolve
    /// <c>true</c> enquanto o gnomo segue perseguindo/atacando (ou guardando) um monstro.</summary>
    public virtual bool Tick(float dt)
    {
        if (!NetworkServer.active) return false;
        try
        {
            UpdateRageNotice();
            // Clearing _lastEngagedAt ends any guard time as soon as rage ends.
            if (!IsAngry) { _lastEngagedAt = -100f; LeaveCombat(); return false; }
            // Sem Tick há algum tempo: o alvo anterior pode ter morrido ou sumido — reavalia logo.
            if (Time.time - _lastTick > 0.5f)
            {
                _target = null;
                _targetCollider = null;
                _nextSearch = 0f;
                _lastEngagedAt = -100f;
            }
            _lastTick = Time.time;
            // Uses a plain reference check, so a destroyed target still counts as lost (IsAlive
            // uses Unity's null check). It triggers an immediate search, still limited to one
            // every 0.1 s.
            bool lost = _target is not null && !IsAlive(_target);
            if ((Time.time >= _nextSearch || lost) && Time.time >= _lastSearchAt + 0.1f)
            {
                _lastSearchAt = Time.time;
                _nextSearch = Time.time + SearchInterval;
                FindTarget();
            }

            if (!IsAlive(_target))
            {
                _target = null;
                _targetCollider = null;
                // Fica alerta um tempo depois de perder o monstro de vista.
                if (Time.time - _lastEngagedAt < Mathf.Max(0f, CombatConfig.GuardSeconds))
                {
                    RestoreSpeed();
                    return true;
                }
                LeaveCombat();
                return false;
            }
            _lastEngagedAt = Time.time;
            Fight(dt);
            return true;
        }
        catch (Exception ex)
        {
            LogError("combate", ex);
            LeaveCombat();
            return false;
        }
    }

    private void UpdateRageNotice()
    {
        // Um único aviso por fúria (podem estar zangados dezenas de gnomos).
        if (Time.frameCount != _rageFrame) // uma vez por frame
        {
            _rageFrame = Time.frameCount;
            int levelKey = LevelManager.Instance != null ? LevelManager.Instance.GetInstanceID() : 0;
            // A different LevelManager instance means a new level, so rage can be announced again.
            if (levelKey != _rageLevelKey)
            {
                _rageLevelKey = levelKey;
                _rageAnnounced = false;
            }
            // The calm notice is sent only if rage had been announced.
            if (_rageAnnounced && GnomeHorn.GateBackUp)
            {
                _rageAnnounced = false;
                GnomeNet.NotifyAll("O portão foi reconstruído. Os gnomos se acalmaram e voltaram ao trabalho.", "The gate is back up. The gnomes calmed down and went back to work.", NoticeStyle.Success);
            }
        }
        if (!_rageAnnounced && IsAngry) AnnounceRage();
    }

    public static void AnnounceRage()
    {
        int levelKey = LevelManager.Instance != null ? LevelManager.Instance.GetInstanceID() : 0;
        if (levelKey != _rageLevelKey)
        {
            _rageLevelKey = levelKey;
            _rageAnnounced = false;
        }
        if (_rageAnnounced) return;
        _rageAnnounced = true;
        GnomeNet.NotifyAll("O portão caiu! Os gnomos ficaram FURIOSOS!", "The gate is down! The gnomes are FURIOUS!", NoticeStyle.Legendary);
        Plugin.Log.LogInfo("Gnomes: portão destruído, gnomos furiosos.");
    }

    /// <summary>
    /// Máscara das camadas "Enemy" e "EnemyHitbox". Se nenhuma existir, usa todas as camadas (<c>-1</c>)
    /// e tenta resolver de novo no próximo uso.
    /// </summary>
    internal static int EnemyMask
    {
        get
        {
            // -1 means both "not resolved" and "all layers", so while neither layer exists the
            // lookup repeats on every use.
            if (_enemyMask == -1)
            {
                int m = LayerMask.GetMask("Enemy", "EnemyHitbox");
                _enemyMask = m != 0 ? m : -1;
            }
            return _enemyMask;
        }
    }

    private static EnemyController EnemyOf(Collider c)
    {
        float now = Time.time;
        // Cleared every 5 s, or once past 4096 entries, so ids of destroyed colliders do not pile
        // up.
        if (now >= _enemyCacheClearAt || EnemyByCollider.Count > 4096)
        {
            EnemyByCollider.Clear(); // limpeza periódica + teto
            _enemyCacheClearAt = now + 5f;
        }
        int id = c.GetInstanceID();
        EnemyController e;
        if (!EnemyByCollider.TryGetValue(id, out e))
            EnemyByCollider[id] = e = c.GetComponentInParent<EnemyController>();
        return e;
    }

    private static bool IsAlive(EnemyController enemy)
    {
        return enemy != null && !enemy.isDead && enemy.isActiveAndEnabled;
    }

    private void FindTarget()
    {
        CleanupIgnored();
        var prev = _target;
        bool ranged = CombatConfig.IsRanged(EquippedWeapon);
        // Mais próximos primeiro; só varre o raio de fúria inteiro se não achar nada perto.
        float cap = Mathf.Max(2f, CombatConfig.RageSearchRadius);
        // The near pass runs first. The wide pass runs only when the near one finds no reachable
        // monster and the cap exceeds 8 m.
        if (!SearchRadius(Mathf.Min(NearSearchRadius, cap), ranged) && cap > NearSearchRadius)
            SearchRadius(cap, ranged);
        // Troca de alvo zera o relógio de "desistir da perseguição".
        if (_target != prev) _progressAt = Time.time;
    }

    private bool SearchRadius(float radius, bool ranged)
    {
        Vector3 eye = transform.position;
        int count = Physics.OverlapSphereNonAlloc(eye, radius, Hits, EnemyMask, QueryTriggerInteraction.Collide);
        _candidates.Clear();
        for (int i = 0; i < count; i++)
        {
            var col = Hits[i];
            if (col == null) continue;
            var enemy = col.GetComponentInParent<EnemyController>();
            if (!IsAlive(enemy) || _ignoredUntil.ContainsKey(enemy)) continue;
            float sqr = (col.bounds.ClosestPoint(eye) - eye).sqrMagnitude;
            // Scaling the squared distance by 0.7 keeps the current target unless another is
            // clearly closer. With the current one at 5 m (25 becomes 17.5), a rival must be
            // nearer than about 4.18 m.
            if (enemy == _target) sqr *= 0.7f; // preferência pelo alvo atual
            // Um candidato por monstro, ficando com a parte mais próxima dele (monstros com vários colliders).
            int existing = -1;
            for (int k = 0; k < _candidates.Count; k++)
                if (_candidates[k].Enemy == enemy) { existing = k; break; }
            if (existing < 0) _candidates.Add(new Candidate { Enemy = enemy, Collider = col, Sqr = sqr });
            else if (sqr < _candidates[existing].Sqr) _candidates[existing] = new Candidate { Enemy = enemy, Collider = col, Sqr = sqr };
        }
        System.Array.Clear(Hits, 0, count);
        _candidates.Sort((a, b) => a.Sqr.CompareTo(b.Sqr));
        int checks = 0;
        foreach (var c in _candidates)
        {
            // checks is counted per radius pass, so one FindTarget may run up to 8 fresh reach
            // tests. A candidate past the limit with no cached answer is skipped this pass, not
            // stored as unreachable.
            if (!CanReach(c.Enemy, c.Collider, ranged, ref checks)) continue;
            _target = c.Enemy;
            _targetCollider = c.Collider;
            _candidates.Clear();
            return true;
        }
        _candidates.Clear();
        _target = null;
        _targetCollider = null;
        return false;
    }

    /// <summary>
    /// O monstro está ao alcance? Sem isto o gnomo escolhia um monstro em outro piso e não o alcançava.
    /// O resultado fica em cache por monstro, com um limite de checagens por busca.
    /// </summary>
    private bool CanReach(EnemyController enemy, Collider collider, bool ranged, ref int checks)
    {
        // Cached answers also match on ranged, so switching between melee and ranged weapons
        // forces a fresh test.
        if (_reach.TryGetValue(enemy, out var cached) && cached.Ranged == ranged && Time.time < cached.Until)
            return cached.Ok;
        if (checks >= MaxReachChecksPerSearch) return false; // reavalia na próxima busca
        checks++;
        bool ok = ComputeReach(enemy, collider, ranged);
        _reach[enemy] = new ReachInfo { Ok = ok, Ranged = ranged, Until = Time.time + ReachCacheSeconds };
        return ok;
    }

    private bool ComputeReach(EnemyController enemy, Collider collider, bool ranged)
    {
        float vertical = ranged ? RangedVerticalReach : MeleeVerticalReach;
        float reach = Mathf.Max(0.5f, ranged ? CombatConfig.RangedRange : CombatConfig.MeleeRange);
        Vector3 eye = transform.position;
        Vector3 foot = enemy.transform.position;
        Bounds b = collider != null && collider.enabled ? collider.bounds : new Bounds(foot, Vector3.one);

        // The second test rejects a monster whose bottom is more than the vertical reach above the
        // sampled navmesh point.
        if (NavMesh.SamplePosition(foot, out var navEnemy, vertical, -1)
            && b.min.y - navEnemy.position.y <= vertical)
        {
            // Monstro sobre o navmesh: caminho normal a partir do gnomo.
            if (!NavMesh.SamplePosition(eye, out var navMe, 1.5f, -1)) return true; // fora do navmesh: deixa a perseguição decidir
            if (!NavMesh.CalculatePath(navMe.position, navEnemy.position, -1, _path)) return false;
            if (_path.status == NavMeshPathStatus.PathComplete) return true;
            if (_path.status != NavMeshPathStatus.PathPartial) return false;
            // Caminho parcial: só aceita se o último ponto alcançável ficar junto ao alvo.
            var corners = _path.corners;
            if (corners.Length == 0) return false;
            var last = corners[corners.Length - 1];
            // Example: with reach 1.5, the last corner may be up to 2 m from the monster's nearest
            // face horizontally, and within the vertical reach.
            Vector3 gap = b.ClosestPoint(last) - last;
            float closeVert = Mathf.Abs(gap.y);
            gap.y = 0f;
            return gap.magnitude <= reach + 0.5f && closeVert <= vertical;
        }

        // Fora do navmesh: aceita se houver chão logo abaixo do alvo.
        if (!TryGroundBelow(b, enemy.transform, out float groundY)) return false;
        if (b.min.y - groundY > vertical) return false;    // sem piso perto embaixo dele
        // Ranged attacks may reach an upper floor. Melee may not.
        if (!ranged && groundY - eye.y > vertical) return false; // andar acima: corpo a corpo não alcança
        return true;
    }

    /// <summary>Mede, com um raycast de 12 m para baixo a partir do <paramref name="bounds"/> do monstro,
    /// a altura do piso sólido mais próximo.</summary>
    private static bool TryGroundBelow(Bounds bounds, Transform ignore, out float groundY)
    {
        groundY = 0f;
        Vector3 from = new Vector3(bounds.center.x, bounds.min.y + 0.3f, bounds.center.z);
        int n = Physics.RaycastNonAlloc(from, Vector3.down, GroundHits, 12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            // Hits rejected by PhysicsUtil.IsSolid are skipped, and the nearest remaining one sets
            // groundY.
            if (!PhysicsUtil.IsSolid(GroundHits[i].collider, ignore)) continue;
            if (GroundHits[i].distance >= best) continue;
            best = GroundHits[i].distance;
            groundY = GroundHits[i].point.y;
        }
        return best < float.MaxValue;
    }

    private void CleanupIgnored()
    {
        _cleanup.Clear();
        foreach (var kv in _ignoredUntil)
            if (kv.Key == null || Time.time >= kv.Value) _cleanup.Add(kv.Key);
        foreach (var e in _cleanup) _ignoredUntil.Remove(e);

        // Monstros mortos saem da contagem de desistências.
        _cleanup.Clear();
        foreach (var kv in _giveUps)
            if (!IsAlive(kv.Key)) _cleanup.Add(kv.Key);
        foreach (var e in _cleanup) _giveUps.Remove(e);

        // The reach cache is pruned only past 64 entries, and only of expired or destroyed keys.
        if (_reach.Count > 64)
        {
            _cleanup.Clear();
            foreach (var kv in _reach)
                if (kv.Key == null || Time.time >= kv.Value.Until) _cleanup.Add(kv.Key);
            foreach (var e in _cleanup) _reach.Remove(e);
        }
    }

    /// <summary>Desiste de um monstro por um tempo, com cooldown crescente (dobra a cada tentativa seguida, até o teto).</summary>
    private void GiveUpOn(EnemyController enemy, string reason)
    {
        if (enemy == null) return;
        _giveUps.TryGetValue(enemy, out int s); int strikes = s + 1; _giveUps[enemy] = strikes;
        float baseIgnore = Mathf.Max(1f, CombatConfig.GiveUpIgnoreSeconds);
        // The cooldown doubles per give-up, with the shift capped at 6 (x64), then is clamped to
        // the larger of base and max. With base 5 s and max 60 s it goes 5, 10, 20, 40, 60, 60.
        // Strike counts are dropped only when the monster dies, so they keep growing across
        // searches.
        float ignore = Mathf.Min(Mathf.Max(baseIgnore, CombatConfig.GiveUpIgnoreMaxSeconds), baseIgnore * (1 << Mathf.Min(strikes - 1, 6)));
        _ignoredUntil[enemy] = Time.time + ignore;
        // Drops the cached reach so the monster is tested again once the ignore time ends.
        _reach.Remove(enemy);
        if (Plugin.VerboseLog) // verbose (pode repetir a cada busca com monstro que não alcança)
            Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Worker.Kind)} desistiu de um monstro ({reason}), ignora por {ignore:0} s.");
        _target = null;
        _targetCollider = null;
        _nextSearch = 0f;
        Worker.Mover.ResetPath();
    }

    // ---- cálculo de combate (do gnomo) ----

    private WeaponDataSO EquippedWeapon
    {
        get
        {
            if (Worker == null) return null;
            return ItemInfo.Get(Worker.WeaponItemId) as WeaponDataSO;
        }
    }

    /// <summary>DPS esperado do gnomo: dano × (1 + projéteis extras esperados) ÷ cadência, onde a cadência é o
    /// maior entre o cooldown e a janela de ataque (preparação + intervalo da rajada).</summary>
    public float EstimatedDps
    {
        get
        {
            var weapon = EquippedWeapon;
            bool ranged = CombatConfig.IsRanged(weapon);
            var style = WeaponFamilies.StyleOf(weapon);
            float damage = weapon != null && weapon.BaseDamage > 0f
                ? weapon.BaseDamage * Mathf.Max(0f, CombatConfig.WeaponDamageMultiplier)
                : Mathf.Max(0f, CombatConfig.FistDamage);
            damage *= TeamTomes.AttackMultiplier;
            if (Worker != null) damage *= Worker.ExtraLevelDamageMultiplier;
            float extra = ranged ? TeamTomes.ExpectedExtraProjectiles(style) : 0f;
            // Same cycle formula as Attack, using the expected rather than the rolled extra count,
            // so the two must change together. Damage 10, 0.5 expected extras, windup 0.4,
            // cooldown 0.8: cycle max(0.8, 0.6) = 0.8, DPS 10 × 1.5 / 0.8 = 18.75.
            float cycle = Mathf.Max(CombatConfig.AttackCooldown(ranged), CombatConfig.WindupFor(style) + extra * 0.1f + 0.15f);
            if (cycle <= 0f) return 0f;
            return damage * (1f + extra) / cycle;
        }
    }

    private void Fight(float dt)
    {
        var mover = Worker.Mover;
        var weapon = EquippedWeapon;
        bool ranged = CombatConfig.IsRanged(weapon);
        float reach = Mathf.Max(0.5f, ranged ? CombatConfig.RangedRange : CombatConfig.MeleeRange);
        Vector3 eye = transform.position;
        Vector3 foot = _target.transform.position;
        Bounds b = _targetCollider != null && _targetCollider.enabled ? _targetCollider.bounds : new Bounds(foot, Vector3.one);

        Vector3 nearest = b.ClosestPoint(eye);
        // Distância no plano do chão até o ponto mais próximo do alvo; a altura é checada à parte.
        Vector3 flat = nearest - eye;
        float vert = Mathf.Abs(flat.y);
        flat.y = 0f;
        float dist = flat.magnitude;

        // Em preparação de um ataque: não persegue nem conta "parado"; fica virado para o alvo.
        if (IsWindingUp)
        {
            // Resetting _progressAt keeps the chase give-up timer from running while the gnome
            // stands still winding up.
            _progressAt = Time.time;
            RestoreSpeed();
            mover.FaceTowards(foot);
            return;
        }

        bool canHit = dist <= reach && vert <= (ranged ? RangedVerticalReach : MeleeVerticalReach);
        // À distância não se atira através do cenário.
        if (canHit && ranged && PhysicsUtil.IsBlocked(eye + Vector3.up * 0.8f, b.center, transform)) canHit = false;

        if (!canHit)
        {
            // Chase speed applies only while out of reach. It is restored as soon as the gnome can
            // hit or starts winding up.
            ApplySpeed();
            // Desiste se a perseguição não progride por tempo demais.
            if (Time.time - _progressAt > Mathf.Max(2f, CombatConfig.ChaseGiveUpSeconds))
            {
                GiveUpOn(_target, "perseguição sem alcançar");
                return;
            }
            // Distância de parada medida até o pé do alvo, descontando a espessura horizontal dele.
            Vector3 depth = b.center - nearest;
            depth.y = 0f;
            // Stop distance is measured to the monster's foot, so the horizontal depth from its
            // nearest face to its center is added. Reach 6 and depth 1: the gnome stops 5.8 m from
            // the foot, about 4.8 m from the nearest face.
            float stopDistance = Mathf.Max(0.4f, reach * 0.8f + depth.magnitude);
            // Sem linha de visão: chega tão perto quanto um ataque corpo a corpo.
            if (ranged && PhysicsUtil.IsBlocked(eye + Vector3.up * 0.8f, b.center, transform))
                stopDistance = Mathf.Max(0.4f, CombatConfig.MeleeRange + depth.magnitude);
            mover.MoveTo(foot, stopDistance, dt);
            if (mover.GaveUp) GiveUpOn(_target, "sem caminho");
            return;
        }

        _progressAt = Time.time;
        RestoreSpeed();
        mover.FaceTowards(foot);
        if (Time.time >= _nextAttack) Attack(weapon, ranged, b);
    }

    /// <summary>Agenda o(s) ataque(s): o golpe/tiro principal e, à distância, os projéteis extras dos Tomos,
    /// distribuídos entre os monstros à vista. Cada golpe é resolvido à parte no seu instante, e os clientes
    /// com o mod recebem o efeito visual.</summary>
    private void Attack(WeaponDataSO weapon, bool ranged, Bounds bounds)
    {
        var style = WeaponFamilies.StyleOf(weapon);
        float windup = CombatConfig.WindupFor(style);
        int extra = ranged ? TeamTomes.RollExtraProjectiles(style) : 0;
        float spread = 0.1f; // intervalo entre os projéteis da rajada
        // The next attack waits at least until the last shot of this burst is released, plus 0.15
        // s. Cooldown 1.0, windup 0.5, 3 extras: max(1.0, 0.5 + 0.3 + 0.15) = 1.0.
        _nextAttack = Time.time + Mathf.Max(CombatConfig.AttackCooldown(ranged), windup + extra * spread + 0.15f);
        float damage = weapon != null && weapon.BaseDamage > 0f
            ? weapon.BaseDamage * Mathf.Max(0f, CombatConfig.WeaponDamageMultiplier)
            : Mathf.Max(0f, CombatConfig.FistDamage);
        damage *= TeamTomes.AttackMultiplier;
        var w = Worker;
        if (w != null) damage *= w.ExtraLevelDamageMultiplier;
        // Weapons with type None deal Melee damage.
        var dmgType = weapon != null && weapon.WType != WeaponDataSO.WeaponType.None ? weapon.WType : WeaponDataSO.WeaponType.Melee;
        var target = _target;
        if (!IsAlive(target)) return;

        Vector3 origin = transform.position;
        // The same 0.55 m hand height is used in FindShootable, so its line-of-sight test matches
        // where shots start.
        Vector3 eye = origin + Vector3.up * 0.55f; // ataques saem da "mão"
        float speed = CombatConfig.ProjectileSpeedFor(style);
        int maxProj = Mathf.Min(extra, MaxShotLineChecks);
        var burst = TakeBurst();
        burst.Targets.Add(new Candidate { Enemy = target, Collider = _targetCollider, NetId = target.netId });
        if (maxProj > 0)
        {
            // Alvos extras: os monstros mais próximos à vista.
            FindShootable(target, maxProj);
            foreach (var c in _shootable) burst.Targets.Add(c);
            _shootable.Clear();
        }
        // Per-shot details for clients cover at most MaxShotLineChecks extras. Further shots still
        // deal damage and are only counted in Extra.
        uint[] extraIds = maxProj > 0 ? new uint[maxProj] : null;
        Vector3[] extraPos = maxProj > 0 ? new Vector3[maxProj] : null;
        float[] extraTravels = maxProj > 0 ? new float[maxProj] : null;
        Vector3 aim = Vector3.zero;
        float travel = 0f;
        float start = Time.time;
        for (int j = 0; j <= extra; j++)
        {
            // Shot 0 goes to the main target. Shots 1..maxProj cycle through Targets, and any
            // beyond maxProj go to the main target. With maxProj 3 and one extra monster found,
            // the order is main, extra, main, extra.
            Candidate tgt = j <= maxProj ? burst.Targets[j % burst.Targets.Count] : burst.Targets[0];
            var b = tgt.Enemy == target ? bounds : BoundsOf(tgt.Enemy, tgt.Collider);
            // Ranged shots aim at the body center. Melee aims at the point nearest a spot 0.6 m
            // above the gnome.
            Vector3 point = ranged ? b.center : b.ClosestPoint(origin + Vector3.up * 0.6f);
            // Flight time is clamped to 0.05–2 s. Melee has no flight, so it lands on release.
            float flight = ranged ? Mathf.Clamp(Vector3.Distance(eye, point) / speed, 0.05f, 2f) : 0f;
            float releaseAt = start + windup + j * spread;
            _pending.Add(new PendingHit { Enemy = tgt.Enemy, Collider = tgt.Collider, EnemyNetId = tgt.Enemy.netId, Damage = damage, Type = dmgType, ReleaseAt = releaseAt, ImpactAt = releaseAt + flight, Aim = point, Burst = burst, Melee = !ranged });
            burst.Pending++;
            if (j == 0) { aim = point; travel = flight; }
            else if (extraIds != null && j - 1 < maxProj) { extraIds[j - 1] = tgt.Enemy.netId; extraPos[j - 1] = point; extraTravels[j - 1] = flight; }
        }

        uint attackerNetId = _identity != null ? _identity.netId : 0;
        // Without a network id no visual is sent, but the queued hits still resolve.
        if (attackerNetId != 0)
        {
            var msg = new GnomeAttackMsg
            {
                NetId = attackerNetId, Style = style,
                TargetNetId = target.netId, TargetPos = aim, Windup = windup, Travel = travel,
                Hit = damage > 0f, Extra = (byte)extra, ExtraInterval = spread,
                ExtraNetIds = extraIds, ExtraPos = extraPos, ExtraTravel = extraTravels,
            };
            GnomeNet.SendToModded(msg, 0);
        }
    }

    private static Bounds BoundsOf(EnemyController enemy, Collider collider)
    {
        return collider != null && collider.enabled ? collider.bounds : new Bounds(enemy.transform.position, Vector3.one);
    }

    /// <summary>
    /// Até <paramref name="max"/> monstros diferentes no alcance de tiro, excluindo <paramref name="skip"/>,
    /// em ordem de proximidade do gnomo e com linha de visão livre a partir da "mão".
    /// </summary>
    private void FindShootable(EnemyController skip, int max)
    {
        _shootable.Clear();
        _shootIndex.Clear();
        if (max <= 0) return;
        Vector3 eye = transform.position;
        Vector3 shootFrom = eye + Vector3.up * 0.55f;
        float shootRange = Mathf.Max(0.5f, CombatConfig.RangedRange);
        // The 1 m margin is only for the sphere query. The exact horizontal and vertical limits
        // are checked below.
        int n = Physics.OverlapSphereNonAlloc(eye, shootRange + 1f, Hits, EnemyMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
        {
            var col = Hits[i];
            if (col == null) continue;
            var enemy = EnemyOf(col);
            if (!IsAlive(enemy) || enemy == skip || _ignoredUntil.ContainsKey(enemy)) continue;
            Vector3 aim = col.bounds.ClosestPoint(eye);
            Vector3 flat = aim - eye;
            float vert = Mathf.Abs(flat.y);
            flat.y = 0f;
            if (flat.magnitude > shootRange || vert > RangedVerticalReach) continue;
            // Um candidato por monstro, com a parte mais próxima dele.
            float sqr = (aim - eye).sqrMagnitude;
            Candidate c = new Candidate { Enemy = enemy, Collider = col, Sqr = sqr, NetId = enemy.netId };
            if (_shootIndex.TryGetValue(enemy, out int idx))
            {
                if (sqr < _shootable[idx].Sqr) _shootable[idx] = c;
            }
            else
            {
                _shootIndex[enemy] = _shootable.Count;
                _shootable.Add(c);
            }
        }
        System.Array.Clear(Hits, 0, n);
        // Indices in _shootIndex stop matching once the list is sorted and compacted.
        _shootIndex.Clear();
        _shootable.Sort((a, b) => a.Sqr.CompareTo(b.Sqr));
        int kept = 0;
        int examined = 0;
        // Line-of-sight raycasts are spent only on the 8 nearest. Survivors are compacted in place
        // at the front of the list.
        for (int i = 0; i < _shootable.Count && kept < max && examined < MaxShotLineChecks; i++)
        {
            var c = _shootable[i];
            examined++;
            if (PhysicsUtil.IsBlocked(shootFrom, BoundsOf(c.Enemy, c.Collider).center, transform)) continue;
            _shootable[kept++] = c;
        }
        if (_shootable.Count > kept) _shootable.RemoveRange(kept, _shootable.Count - kept);
    }

    /// <summary>Índice do alvo vivo da <paramref name="burst"/> mais próximo de <paramref name="aim"/>
    /// (dentro de <see cref="RedirectRadius"/>), ou -1.</summary>
    private int NearestBurstTargetTo(Burst burst, Vector3 aim)
    {
        int best = -1;
        float bestSqr = RedirectRadius * RedirectRadius;
        for (int i = 0; burst != null && i < burst.Targets.Count; i++)
        {
            var t = burst.Targets[i];
            // The netId check skips a controller whose network id changed since the burst was
            // built. Distances are compared squared against RedirectRadius² (16).
            if (!IsAlive(t.Enemy) || t.Enemy.netId != t.NetId || _ignoredUntil.ContainsKey(t.Enemy)) continue;
            float sqr = (BoundsOf(t.Enemy, t.Collider).center - aim).sqrMagnitude;
            if (sqr >= bestSqr) continue;
            bestSqr = sqr;
            best = i;
        }
        return best;
    }

    private void Resolve(PendingHit p)
    {
        var enemy = p.Enemy;
        var targetGone = !IsAlive(enemy) || enemy.netId != p.EnemyNetId;
        // Tiro cujo alvo morreu/sumiu: redireciona para outro alvo vivo da rajada perto do ponto mirado.
        if (targetGone && !p.Melee && p.Damage > 0f)
        {
            int swap = NearestBurstTargetTo(p.Burst, p.Aim);
            if (swap >= 0)
            {
                var t = p.Burst.Targets[swap];
                p.Enemy = enemy = t.Enemy;
                p.Collider = t.Collider;
                p.EnemyNetId = t.NetId;
                targetGone = false;
            }
        }
        if (targetGone || p.Damage <= 0f)
        {
            if (p.Melee) SendResult(AttackResult.Missed);
            return;
        }
        if (p.Melee)
        {
            // Corpo a corpo: o monstro ainda precisa estar ao alcance no instante do golpe.
            Vector3 eye = transform.position;
            Bounds bnd = p.Collider != null && p.Collider.enabled ? p.Collider.bounds : new Bounds(enemy.transform.position, Vector3.one);
            Vector3 offset = bnd.ClosestPoint(eye) - eye;
            float vert = Mathf.Abs(offset.y);
            offset.y = 0f;
            // The strike window is wider than the one that starts the swing (+0.8 m horizontally,
            // 3 m against 2.5 m vertically), so a monster that shifts a little during the windup
            // is still hit. Ranged hits get no range check at impact.
            if (offset.magnitude > Mathf.Max(0.5f, CombatConfig.MeleeRange) + 0.8f || vert > 3f)
            {
                SendResult(AttackResult.Missed);
                return;
            }
            SendResult(AttackResult.Hit);
        }
        try
        {
            // Status effects get the base p.Damage, not the conditionally multiplied value, and
            // are skipped if the damage killed the monster.
            float scaledDamage = p.Damage * TeamTomes.ConditionalDamageMultiplier(enemy, transform.position);
            enemy.UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(new DamageResult(scaledDamage, false), p.Type, _identity);
            if (IsAlive(enemy)) TeamTomes.TryApplyStatusEffects(enemy, p.Type, p.Damage, _identity);
        }
        catch (Exception ex)
        {
            LogError("aplicar dano no monstro", ex);
        }
        // Provoca o alvo principal uma vez por rajada.
        if (IsBurstMainTarget(p.Burst, enemy) && FirstHitOfBurst(p.Burst, enemy))
            EnemyTargeting.Provoke(enemy, Vitals);
    }

    /// <summary>O <paramref name="enemy"/> é o alvo principal da rajada (ou não há rajada)?</summary>
    private static bool IsBurstMainTarget(Burst burst, EnemyController enemy)
    {
        // With no burst, or an empty one, every hit counts as the main target.
        if (burst == null || burst.Targets.Count == 0) return true;
        return ReferenceEquals(burst.Targets[0].Enemy, enemy);
    }

    /// <summary>
    /// Primeiro acerto da rajada neste monstro? Marca-o como provocado.
    /// </summary>
    private static bool FirstHitOfBurst(Burst burst, EnemyController enemy)
    {
        if (burst == null) return true;
        for (int i = 0; i < burst.Provoked.Count; i++)
            if (ReferenceEquals(burst.Provoked[i], enemy)) return false;
        burst.Provoked.Add(enemy);
        return true;
    }

    private void SendResult(AttackResult result)
    {
        uint netId = _identity != null ? _identity.netId : 0;
        if (netId == 0)
        {
            return;
        }
        GnomeNet.SendToModded(new GnomeAttackResultMsg { NetId = netId, Result = result });
    }
    private void ApplySpeed()
    {
        var mover = Worker != null ? Worker.Mover : null;
        // Clamped to 0.1 so a zero or negative setting never stops the gnome.
        if (mover != null) mover.CombatSpeedMultiplier = Mathf.Max(0.1f, CombatConfig.RageSpeedMultiplier);
    }

    private void RestoreSpeed()
    {
        var mover = Worker != null ? Worker.Mover : null;
        if (mover != null) mover.CombatSpeedMultiplier = 1f;
    }

    private void LeaveCombat()
    {
        RestoreSpeed();
        _target = null;
        _targetCollider = null;
    }

    /// <summary>Interrompem o combate (alvo e velocidade) quando o gnomo passa a outra ação.</summary>
    public void PauseForPotion() { LeaveCombat(); }
    public void PauseForRevive() { LeaveCombat(); }
    public void PauseForHorn() { LeaveCombat(); }

    private void LogError(string what, Exception ex)
    {
        if (Time.unscaledTime < _nextErrorLog) return;
        // Uses unscaled time, so throttling still works when the game is paused. Logs at most one
        // error per gnome every 10 s.
        _nextErrorLog = Time.unscaledTime + 10f;
        Plugin.Log.LogError($"Gnomes: erro ({what}): {ex}");
    }

    private sealed class Burst
    {
        public int Pending;
        public readonly List<Candidate> Targets = new List<Candidate>();
        public readonly List<EnemyController> Provoked = new List<EnemyController>();
    }

    private struct Candidate
    {
        public EnemyController Enemy;
        public Collider Collider;
        public float Sqr;
        public uint NetId;
    }

    private struct PendingHit
    {
        public EnemyController Enemy;
        public Collider Collider;
        public uint EnemyNetId;
        public float Damage;
        public WeaponDataSO.WeaponType Type;
        public float ReleaseAt;
        public float ImpactAt;
        public Vector3 Aim;
        public Burst Burst;
        public bool Melee;
        public bool Released;
    }

    private struct ReachInfo
    {
        public bool Ok;
        public bool Ranged;
        public float Until;
    }
}
