// Stand-in for the game's level: game and level managers, the King, the wall and its gate, the Forge and its upgrade manager, difficulty.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Digger.Modules.Core.Sources;
using Mirror;
using UnityEngine;

public enum GameSceneType
{
    MENU,
    LEVEL
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    public bool IsInitialized;
    public GameSceneType SceneType;
    /// <summary>This machine's player; set when the local player starts.</summary>
    public FirstPersonController LocalPlayer;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>The level's fixed pieces, wired by whoever builds the level.</summary>
public class LevelManager : MonoBehaviour
{
    public static LevelManager Instance { get; private set; }

    public King King;
    public Wall Wall;
    public EnemyManager EnemyManager;
    public Forge Forge;
    public Crafter Crafter;
    public CampFire CampFire;
    public Transform playerSpawn;
    public DiggerSystem DiggerSystem;
    public Terrain Terrain;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>The crafting bench.</summary>
public class Crafter : MonoBehaviour
{
}

public class CampFire : MonoBehaviour
{
}

/// <summary>A breakable prop of the level.</summary>
public class DestructibleProp : MonoBehaviour
{
}

/// <summary>The King the players defend: health, and the attack power of his own blows.</summary>
public class King : NetworkBehaviour, IDamageable
{
    public float currentMaxHealth = 2000f;
    public float currentHealth = 2000f;
    public CharacterStat AttackPower = new CharacterStat(50f);
    public Collider col;

    public float NetworkcurrentHealth { get { return currentHealth; } set { currentHealth = Mathf.Clamp(value, 0f, currentMaxHealth); } }
    public bool IsDestroyed => currentHealth <= 0f;

    public IDamageable Owner => this;
    public DamageableType Type => DamageableType.Player;

    private void Awake()
    {
        if (col == null) col = GetComponent<Collider>();
    }

    public bool CanTakeDamage(DamageType _Type)
    {
        return !IsDestroyed;
    }

    public float GetHealthPercentage()
    {
        return currentMaxHealth > 0f ? currentHealth / currentMaxHealth : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerApplyDamage(DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Attacker)
    {
        if (IsDestroyed || !(_Damage.Damage > 0f)) return;
        NetworkcurrentHealth = currentHealth - _Damage.Damage;
    }
}

public class Wall : MonoBehaviour
{
    public WallStats Stats;

    private void Awake()
    {
        if (Stats == null) Stats = GetComponentInChildren<WallStats>();
    }
}

/// <summary>The wall's gate: it takes damage, falls (its pieces hide) and can be rebuilt.</summary>
public class WallStats : NetworkBehaviour, IDamageable
{
    public WallDoorTrigger[] WallDoorTriggers = new WallDoorTrigger[0];
    public GameObject[] gatePieces = new GameObject[0];
    public float maxHealth = 500f;
    public float currentHealth = 500f;
    public bool IsDestroyed;

    public IDamageable Owner => this;
    public DamageableType Type => DamageableType.Normal;

    public bool CanTakeDamage(DamageType _Type)
    {
        return !IsDestroyed;
    }

    public void ServerApplyDamage(DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Attacker)
    {
        if (IsDestroyed || !(_Damage.Damage > 0f)) return;
        currentHealth = Mathf.Max(0f, currentHealth - _Damage.Damage);
        if (currentHealth <= 0f) SetDestroyed(true);
    }

    public void ServerRebuild()
    {
        currentHealth = maxHealth;
        SetDestroyed(false);
    }

    private void SetDestroyed(bool destroyed)
    {
        IsDestroyed = destroyed;
        foreach (GameObject piece in gatePieces)
            if (piece != null) piece.SetActive(!destroyed);
    }
}

/// <summary>The gate's door: opens while a player stands in its trigger box, closes a moment after.</summary>
public class WallDoorTrigger : MonoBehaviour
{
    public BoxCollider collider;
    /// <summary>The solid door, disabled while open.</summary>
    public Collider door;
    public float openSeconds = 1f;
    public bool isOpen;
    private float _closeAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (collider != null)
        {
            Bounds box = collider.bounds;
            foreach (FirstPersonController p in FirstPersonController.LocalPlayers)
            {
                if (p != null && p.IsAvailable && box.Contains(p.transform.position))
                {
                    OpenDoor();
                    return;
                }
            }
        }
        if (isOpen && Time.time >= _closeAt)
        {
            isOpen = false;
            if (door != null) door.enabled = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenDoor()
    {
        isOpen = true;
        _closeAt = Time.time + openSeconds;
        if (door != null) door.enabled = false;
    }
}

/// <summary>The Forge: a player puts the held ore in; its value charges the upgrade manager, which levels up.</summary>
public class Forge : NetworkBehaviour, ICrosshairTarget, IInteractable
{
    public RogueLikeDatabaseSO rogueLikeDatabase;
    public int displayedLevel;
    /// <summary>Where placed items fly to.</summary>
    public Transform Target;
    /// <summary>Inactive visuals of each item, shown while it flies in.</summary>
    public Dictionary<string, List<GameObject>> itemPools = new Dictionary<string, List<GameObject>>();

    public int NetworkdisplayedLevel { get { return displayedLevel; } set { displayedLevel = value; } }

    private RogueLikeDatabaseSO Database
    {
        get
        {
            if (rogueLikeDatabase != null) return rogueLikeDatabase;
            return RogueLikeUpgradeManager.Instance != null ? RogueLikeUpgradeManager.Instance.rogueLikeDatabase : null;
        }
    }

    private void Update()
    {
        if (isServer && RogueLikeUpgradeManager.Instance != null) NetworkdisplayedLevel = RogueLikeUpgradeManager.Instance.GetCurrentLevel() + 1;
    }

    public bool IsPlaceable(string _ItemID)
    {
        return Database != null && Database.GetResourceValueByID(_ItemID) > 0;
    }

    /// <summary>Shows the item flying into the Forge; when it lands, the server credits _Count of it.</summary>
    public void RpcPlayPlaceAnimation(Vector3 _Origin, Quaternion _Rotation, string _ItemID, int _Count)
    {
        GameObject visual = null;
        if (itemPools.TryGetValue(_ItemID, out List<GameObject> pool))
            visual = pool.Find(v => v != null && !v.activeSelf);
        if (visual != null)
        {
            visual.transform.SetPositionAndRotation(_Origin, _Rotation);
            visual.SetActive(true);
        }
        StartCoroutine(Land(visual, _ItemID, _Count));
    }

    private IEnumerator Land(GameObject visual, string itemId, int count)
    {
        yield return new WaitForSeconds(0.5f);
        if (visual != null) visual.SetActive(false);
        if (isServer && RogueLikeUpgradeManager.Instance != null) RogueLikeUpgradeManager.Instance.AddResources(itemId, count);
    }

    public void Interact(FirstPersonController _Owner)
    {
        if (_Owner == null || _Owner.PlayerEquipment == null || _Owner.InventorySystem == null) return;
        int slot = _Owner.PlayerEquipment.CurrentSlot;
        string itemId = _Owner.PlayerEquipment.GetCurrentEquippedItemID();
        if (!IsPlaceable(itemId) || PlayerEquipment.IsSlotSpecialItem(slot) || !_Owner.InventorySystem.ServerRemoveItemFromSlot(slot, 1)) return;
        RpcPlayPlaceAnimation(_Owner.transform.position + Vector3.up, _Owner.transform.rotation, itemId, 1);
    }

    public string GetInteractionText()
    {
        return Catedral.Lang.T("Colocar na Forja", "Put in the Forge");
    }


    public float GetInteractionDistance()
    {
        return 4f;
    }

    public void OnCrosshairEnter()
    {
    }

    public void OnCrosshairExit()
    {
    }
}

/// <summary>The run's Forge level: resources add charge; enough charge for the level raises it.</summary>
public class RogueLikeUpgradeManager : NetworkBehaviour
{
    public static RogueLikeUpgradeManager Instance { get; private set; }

    public RogueLikeDatabaseSO rogueLikeDatabase;
    public int currentLevel;
    public int currentCharge;
    private float _xpModifier = 1f;

    /// <summary>Scales the charge each level needs; changing it may complete a level.</summary>
    public float XPModifier
    {
        get { return _xpModifier; }
        set
        {
            _xpModifier = value;
            OnXPModifierChanged();
        }
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public int GetCurrentLevel()
    {
        return currentLevel;
    }

    public int GetCurrentCharge()
    {
        return currentCharge;
    }

    public bool IsMaxLevel()
    {
        return rogueLikeDatabase == null || rogueLikeDatabase.IsMaxLevel(currentLevel);
    }

    public int GetChargeNeededForLevel(int _Level)
    {
        if (rogueLikeDatabase == null || rogueLikeDatabase.IsMaxLevel(_Level)) return 0;
        return Mathf.Max(1, Mathf.RoundToInt(rogueLikeDatabase.chargeNeededPerLevel[Mathf.Max(0, _Level)] * _xpModifier));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddResources(string _ItemID, int _Count)
    {
        if (rogueLikeDatabase == null || IsMaxLevel()) return;
        currentCharge += rogueLikeDatabase.GetResourceValueByID(_ItemID) * _Count;
        CheckLevelUp();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnXPModifierChanged()
    {
        CheckLevelUp();
    }

    private void CheckLevelUp()
    {
        while (!IsMaxLevel() && currentCharge >= GetChargeNeededForLevel(currentLevel))
        {
            currentCharge -= GetChargeNeededForLevel(currentLevel);
            currentLevel++;
        }
    }
}

public class RogueLikeDatabaseSO : ScriptableObject
{
    public struct SResourcesValue
    {
        public ItemDataSO item;
        public int value;
    }

    public SResourcesValue[] ResourcesValues = new SResourcesValue[0];
    /// <summary>Charge to complete each level; the level count is its length.</summary>
    public int[] chargeNeededPerLevel = new int[0];
    public RogueLikeUpgradeSO[] PickupUpgrades = new RogueLikeUpgradeSO[0];
    public RogueLikeUpgradeSO[] LevelupUpgrades = new RogueLikeUpgradeSO[0];

    public int GetResourceValueByID(string _ItemID)
    {
        foreach (SResourcesValue r in ResourcesValues)
            if (r.item != null && r.item.itemID == _ItemID) return r.value;
        return 0;
    }

    public bool IsMaxLevel(int _Level)
    {
        return _Level >= chargeNeededPerLevel.Length;
    }
}

/// <summary>A tome (pickup) or ring (level-up) upgrade and its effect.</summary>
public class RogueLikeUpgradeSO : ScriptableObject
{
    public string ID;
    public Sprite Icon;
    public RogueLikeEffect Effect;
}

public class RogueLikeEffect : ScriptableObject
{
    public string ID;
}

public class AddStatusEffect : RogueLikeEffect
{
}

public class UpgradeManager : MonoBehaviour
{
    public static UpgradeManager Instance { get; private set; }

    public RogueLikeDatabaseSO Database;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>Session-wide state: blocking states, the upgrade phase, the kill count.</summary>
public class NetworkHelper : NetworkBehaviour
{
    public enum BlockingState
    {
        None
    }

    public static NetworkHelper Instance { get; private set; }

    public BlockingState blockingState;
    public bool isRogueUpgradePhaseActive;
    public int syncEnemiesKilled;

    public BlockingState NetworkblockingState { get { return blockingState; } set { blockingState = value; } }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>Difficulty: the map's level times a multiplier stat that modifiers raise.</summary>
public class DifficultyManager : NetworkBehaviour
{
    public static DifficultyManager Instance { get; private set; }

    public int DifficultyLevel;
    public CharacterStat difficultyMultiplierStat = new CharacterStat(1f);
    public float syncMultiplierStat = 1f;
    private float _difficulty = 1f;

    public float NetworksyncMultiplierStat { get { return syncMultiplierStat; } set { syncMultiplierStat = value; } }

    private void Awake()
    {
        Instance = this;
        Recalculate();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public float GetDifficulty()
    {
        return _difficulty;
    }

    public void AddDifficultyModifier(float _Value, StatModType _Type, string _Source)
    {
        difficultyMultiplierStat.AddModifier(new StatModifier(_Value, _Type, _Source));
        NetworksyncMultiplierStat = difficultyMultiplierStat.Value;
        Recalculate();
    }

    /// <summary>Level 0, 1, 2 give 1, 1.5, 2 before the multiplier.</summary>
    public void Recalculate()
    {
        _difficulty = (1f + 0.5f * DifficultyLevel) * syncMultiplierStat;
    }
}
