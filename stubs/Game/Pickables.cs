// Stand-in for the game's items in the world: pickable items (and kinds), carriable chests, the chest dwarf, the item manager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

/// <summary>A stack of one item lying in the world; a player picks it up by interacting.</summary>
public class PickableItem : NetworkBehaviour, ICrosshairTarget, IInteractable
{
    public string SyncItemID;
    public uint SyncPlayerID;
    public int syncCount = 1;
    public bool gravityEnabled = true;
    public ItemDataSO ItemDataSO;
    public bool isMerging;
    public PickableItem mergeTarget;
    public ParticleSystem rarityParticle;
    private readonly List<PickableItem> _merging = new List<PickableItem>();
    private float _mergeAt;

    /// <summary>
    /// These setters only assign the field; unlike a Mirror sync variable, nothing marks the change
    /// for synchronisation, so other machines never see it.
    /// </summary>
    public int NetworksyncCount { get { return syncCount; } set { syncCount = value; } }
    public bool NetworkgravityEnabled { get { return gravityEnabled; } set { gravityEnabled = value; } }

    private string ParticleId => "ITEM_" + (ItemDataSO != null ? ItemDataSO.Rarity : Rarity.Common).ToString().ToUpperInvariant();

    protected virtual void Start()
    {
        var pool = VFXPoolManager.Instance;
        if (pool != null && pool.vfxPools.ContainsKey(ParticleId))
        {
            rarityParticle = pool.GetPooledParticle(ParticleId);
            rarityParticle.transform.SetParent(transform, false);
        }
    }

    public int GetItemCount()
    {
        return syncCount;
    }

    public void DisableGravity()
    {
        NetworkgravityEnabled = false;
        if (TryGetComponent<Rigidbody>(out var body)) body.useGravity = false;
    }

    /// <summary>Pushes the item along the ground (there is no physics step): it slides a fifth of the impulse and settles.</summary>
    public void ServerApplyForce(Vector3 _Force)
    {
        transform.position += new Vector3(_Force.x, 0f, _Force.z) * 0.2f;
        if (gravityEnabled) ItemManager.DropToGround(transform);
    }

    public bool CanMerge(PickableItem _Other)
    {
        return _Other != null && _Other != this && !_Other.isMerging && _Other.SyncItemID == SyncItemID
               && ItemDataSO != null && ItemDataSO.isStackable
               && GetItemCount() + _Other.GetItemCount() <= ItemDataSO.maxStackSize;
    }

    /// <summary>The other pile joins this one: it is marked as merging here and absorbed a moment later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Merge(PickableItem _Other)
    {
        if (_Other == null || _Other == this) return;
        _Other.isMerging = true;
        _Other.mergeTarget = this;
        _merging.Add(_Other);
        _mergeAt = Time.time + 0.25f;
    }

    /// <summary>Absorbs every pile still merging into this one.</summary>
    public void CleanupMergingItems()
    {
        foreach (PickableItem other in _merging)
        {
            if (other == null) continue;
            syncCount += other.syncCount;
            other.syncCount = 0;
            other.ReturnParticleToPool();
            NetworkServer.Destroy(other.gameObject);
        }
        _merging.Clear();
    }

    public void ReturnParticleToPool()
    {
        if (rarityParticle == null) return;
        var pool = VFXPoolManager.Instance;
        if (pool != null) pool.ReturnParticleToPool(ParticleId, rarityParticle);
        rarityParticle = null;
    }

    protected virtual void Update()
    {
        if (_merging.Count > 0 && Time.time >= _mergeAt) CleanupMergingItems();
    }

    public void Interact(FirstPersonController _Owner)
    {
        if (_Owner == null || _Owner.InventorySystem == null || isMerging || syncCount <= 0) return;
        ItemDataSO data = ItemDataSO;
        int count = syncCount;
        if (data != null && data.isScrapItem && data.itemProduced != null)
        {
            int bonus = this is ScrapPickableItem scrap ? scrap.scrapItemBonus : 0;
            count = Mathf.Max(1, Random.Range(data.countRange.x, data.countRange.y + 1) + bonus);
            data = data.itemProduced;
        }
        if (data == null) return;
        int left = _Owner.InventorySystem.ServerAddItem(data, count);
        if (left == count) return;
        if (left > 0 && data == ItemDataSO)
        {
            syncCount = left;
            return;
        }
        CleanupMergingItems();
        ReturnParticleToPool();
        NetworkServer.Destroy(gameObject);
    }

    public string GetInteractionText()
    {
        return ItemDataSO != null ? ItemDataSO.GetLocalizedName() : SyncItemID;
    }

    public float GetInteractionDistance()
    {
        return 3f;
    }

    public void OnCrosshairEnter()
    {
    }

    public void OnCrosshairExit()
    {
    }
}

public class ScrapPickableItem : PickableItem
{
    public int scrapItemBonus;

    public void SetBonusScrapItem(int _Bonus)
    {
        scrapItemBonus = _Bonus;
    }
}

public class PickableUpgrade : PickableItem
{
}

public class PickableBomb : PickableItem
{
    public bool hasBeenThrown;
    public bool isStuck;
}

public class PickableLamp : PickableItem
{
    public bool isStuck;
}

/// <summary>Something a player can carry (chests).</summary>
public class CarriableObject : NetworkBehaviour
{
    public CarriableDataSO CarriableDataSO;
    public string SyncCarriableID;
    public uint SyncPlayerID;
    public bool SyncCanBePickedUp = true;

    public uint NetworkSyncPlayerID { get { return SyncPlayerID; } set { SyncPlayerID = value; } }
    public bool NetworkSyncCanBePickedUp { get { return SyncCanBePickedUp; } set { SyncCanBePickedUp = value; } }
}

/// <summary>A chest: opening it drops its pool's items through the ItemManager.</summary>
public class TreasureChest : CarriableObject, ICrosshairTarget, IInteractable
{
    public ChestDataSO ChestDataSO;
    public bool isOpened;
    // Which drop pool the chest uses (1 or 2).
    public int level = 1;

    public bool NetworkisOpened { get { return isOpened; } set { isOpened = value; } }

    /// <summary>
    /// This calls the body directly on whichever machine calls it; a Mirror command would instead
    /// be sent from the client and run only on the server.
    /// </summary>
    public void CmdOpenChest(FirstPersonController _Player)
    {
        UserCode_CmdOpenChest__FirstPersonController(_Player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdOpenChest__FirstPersonController(FirstPersonController _Player)
    {
        if (isOpened) return;
        NetworkisOpened = true;
        NetworkSyncCanBePickedUp = false;
        ChestDataSO data = ChestDataSO;
        ItemManager items = ItemManager.Instance;
        if (data == null || items == null) return;
        ItemDropPoolSO pool = level >= 2 && data.level2DropPoolSO != null ? data.level2DropPoolSO : data.level1DropPoolSO;
        if (pool == null || pool.DropEntries.Count == 0) return;
        for (int i = 0; i < data.dropCount; i++)
        {
            ItemDropPoolSO.DropEntry entry = pool.DropEntries[Random.Range(0, pool.DropEntries.Count)];
            if (entry == null || entry.Item == null) continue;
            Vector2 spread = Random.insideUnitCircle;
            items.ServerInstantiatePickableItem(entry.Item.itemID, entry.Count,
                transform.position + Vector3.up * 0.5f + new Vector3(spread.x, 0f, spread.y));
        }
    }

    public void Interact(FirstPersonController _Owner)
    {
        CmdOpenChest(_Owner);
    }

    public string GetInteractionText()
    {
        return Catedral.Lang.T("Abrir o baú", "Open the chest");
    }

    public float GetInteractionDistance()
    {
        return 3f;
    }

    public void OnCrosshairEnter()
    {
    }

    public void OnCrosshairExit()
    {
    }
}

/// <summary>The dwarf who opens a chest put on his table with a few hits, for its owner.</summary>
public class TreasureChestNPC : NetworkBehaviour
{
    public TreasureChest currentChest;
    public FirstPersonController currentChestOwner;
    public int hitsToOpen = 3;
    public int hits;

    /// <summary>
    /// Besides setting the field, this setter clears the hit count, so every chest placed on the
    /// table starts again from zero hits.
    /// </summary>
    public TreasureChest NetworkcurrentChest { get { return currentChest; } set { currentChest = value; hits = 0; } }
    public FirstPersonController NetworkcurrentChestOwner { get { return currentChestOwner; } set { currentChestOwner = value; } }

    public void ServerHitChest()
    {
        if (currentChest == null || currentChest.isOpened) return;
        if (++hits < hitsToOpen) return;
        currentChest.CmdOpenChest(currentChestOwner);
    }
}

/// <summary>The item catalogue (by id) and the spawner of items in the world.</summary>
public class ItemManager : NetworkBehaviour
{
    public static ItemManager Instance { get; private set; }

    public ItemDataBaseSO itemDataBase;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public ItemDataSO GetItemDataSoByID(string _ItemID)
    {
        if (itemDataBase == null || string.IsNullOrEmpty(_ItemID)) return null;
        return itemDataBase.items.Find(i => i != null && i.itemID == _ItemID);
    }

    public CarriableDataSO GetCarriableDataSoByID(string _ID)
    {
        if (itemDataBase == null || string.IsNullOrEmpty(_ID)) return null;
        return itemDataBase.carriables.Find(c => c != null && c.Id == _ID);
    }

    /// <summary>Spawns a stack of the item at the position (on the ground unless it floats); _FromPlayer marks a player's drop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PickableItem ServerInstantiatePickableItem(string _ItemID, int _Count, Vector3 _Position, bool _FromPlayer = false)
    {
        ItemDataSO data = GetItemDataSoByID(_ItemID);
        if (data == null || _Count <= 0) return null;
        GameObject go;
        if (data.pickableItemPrefab != null)
        {
            go = Instantiate(data.pickableItemPrefab.gameObject, _Position, Quaternion.identity);
        }
        else
        {
            go = new GameObject(_ItemID);
            go.transform.position = _Position;
            go.AddComponent<NetworkIdentity>();
            if (data.isScrapItem) go.AddComponent<ScrapPickableItem>();
            else go.AddComponent<PickableItem>();
            var trigger = go.AddComponent<SphereCollider>();
            trigger.radius = 0.3f;
            trigger.isTrigger = true;
        }
        go.layer = LayerMask.NameToLayer("PickableItem");
        PickableItem item = go.GetComponent<PickableItem>();
        item.SyncItemID = _ItemID;
        item.ItemDataSO = data;
        item.syncCount = _Count;
        if (_FromPlayer)
        {
            Vector2 spread = Random.insideUnitCircle * 0.5f;
            go.transform.position += new Vector3(spread.x, 0f, spread.y);
        }
        if (item.gravityEnabled && !data.disableGravityOnSpawn) DropToGround(go.transform);
        NetworkServer.Spawn(go);
        return item;
    }

    /// <summary>Places a chest (a carriable with chest data) at the position.</summary>
    public TreasureChest ServerInstantiateChest(string _ID, Vector3 _Position)
    {
        if (!(GetCarriableDataSoByID(_ID) is ChestDataSO data)) return null;
        GameObject go;
        if (data.CarriableObjectPrefab != null)
        {
            go = Instantiate(data.CarriableObjectPrefab.gameObject, _Position, Quaternion.identity);
        }
        else
        {
            go = new GameObject(_ID);
            go.transform.position = _Position;
            go.AddComponent<NetworkIdentity>();
            var box = go.AddComponent<BoxCollider>();
            box.center = Vector3.up * 0.4f;
            box.size = new Vector3(1f, 0.8f, 0.7f);
            go.AddComponent<TreasureChest>();
        }
        go.layer = LayerMask.NameToLayer("Interactable");
        TreasureChest chest = go.GetComponent<TreasureChest>();
        chest.ChestDataSO = data;
        chest.CarriableDataSO = data;
        chest.SyncCarriableID = _ID;
        NetworkServer.Spawn(go);
        return chest;
    }

    /// <summary>Without a physics step, an item with gravity lands on the first solid surface below it.</summary>
    public static void DropToGround(Transform item)
    {
        if (Physics.Raycast(item.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            item.position = hit.point + Vector3.up * 0.1f;
    }
}
