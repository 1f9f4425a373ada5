// Stand-in for the game's item data: item, weapon and chest assets, drop pools and the item catalogue.
using System.Collections.Generic;
using UnityEngine;

public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
    Mythical
}

public class ItemDataSO : ScriptableObject
{
    public string itemID;
    public string namePt;
    public string nameEn;
    public Rarity Rarity;
    public Sprite itemIcon;
    public bool isStackable = true;
    public int maxStackSize = 99;
    // Scrap: picking it up yields itemProduced, a count in countRange.
    public bool isScrapItem;
    public ItemDataSO itemProduced;
    public Vector2Int countRange = new Vector2Int(1, 1);
    // How a dig spawns this item as a resource.
    public float spawnForwardOffset;
    public bool disableGravityOnSpawn;
    public bool applyRandomImpulse;
    public PickableItem pickableItemPrefab;
    public EquippedItem equippedItemPrefab;
    public List<GameObject> visualItemPrefabs = new List<GameObject>();

    public string GetLocalizedName()
    {
        return Catedral.Lang.T(namePt ?? nameEn, nameEn ?? namePt);
    }
}

public class WeaponDataSO : ItemDataSO
{
    public enum WeaponType
    {
        None,
        Melee,
        Ranged,
        Bow,
        Crossbow,
        Consumable,
        BlockTool,
        Pick,
        Shield
    }

    public enum WeaponCategory
    {
        Ranged,
        Magic,
        Wand,
        DualWieldMelee,
        Axe
    }

    public WeaponType WType;
    public List<WeaponCategory> weaponCategories = new List<WeaponCategory>();
    public float BaseDamage = 10f;
    public List<StatusEffectData> statusEffects = new List<StatusEffectData>();
}

/// <summary>The pickaxe: how many hits each terrain kind takes.</summary>
public class DiggingToolDataSO : WeaponDataSO
{
    public float hitsPerDig = 2f;
    public Dictionary<ETerrainMaterialType, float> hitsPerTerrain = new Dictionary<ETerrainMaterialType, float>();

    public float GetHitsPerDig(ETerrainMaterialType _Type)
    {
        return hitsPerTerrain.TryGetValue(_Type, out float hits) ? hits : hitsPerDig;
    }
}

public class ParchmentDataSO : ItemDataSO
{
}

public class DrinkDataSO : ItemDataSO
{
}

public class PropToolDataSO : ItemDataSO
{
}

public class PickupUpgradeItemDataSO : ItemDataSO
{
}

public class ItemDropPoolSO : ScriptableObject
{
    public class DropEntry
    {
        public ItemDataSO Item;
        public int Count = 1;
    }

    public List<DropEntry> DropEntries = new List<DropEntry>();
}

public class CarriableDataSO : ScriptableObject
{
    public string Id;
    public Rarity Rarity;
    public CarriableObject CarriableObjectPrefab;
    public Transform CarriedObjectPrefab;
}

public class ChestDataSO : CarriableDataSO
{
    public ItemDropPoolSO level1DropPoolSO;
    public ItemDropPoolSO level2DropPoolSO;
    // How many pool entries one opening drops.
    public int dropCount = 3;
}

public class ItemDataBaseSO : ScriptableObject
{
    public List<ItemDataSO> items = new List<ItemDataSO>();
    public List<CarriableDataSO> carriables = new List<CarriableDataSO>();
}
