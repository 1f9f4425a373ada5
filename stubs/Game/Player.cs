// Stand-in for the game's player: controller, stats, equipment, inventory, interaction, effects and player settings.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// A player. The other player components sit on the same GameObject and are found there:
/// CharacterController, InventorySystem, PlayerStats, PlayerEquipment, PlayerFX, FPSAudioPlayer, PlayerInteraction.
/// </summary>
public class FirstPersonController : NetworkBehaviour
{
    /// <summary>Every player in the session.</summary>
    public static readonly List<FirstPersonController> LocalPlayers = new List<FirstPersonController>();

    public string playerName;
    public Transform fpsCameraTarget;
    public FPSSettingsSO FPSSettingsSO;
    public PlayerArchetypeSO PlayerArchetypeSO;

    private CharacterController _controller;
    private InventorySystem _inventory;
    private PlayerStats _stats;
    private PlayerEquipment _equipment;
    private PlayerFX _fx;
    private FPSAudioPlayer _audio;

    public CharacterController Controller => _controller != null ? _controller : _controller = GetComponent<CharacterController>();
    public InventorySystem InventorySystem => _inventory != null ? _inventory : _inventory = GetComponent<InventorySystem>();
    public PlayerStats PlayerStats => _stats != null ? _stats : _stats = GetComponent<PlayerStats>();
    public PlayerEquipment PlayerEquipment => _equipment != null ? _equipment : _equipment = GetComponent<PlayerEquipment>();
    public PlayerFX PlayerFX => _fx != null ? _fx : _fx = GetComponent<PlayerFX>();
    public FPSAudioPlayer FPSAudioPlayer => _audio != null ? _audio : _audio = GetComponent<FPSAudioPlayer>();

    /// <summary>Spawned, enabled and alive.</summary>
    public bool IsAvailable => isActiveAndEnabled && PlayerStats != null && !PlayerStats.isDead;

    private void OnEnable()
    {
        if (!LocalPlayers.Contains(this)) LocalPlayers.Add(this);
    }

    private void OnDisable()
    {
        LocalPlayers.Remove(this);
    }

    private void Update()
    {
        if (isLocalPlayer && GameManager.Instance != null && GameManager.Instance.LocalPlayer != this) GameManager.Instance.LocalPlayer = this;
        // Q drops one of the held item.
        if (isLocalPlayer && Input.GetKeyDown(KeyCode.Q) && PlayerEquipment != null) CmdReleaseItem(PlayerEquipment.CurrentSlot, 1);
    }

    /// <summary>
    /// The body runs at once on the caller; unlike a Mirror command, nothing sends the call to the
    /// server.
    /// </summary>
    public void CmdReleaseItem(int _Slot, int _Count)
    {
        UserCode_CmdReleaseItem__Int32__Int32(_Slot, _Count);
    }

    /// <summary>Drops items of an inventory slot at the player's feet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdReleaseItem__Int32__Int32(int _Slot, int _Count)
    {
        InventorySystem inventory = InventorySystem;
        if (inventory == null || _Slot < 0 || _Slot >= inventory.InventoryEntries.Count) return;
        InventorySystem.InventoryEntry entry = inventory.InventoryEntries[_Slot];
        int count = Mathf.Min(_Count, entry.count);
        if (entry.IsEmpty || count <= 0 || ItemManager.Instance == null) return;
        if (inventory.ServerRemoveItemFromSlot(_Slot, count))
            ItemManager.Instance.ServerInstantiatePickableItem(entry.itemID, count, transform.position + transform.forward * 0.8f + Vector3.up * 0.5f, true);
    }


    /// <summary>Throws one of the held item: it lands a few metres ahead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdThrowEquipment__Vector3(Vector3 _Direction)
    {
        InventorySystem inventory = InventorySystem;
        PlayerEquipment equipment = PlayerEquipment;
        if (inventory == null || equipment == null || ItemManager.Instance == null) return;
        int slot = equipment.CurrentSlot;
        if (slot < 0 || slot >= inventory.InventoryEntries.Count || inventory.InventoryEntries[slot].IsEmpty) return;
        string itemId = inventory.InventoryEntries[slot].itemID;
        if (!inventory.ServerRemoveItemFromSlot(slot, 1)) return;
        Vector3 flat = new Vector3(_Direction.x, 0f, _Direction.z).normalized;
        ItemManager.Instance.ServerInstantiatePickableItem(itemId, 1, transform.position + flat * 4f + Vector3.up, true);
    }
}

public class InventorySystem : NetworkBehaviour
{
    public struct SlotParameters
    {
        public int upgradeLevel;

        public bool IsDefault()
        {
            return upgradeLevel == 0;
        }
    }

    public struct InventoryEntry
    {
        public string itemID;
        public int count;
        public SlotParameters slotParameters;

        public bool IsEmpty => string.IsNullOrEmpty(itemID) || count <= 0;
    }

    /// <summary>Normal slots; the special items (pickaxe, horn) follow them, see PlayerEquipment.</summary>
    public const int SlotCount = 8;

    public readonly List<InventoryEntry> InventoryEntries = new List<InventoryEntry>(new InventoryEntry[SlotCount]);

    private int StackLimit(ItemDataSO item)
    {
        if (!item.isStackable) return 1;
        PlayerStats stats = GetComponent<PlayerStats>();
        float multiplier = stats != null ? stats.ItemMaxStackMultiplier.Value : 1f;
        return Mathf.Max(1, Mathf.FloorToInt(item.maxStackSize * multiplier));
    }

    /// <summary>Fills stacks of the same item, then empty slots; returns the count that did not fit.</summary>
    public int ServerAddItem(ItemDataSO _Item, int _Count)
    {
        if (_Item == null || _Count <= 0) return Mathf.Max(0, _Count);
        int limit = StackLimit(_Item);
        int left = _Count;
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i < InventoryEntries.Count && left > 0; i++)
            {
                InventoryEntry entry = InventoryEntries[i];
                bool same = !entry.IsEmpty && entry.itemID == _Item.itemID;
                if (pass == 0 ? !same : !entry.IsEmpty) continue;
                int put = Mathf.Min(left, limit - (same ? entry.count : 0));
                if (put <= 0) continue;
                entry.itemID = _Item.itemID;
                entry.count = (same ? entry.count : 0) + put;
                InventoryEntries[i] = entry;
                left -= put;
            }
        }
        return left;
    }

    public bool ServerRemoveItemFromSlot(int _Slot, int _Count)
    {
        if (_Slot < 0 || _Slot >= InventoryEntries.Count || _Count <= 0) return false;
        InventoryEntry entry = InventoryEntries[_Slot];
        if (entry.IsEmpty || entry.count < _Count) return false;
        entry.count -= _Count;
        if (entry.count == 0) entry = default;
        InventoryEntries[_Slot] = entry;
        return true;
    }
}

/// <summary>What the player holds: a normal inventory slot or one of the special items (pickaxe first, horn second).</summary>
public class PlayerEquipment : NetworkBehaviour
{
    public List<ItemDataSO> SpecialItemDataList = new List<ItemDataSO>();
    public int CurrentSlot;

    public static bool IsSlotSpecialItem(int _Slot)
    {
        return _Slot >= InventorySystem.SlotCount;
    }

    public string GetCurrentEquippedItemID()
    {
        if (IsSlotSpecialItem(CurrentSlot))
        {
            int special = CurrentSlot - InventorySystem.SlotCount;
            return special < SpecialItemDataList.Count && SpecialItemDataList[special] != null ? SpecialItemDataList[special].itemID : null;
        }
        InventorySystem inventory = GetComponent<InventorySystem>();
        if (inventory == null || CurrentSlot < 0 || CurrentSlot >= inventory.InventoryEntries.Count) return null;
        InventorySystem.InventoryEntry entry = inventory.InventoryEntries[CurrentSlot];
        return entry.IsEmpty ? null : entry.itemID;
    }
}

/// <summary>Health and the stats the player's upgrades and tomes raise.</summary>
public class PlayerStats : NetworkBehaviour, IDamageable
{
    public bool isInitialized;
    public bool isDead;
    public float currentHealth;
    public float syncMaxHealth;
    public CharacterStat MaxHealth = new CharacterStat(100f);
    public CharacterStat AttackPower = new CharacterStat(1f);
    public CharacterStat BonusDamageEliteBoss = new CharacterStat(0f);
    public CharacterStat DamageToNearbyEnemiesMultiplier = new CharacterStat(0f);
    public CharacterStat DamageToEnemiesAboveHpMultiplier = new CharacterStat(0f);
    public CharacterStat ProjectileBonusChance = new CharacterStat(0f);
    public CharacterStat HealthRegen = new CharacterStat(0f);
    public CharacterStat ItemMaxStackMultiplier = new CharacterStat(1f);
    /// <summary>Status effects the player's weapons apply, by effect and weapon type.</summary>
    public Dictionary<(StatusEffectType, WeaponDataSO.WeaponType), StatusEffectData> StatusEffects =
        new Dictionary<(StatusEffectType, WeaponDataSO.WeaponType), StatusEffectData>();

    /// <summary>
    /// Like the other setters here, this only assigns the field and does not mark it dirty, so the
    /// new maximum is not synchronised to clients as a Mirror sync variable would be.
    /// </summary>
    public float NetworksyncMaxHealth { get { return syncMaxHealth; } set { syncMaxHealth = value; } }

    public IDamageable Owner => this;
    public DamageableType Type => DamageableType.Player;

    private void Start()
    {
        NetworksyncMaxHealth = MaxHealth.Value;
        currentHealth = syncMaxHealth;
        isInitialized = true;
    }

    private void Update()
    {
        float max = MaxHealth.Value;
        if (max != syncMaxHealth)
        {
            if (max > syncMaxHealth && !isDead) currentHealth += max - syncMaxHealth;
            NetworksyncMaxHealth = max;
            currentHealth = Mathf.Min(currentHealth, max);
        }
        if (!isDead && HealthRegen.Value > 0f) currentHealth = Mathf.Min(syncMaxHealth, currentHealth + HealthRegen.Value * syncMaxHealth * Time.deltaTime);
    }

    /// <summary>Whole extra hits from a chance above 1: 1.5 gives one, and a second half the time.</summary>
    public static int GetMegaCritCount(float _Chance)
    {
        if (_Chance <= 0f) return 0;
        int whole = Mathf.FloorToInt(_Chance);
        return whole + (Random.value < _Chance - whole ? 1 : 0);
    }

    public float GetCurrentHealth()
    {
        return currentHealth;
    }


    public bool CanTakeDamage(DamageType _Type)
    {
        return !isDead;
    }

    public void ServerApplyDamage(DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Attacker)
    {
        if (isDead || !(_Damage.Damage > 0f)) return;
        currentHealth = Mathf.Max(0f, currentHealth - _Damage.Damage);
        if (currentHealth <= 0f) isDead = true;
    }

    public void ServerHealWithFX(float _Amount)
    {
        if (isDead || !(_Amount > 0f)) return;
        currentHealth = Mathf.Min(syncMaxHealth, currentHealth + _Amount);
        PlayerFX fx = GetComponent<PlayerFX>();
        if (fx != null) fx.RpcGetParticleAndRelease("HEAL", transform.position, Quaternion.identity, Vector3.one, 1f);
    }
}

/// <summary>Particles on the player, taken from the VFX pool and given back after a while.</summary>
public class PlayerFX : NetworkBehaviour
{
    /// <summary>
    /// This plays the particle only on the machine that calls it; a Mirror ClientRpc would be sent
    /// by the server and run on every client.
    /// </summary>
    public void RpcGetParticleAndRelease(string _FxID, Vector3 _Position, Quaternion _Rotation, Vector3 _Scale, float _Seconds)
    {
        VFXPoolManager pool = VFXPoolManager.Instance;
        if (pool == null || !pool.vfxPools.ContainsKey(_FxID)) return;
        ParticleSystem particle = pool.GetPooledParticle(_FxID);
        particle.transform.SetPositionAndRotation(_Position, _Rotation);
        particle.transform.localScale = _Scale;
        particle.Play();
        StartCoroutine(Release(pool, _FxID, particle, _Seconds));
    }

    private static IEnumerator Release(VFXPoolManager pool, string id, ParticleSystem particle, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        if (pool != null && particle != null) pool.ReturnParticleToPool(id, particle);
    }
}

public class FPSAudioPlayer : NetworkBehaviour
{
    public NetworkedAudioDataSo networkedAudioDataSo;
    public AudioMixerGroup mixerGroup;
}

public class FPSSettingsSO : ScriptableObject
{
    public LayerMask diggableLayerMask;
    public LayerMask interactorLayerMask = Physics.DefaultRaycastLayers;
    public float interactionRange = 8f;
}

public class PlayerArchetypeSO : ScriptableObject
{
    public float MaxDistanceToGetDamageBonus = 5f;
    public float EnemyHealthPercentageToGetBonus = 0.8f;
    public List<StatusEffectData> StatusEffects = new List<StatusEffectData>();
}

/// <summary>
/// What the player aims at: crosshair enter/exit, E interacts, holding E holds (e.g. a revive).
/// </summary>
public class PlayerInteraction : NetworkBehaviour
{
    public Transform raycastSource;
    public FPSSettingsSO fpsSettingsSO;
    public ICrosshairTarget currentTarget;
    private IHoldInteractable _holding;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ICrosshairTarget RaycastForTarget()
    {
        if (raycastSource == null || fpsSettingsSO == null) return null;
        if (!Physics.Raycast(raycastSource.position, raycastSource.forward, out RaycastHit hit, fpsSettingsSO.interactionRange, fpsSettingsSO.interactorLayerMask))
            return null;
        ICrosshairTarget target = hit.collider.GetComponentInParent<ICrosshairTarget>();
        if (target is IInteractable interactable && hit.distance > interactable.GetInteractionDistance()) return null;
        return target;
    }

    private void Update()
    {
        if (!isLocalPlayer) return;
        ICrosshairTarget target = RaycastForTarget();
        if (!ReferenceEquals(target, currentTarget))
        {
            // A destroyed target gets no exit call.
            if (currentTarget != null && !(currentTarget is Object gone && gone == null)) currentTarget.OnCrosshairExit();
            currentTarget = target;
            target?.OnCrosshairEnter();
        }
        FirstPersonController player = GetComponent<FirstPersonController>();
        if (Input.GetKeyDown(KeyCode.E) && target != null)
        {
            (target as IInteractable)?.Interact(player);
            if (target is IHoldInteractable hold)
            {
                _holding = hold;
                hold.OnStartHold(player);
                StartCoroutine(hold.OnHold(player));
            }
        }
        if (_holding != null && (Input.GetKeyUp(KeyCode.E) || !ReferenceEquals(_holding, target)))
        {
            _holding.OnCancelHold(player);
            _holding = null;
        }
    }
}

public interface ICrosshairTarget
{
    void OnCrosshairEnter();
    void OnCrosshairExit();
}

public interface IInteractable
{
    void Interact(FirstPersonController _Owner);
    string GetInteractionText();
    float GetInteractionDistance();
}

public interface IHoldInteractable
{
    void OnStartHold(FirstPersonController _Owner);
    IEnumerator OnHold(FirstPersonController _Owner);
    void OnCancelHold(FirstPersonController _Owner);
}

public interface IItemInteractable
{
}
