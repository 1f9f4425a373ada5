// Stand-in for the game's weapons and projectiles: equipped-item prefabs, the projectile catalogue and flying projectiles that hit.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public enum PlayerClass
{
    None,
    Magic
}

/// <summary>The in-hand prefab of an item.</summary>
public class EquippedItem : MonoBehaviour
{
}

public class EquippedWeapon : EquippedItem
{
    public class WeaponDamage
    {
        public ParticleSystem hitParticlesPrefab;
    }

    public WeaponDamage weaponDamage = new WeaponDamage();
}

public class BowTool : EquippedWeapon
{
    public string arrowID;
}

public class StaffTool : EquippedWeapon
{
    public class MagicProjectileData
    {
        public string projectileID;
        public PlayerClass playerClass;
        public ParticleSystem magicChargeParticle;
        public string magicSoundID;
    }

    public List<MagicProjectileData> projectileData = new List<MagicProjectileData>();
}

public class ThrowableTool : EquippedItem
{
}

/// <summary>Marks a weapon's visual forearm.</summary>
public class HandVisuals : MonoBehaviour
{
}

public class ProjectileManager : MonoBehaviour
{
    public static ProjectileManager Instance { get; private set; }

    /// <summary>Projectile templates by their id.</summary>
    public List<Projectile> projectiles = new List<Projectile>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public Projectile GetProjectileByID(string _ID)
    {
        return projectiles.Find(p => p != null && p.projectileID == _ID);
    }
}

/// <summary>
/// A projectile flies along its velocity (with gravity if any); on the server, the first thing in its path
/// goes to ProcessHit. Whatever the projectile survives (passes through) is not hit again.
/// </summary>
public class Projectile : NetworkBehaviour
{
    public string projectileID;
    public GameObject projectileFX;
    public GameObject impactFX;
    public GameObject muzzleFX;
    public Vector3 velocity;
    public float gravity;
    public float lifeTime = 5f;
    public DamageResult Damage;
    public WeaponDataSO.WeaponType WeaponType;
    public NetworkIdentity SpawnerIdentity;
    private readonly HashSet<Collider> _passed = new HashSet<Collider>();
    private float _dieAt = float.PositiveInfinity;

    public static T Launch<T>(Vector3 _Origin, Vector3 _Velocity, float _Gravity, DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Spawner)
        where T : Projectile
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = _Origin;
        go.AddComponent<NetworkIdentity>();
        T projectile = go.AddComponent<T>();
        projectile.velocity = _Velocity;
        projectile.gravity = _Gravity;
        projectile.Damage = _Damage;
        projectile.WeaponType = _WeaponType;
        projectile.SpawnerIdentity = _Spawner;
        NetworkServer.Spawn(go);
        return projectile;
    }

    private void Start()
    {
        _dieAt = Time.time + lifeTime;
    }

    private void Update()
    {
        if (!NetworkServer.active) return;
        if (Time.time >= _dieAt)
        {
            NetworkServer.Destroy(gameObject);
            return;
        }
        velocity += Vector3.down * gravity * Time.deltaTime;
        Vector3 step = velocity * Time.deltaTime;
        Collider hit = FirstInPath(transform.position, step, out Vector3 point);
        if (hit == null)
        {
            transform.position += step;
            return;
        }
        transform.position = point;
        ProcessHit(hit);
        if (this != null) _passed.Add(hit);
    }

    private Collider FirstInPath(Vector3 from, Vector3 step, out Vector3 point)
    {
        point = from;
        float length = step.magnitude;
        if (length <= 0f) return null;
        RaycastHit[] hits = Physics.RaycastAll(from, step / length, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits)
        {
            Collider c = h.collider;
            if (c == null || _passed.Contains(c)) continue;
            if (SpawnerIdentity != null && c.transform.IsChildOf(SpawnerIdentity.transform)) continue;
            // Triggers only count when they belong to something damageable (hurtboxes).
            if (c.isTrigger && c.GetComponentInParent<IDamageable>() == null) continue;
            point = h.point;
            return c;
        }
        return null;
    }

    public virtual void ProcessHit(Collider _Other)
    {
        NetworkServer.Destroy(gameObject);
    }

    protected static IDamageable DamageableOf(Collider c)
    {
        IDamageable d = c != null ? c.GetComponentInParent<IDamageable>() : null;
        return d != null ? d.Owner ?? d : null;
    }
}

/// <summary>A player's shot: damages the enemy it hits and stops.</summary>
public class PlayerProjectile : Projectile
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ProcessHit(Collider _Other)
    {
        if (DamageableOf(_Other) is EnemyController enemy && enemy.CanTakeDamage(DamageType.Physical))
            enemy.ServerApplyDamage(Damage, WeaponType, SpawnerIdentity);
        NetworkServer.Destroy(gameObject);
    }
}

/// <summary>A player's fire shot: damages the enemy it hits and sets it burning.</summary>
public class PlayerFireProjectile : Projectile
{
    public float burnPerSecond = 5f;
    public float burnSeconds = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ProcessHit(Collider _Other)
    {
        if (DamageableOf(_Other) is EnemyController enemy && enemy.CanTakeDamage(DamageType.Physical))
        {
            enemy.ServerApplyDamage(Damage, WeaponType, SpawnerIdentity);
            enemy.UserCode_ApplyEffect__StatusEffectData__NetworkIdentity(new StatusEffectData
            {
                Type = StatusEffectType.Burn, Chance = 1f, Value = burnPerSecond, Duration = burnSeconds, WeaponType = WeaponType
            }, SpawnerIdentity);
        }
        NetworkServer.Destroy(gameObject);
    }
}

/// <summary>A healing shot: heals the player it hits by its damage amount.</summary>
public class HealingProjectile : Projectile
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ProcessHit(Collider _Other)
    {
        if (DamageableOf(_Other) is PlayerStats stats) stats.ServerHealWithFX(Damage.Damage);
        NetworkServer.Destroy(gameObject);
    }
}

/// <summary>An enemy's lobbed shot: damages each damageable it hits once, explodes on the first hit.</summary>
public class ArchedProjectile : Projectile
{
    public const float Gravity = 9.81f;
    public const float Speed = 10f;

    public DamageType DamageType = DamageType.Physical;
    public bool HasExploded;
    public HashSet<IDamageable> AlreadyHit = new HashSet<IDamageable>();

    /// <summary>Lobs a shot from the origin that lands on the target point.</summary>
    public static ArchedProjectile Launch(Vector3 _Origin, Vector3 _Target, DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Spawner)
    {
        float time = Mathf.Max(0.2f, Vector3.Distance(_Origin, _Target) / Speed);
        Vector3 velocity = (_Target - _Origin) / time + Vector3.up * (Gravity * time * 0.5f);
        return Launch<ArchedProjectile>(_Origin, velocity, Gravity, _Damage, _WeaponType, _Spawner);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ProcessHit(Collider _Other)
    {
        if (HasExploded) return;
        IDamageable d = DamageableOf(_Other);
        if (d != null && !AlreadyHit.Contains(d) && d.CanTakeDamage(DamageType))
        {
            AlreadyHit.Add(d);
            d.ServerApplyDamage(Damage, WeaponType, SpawnerIdentity);
        }
        HasExploded = true;
        NetworkServer.Destroy(gameObject);
    }
}
