// Stand-in for the game's enemies: controller with health and status effects, chase-and-hit behaviours, targets, waves, damage types.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

public enum DamageableType
{
    Player,
    Normal,
    Elite,
    Boss
}

public enum DamageType
{
    Physical,
    Materials,
    Player
}

public struct DamageResult
{
    public float Damage;
    public bool IsCritical;

    public DamageResult(float _Damage, bool _IsCritical)
    {
        Damage = _Damage;
        IsCritical = _IsCritical;
    }
}

/// <summary>Anything enemies and players can hurt.</summary>
public interface IDamageable
{
    IDamageable Owner { get; }
    DamageableType Type { get; }
    bool CanTakeDamage(DamageType _Type);
    void ServerApplyDamage(DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Attacker);
}

public enum EnemyTargetType
{
    None,
    Player,
    Companion,
    Wall,
    King
}

public struct EnemyTarget
{
    public EnemyTargetType Type;
    public Transform Transform;
    public Vector3 WorldPosition;
    public FirstPersonController Player;
    public WallStats WallStats;
    public King King;
    public IDamageable Companion;
}

public class EnemyDataSO : ScriptableObject
{
    public enum BehaviourKind
    {
        Melee,
        LineOfSight,
        MovingShooter,
        Explode
    }

    public string ID;
    public DamageableType EnemyType = DamageableType.Normal;
    public BehaviourKind Behaviour;
    public float MaxHealth = 50f;
    public float MoveSpeed = 3f;
    public float AggroRange = 12f;
    public float LoseAggroRange = 18f;
    public float Damage = 10f;
    public float AttackRange = 1.8f;
    public float AttackCooldown = 1.2f;
}

/// <summary>An enemy: health, status effects, death; its behaviour picks targets and attacks.</summary>
public class EnemyController : NetworkBehaviour, IDamageable
{
    private struct ActiveEffect
    {
        public StatusEffectData Data;
        public NetworkIdentity Source;
        public float Until;
    }

    public EnemyDataSO EnemyDataSO;
    public BaseEnemyBehaviour currentEnemyBehaviour;
    public bool SiegeMode;
    public bool isDead;
    public float currentHealth;
    public float maxHealth;
    private readonly List<ActiveEffect> _effects = new List<ActiveEffect>();
    private float _removeAt;

    public IDamageable Owner => this;
    public DamageableType Type => EnemyDataSO != null ? EnemyDataSO.EnemyType : DamageableType.Normal;

    /// <summary>Slow and freeze effects scale movement.</summary>
    public float SpeedMultiplier
    {
        get
        {
            float m = 1f;
            foreach (ActiveEffect e in _effects)
            {
                if (e.Data.Type == StatusEffectType.Frozen) m = 0f;
                else if (e.Data.Type == StatusEffectType.Slow) m *= Mathf.Clamp01(1f - e.Data.Value);
            }
            return m;
        }
    }

    private void Start()
    {
        float difficulty = DifficultyManager.Instance != null ? DifficultyManager.Instance.GetDifficulty() : 1f;
        maxHealth = (EnemyDataSO != null ? EnemyDataSO.MaxHealth : 50f) * difficulty;
        currentHealth = maxHealth;
        if (currentEnemyBehaviour == null) currentEnemyBehaviour = GetComponent<BaseEnemyBehaviour>();
    }

    private void Update()
    {
        if (isDead)
        {
            if (NetworkServer.active && Time.time >= _removeAt) NetworkServer.Destroy(gameObject);
            return;
        }
        for (int i = _effects.Count - 1; i >= 0 && !isDead; i--)
        {
            ActiveEffect e = _effects[i];
            if (Time.time >= e.Until) { _effects.RemoveAt(i); continue; }
            if (e.Data.Type == StatusEffectType.Burn || e.Data.Type == StatusEffectType.Poison)
                UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(new DamageResult(e.Data.Value * Time.deltaTime, false), e.Data.WeaponType, e.Source);
        }
    }

    public float GetHealthPercentage()
    {
        return maxHealth > 0f ? currentHealth / maxHealth : 0f;
    }

    public bool CanTakeDamage(DamageType _Type)
    {
        return !isDead;
    }

    public void ServerApplyDamage(DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Attacker)
    {
        UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(_Damage, _WeaponType, _Attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Attacker)
    {
        if (isDead || !(_Damage.Damage > 0f)) return;
        FirstPersonController attacker = _Attacker != null ? _Attacker.GetComponent<FirstPersonController>() : null;
        if (attacker != null && currentEnemyBehaviour != null) currentEnemyBehaviour.lastAttacker = attacker;
        currentHealth = Mathf.Max(0f, currentHealth - _Damage.Damage);
        if (currentHealth <= 0f) Die();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_ApplyEffect__StatusEffectData__NetworkIdentity(StatusEffectData _Effect, NetworkIdentity _Source)
    {
        if (isDead || _Effect == null || _Effect.Duration <= 0f) return;
        _effects.Add(new ActiveEffect { Data = _Effect, Source = _Source, Until = Time.time + _Effect.Duration });
    }

    private void Die()
    {
        isDead = true;
        _effects.Clear();
        _removeAt = Time.time + 2f;
        if (NetworkHelper.Instance != null) NetworkHelper.Instance.syncEnemiesKilled++;
        EnemyManager manager = LevelManager.Instance != null ? LevelManager.Instance.EnemyManager : null;
        if (manager != null) manager.OnEnemyDied(this);
    }

    /// <summary>A reachable spot on the ground near the position (the walkable ground ends at the navmesh).</summary>
    public bool TryGetValidPathPosition(Vector3 _Position, out Vector3 _PathPosition)
    {
        _PathPosition = _Position;
        if (!NavMesh.SamplePosition(_Position, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return false;
        var path = new NavMeshPath();
        if (!NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete)
            return false;
        _PathPosition = hit.position;
        return true;
    }
}

/// <summary>
/// Chase and hit: each frame ExecuteBehaviour keeps a valid target (SelectTarget, TryTargetClosestPlayerOrCompanion,
/// IsCurrentTargetValid), walks toward it and attacks in range.
/// </summary>
public class BaseEnemyBehaviour : NetworkBehaviour
{
    public class AttackStats
    {
        public float attackRange = 1.8f;
        public float damage = 10f;
        public float cooldown = 1.2f;
    }

    public EnemyController controller;
    public AttackStats attackStats = new AttackStats();
    public EnemyTarget currentTarget;
    public FirstPersonController lastAttacker;
    public float lastTargetCheck;
    public float targetCheckInterval = 1f;
    /// <summary>Enemies never go after anything left of the cave entrance (x).</summary>
    public float caveEntrance = float.NegativeInfinity;
    protected float lastAttack = float.NegativeInfinity;

    public Transform Transform => transform;

    protected virtual void Start()
    {
        if (controller == null) controller = GetComponent<EnemyController>();
        if (controller != null && controller.EnemyDataSO != null)
        {
            EnemyDataSO data = controller.EnemyDataSO;
            attackStats = new AttackStats { attackRange = data.AttackRange, damage = data.Damage, cooldown = data.AttackCooldown };
        }
    }

    private void Update()
    {
        if (!NetworkServer.active || controller == null || controller.isDead) return;
        ExecuteBehaviour();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteBehaviour()
    {
        if (!IsCurrentTargetValid())
        {
            lastTargetCheck = Time.time;
            SetTarget(SelectTarget());
        }
        else if (Time.time - lastTargetCheck >= targetCheckInterval)
        {
            lastTargetCheck = Time.time;
            TryTargetClosestPlayerOrCompanion();
        }
        if (currentTarget.Type == EnemyTargetType.None) return;
        Act(TargetPosition());
    }

    public void SetTarget(EnemyTarget _Target)
    {
        currentTarget = _Target;
    }

    /// <summary>A player in aggro range (not in siege), else the standing wall, else the King.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public EnemyTarget SelectTarget()
    {
        FirstPersonController player = ClosestPlayer();
        if (player != null) return PlayerTarget(player);
        LevelManager level = LevelManager.Instance;
        if (level == null) return default;
        WallStats wall = level.Wall != null ? level.Wall.Stats : null;
        if (wall != null && !wall.IsDestroyed)
            return new EnemyTarget { Type = EnemyTargetType.Wall, Transform = wall.transform, WorldPosition = wall.transform.position, WallStats = wall };
        if (level.King != null && !level.King.IsDestroyed)
            return new EnemyTarget { Type = EnemyTargetType.King, Transform = level.King.transform, WorldPosition = level.King.transform.position, King = level.King };
        return default;
    }

    /// <summary>Switches to the closest player in aggro range, if any.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryTargetClosestPlayerOrCompanion()
    {
        if (currentTarget.Type == EnemyTargetType.Player) return;
        FirstPersonController player = ClosestPlayer();
        if (player != null) SetTarget(PlayerTarget(player));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCurrentTargetValid()
    {
        switch (currentTarget.Type)
        {
            case EnemyTargetType.Player:
                FirstPersonController p = currentTarget.Player;
                float lose = controller.EnemyDataSO != null ? controller.EnemyDataSO.LoseAggroRange : 15f;
                return p != null && p.IsAvailable && !controller.SiegeMode
                       && (p.transform.position - transform.position).sqrMagnitude <= lose * lose;
            case EnemyTargetType.Companion:
                return currentTarget.Companion != null && currentTarget.Companion.CanTakeDamage(DamageType.Player);
            case EnemyTargetType.Wall:
                return currentTarget.WallStats != null && !currentTarget.WallStats.IsDestroyed;
            case EnemyTargetType.King:
                return currentTarget.King != null && !currentTarget.King.IsDestroyed;
            default:
                return false;
        }
    }

    /// <summary>Where to walk: the target itself (or its recorded point when it has no transform).</summary>
    protected virtual Vector3 TargetPosition()
    {
        return currentTarget.Transform != null ? currentTarget.Transform.position : currentTarget.WorldPosition;
    }

    /// <summary>Walks toward the target point and attacks once in range and off cooldown.</summary>
    protected virtual void Act(Vector3 target)
    {
        Vector3 aim = currentTarget.Transform != null ? currentTarget.Transform.position : target;
        if ((aim - transform.position).sqrMagnitude > attackStats.attackRange * attackStats.attackRange)
        {
            MoveTowards(target);
            return;
        }
        if (Time.time - lastAttack < attackStats.cooldown) return;
        lastAttack = Time.time;
        Attack();
    }

    protected virtual void Attack()
    {
        Hit(TargetDamageable(), attackStats.damage, WeaponDataSO.WeaponType.Melee);
    }

    protected void MoveTowards(Vector3 target)
    {
        Vector3 flat = new Vector3(target.x, transform.position.y, target.z);
        float speed = (controller.EnemyDataSO != null ? controller.EnemyDataSO.MoveSpeed : 3f) * controller.SpeedMultiplier;
        Vector3 next = Vector3.MoveTowards(transform.position, flat, speed * Time.deltaTime);
        if (NavMesh.SamplePosition(next, out NavMeshHit hit, 2f, NavMesh.AllAreas)) next.y = hit.position.y;
        if ((flat - transform.position).sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat - transform.position);
        transform.position = next;
    }

    protected IDamageable TargetDamageable()
    {
        switch (currentTarget.Type)
        {
            case EnemyTargetType.Player: return currentTarget.Player != null ? currentTarget.Player.PlayerStats : null;
            case EnemyTargetType.Wall: return currentTarget.WallStats;
            case EnemyTargetType.King: return currentTarget.King;
            case EnemyTargetType.Companion:
                return currentTarget.Companion ?? (currentTarget.Transform != null ? currentTarget.Transform.GetComponent<IDamageable>() : null);
            default: return null;
        }
    }

    protected void Hit(IDamageable target, float damage, WeaponDataSO.WeaponType weaponType)
    {
        if (target == null || target is UnityEngine.Object o && o == null) return;
        DamageType type = target.Type == DamageableType.Player ? DamageType.Player : DamageType.Materials;
        if (target.CanTakeDamage(type)) target.ServerApplyDamage(new DamageResult(damage, false), weaponType, controller.netIdentity);
    }

    private FirstPersonController ClosestPlayer()
    {
        if (controller.SiegeMode) return null;
        float range = controller.EnemyDataSO != null ? controller.EnemyDataSO.AggroRange : 12f;
        FirstPersonController best = null;
        float bestSqr = range * range;
        foreach (FirstPersonController p in FirstPersonController.LocalPlayers)
        {
            if (p == null || !p.IsAvailable || p.transform.position.x < caveEntrance) continue;
            float sqr = (p.transform.position - transform.position).sqrMagnitude;
            if (sqr > bestSqr) continue;
            bestSqr = sqr;
            best = p;
        }
        return best;
    }

    private static EnemyTarget PlayerTarget(FirstPersonController p)
    {
        return new EnemyTarget { Type = EnemyTargetType.Player, Transform = p.transform, WorldPosition = p.transform.position, Player = p };
    }
}

public class MeleeBehaviour : BaseEnemyBehaviour
{
}

/// <summary>Shoots arched projectiles at the target while it is in sight and range.</summary>
public class LineOfSightBehaviour : BaseEnemyBehaviour
{
    public Transform bulletSpawn;
    public LayerMask lineOfSightMask = Physics.DefaultRaycastLayers;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasLineOfSight(Transform _TargetTransform)
    {
        if (_TargetTransform == null) return false;
        Vector3 origin = bulletSpawn != null ? bulletSpawn.position : transform.position + Vector3.up;
        Vector3 to = _TargetTransform.position + Vector3.up * 0.5f - origin;
        if (!Physics.Raycast(origin, to.normalized, out RaycastHit hit, Mathf.Min(to.magnitude, attackStats.attackRange), lineOfSightMask, QueryTriggerInteraction.Ignore))
            return true;
        return hit.collider.transform.IsChildOf(_TargetTransform);
    }

    protected override void Act(Vector3 target)
    {
        Transform aim = currentTarget.Transform;
        bool inRange = aim != null && (aim.position - transform.position).sqrMagnitude <= attackStats.attackRange * attackStats.attackRange;
        if (!inRange || !HasLineOfSight(aim))
        {
            MoveTowards(target);
            return;
        }
        if (Time.time - lastAttack < attackStats.cooldown) return;
        lastAttack = Time.time;
        Attack();
    }

    protected override void Attack()
    {
        Vector3 origin = bulletSpawn != null ? bulletSpawn.position : transform.position + Vector3.up;
        ArchedProjectile.Launch(origin, currentTarget.Transform.position + Vector3.up * 0.5f,
            new DamageResult(attackStats.damage, false), WeaponDataSO.WeaponType.Ranged, controller.netIdentity);
    }
}

/// <summary>A shooter that keeps moving to spots around its target.</summary>
public class MovingShooterBehaviour : LineOfSightBehaviour
{
    public float preferredDistance = 8f;

    /// <summary>Walks to the spot around the target recorded with it.</summary>
    protected override Vector3 TargetPosition()
    {
        return currentTarget.WorldPosition;
    }

    /// <summary>A point at the preferred distance from the target, within half the angle either side of this shooter's bearing.</summary>
    public Vector3 GetRandomPositionAroundTarget(Vector3 _TargetPosition, float _Angle)
    {
        Vector3 from = transform.position - _TargetPosition;
        from.y = 0f;
        if (from.sqrMagnitude < 0.0001f) from = Vector3.forward;
        Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-_Angle, _Angle) * 0.5f, 0f) * from.normalized;
        return _TargetPosition + dir * preferredDistance;
    }
}

/// <summary>Runs at the target and explodes, hurting everything damageable around.</summary>
public class ExplodeEnemyBehavior : BaseEnemyBehaviour
{
    public float explosionRadius = 3f;

    protected override void Attack()
    {
        var done = new HashSet<IDamageable>();
        foreach (Collider c in Physics.OverlapSphere(transform.position, explosionRadius))
        {
            IDamageable d = c.GetComponentInParent<IDamageable>();
            if (d != null && !ReferenceEquals(d, controller) && done.Add(d.Owner ?? d)) Hit(d.Owner ?? d, attackStats.damage, WeaponDataSO.WeaponType.Melee);
        }
        IDamageable target = TargetDamageable();
        if (target != null && done.Add(target.Owner ?? target)) Hit(target, attackStats.damage, WeaponDataSO.WeaponType.Melee);
        // The explosion kills the enemy itself.
        controller.UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(new DamageResult(controller.currentHealth, false), WeaponDataSO.WeaponType.Melee, controller.netIdentity);
    }
}

/// <summary>Waves: counts them, spawns enemies and ends a wave (OnEndWave) when its enemies are gone or on demand.</summary>
public class EnemyManager : NetworkBehaviour
{
    public int CurrentWaveIndex;
    public List<EnemyDataSO> enemies = new List<EnemyDataSO>();
    public readonly List<EnemyController> aliveEnemies = new List<EnemyController>();
    public bool waveInProgress;

    public event Action OnEndWave;

    public EnemyDataSO GetEnemyDataByID(string _ID)
    {
        return enemies.Find(e => e != null && e.ID == _ID);
    }

    /// <summary>Builds an enemy from its data (body collider on the Enemy layer, controller, behaviour) and spawns it.</summary>
    public EnemyController ServerSpawnEnemy(EnemyDataSO _Data, Vector3 _Position)
    {
        var go = new GameObject(_Data.ID);
        go.transform.position = _Position;
        go.layer = LayerMask.NameToLayer("Enemy");
        go.AddComponent<NetworkIdentity>();
        var body = go.AddComponent<CapsuleCollider>();
        body.center = Vector3.up;
        body.height = 2f;
        body.radius = 0.5f;
        EnemyController enemy = go.AddComponent<EnemyController>();
        enemy.EnemyDataSO = _Data;
        switch (_Data.Behaviour)
        {
            case EnemyDataSO.BehaviourKind.LineOfSight: enemy.currentEnemyBehaviour = go.AddComponent<LineOfSightBehaviour>(); break;
            case EnemyDataSO.BehaviourKind.MovingShooter: enemy.currentEnemyBehaviour = go.AddComponent<MovingShooterBehaviour>(); break;
            case EnemyDataSO.BehaviourKind.Explode: enemy.currentEnemyBehaviour = go.AddComponent<ExplodeEnemyBehavior>(); break;
            default: enemy.currentEnemyBehaviour = go.AddComponent<MeleeBehaviour>(); break;
        }
        enemy.currentEnemyBehaviour.controller = enemy;
        NetworkServer.Spawn(go);
        aliveEnemies.Add(enemy);
        waveInProgress = true;
        return enemy;
    }

    public void OnEnemyDied(EnemyController _Enemy)
    {
        aliveEnemies.Remove(_Enemy);
        if (waveInProgress && aliveEnemies.Count == 0) ServerEndWave();
    }

    public void ServerEndWave()
    {
        waveInProgress = false;
        CurrentWaveIndex++;
        OnEndWave?.Invoke();
    }
}
