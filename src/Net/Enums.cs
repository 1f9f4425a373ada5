namespace Gnomes.Net
{
    /// <summary>The three gnomes; the value indexes per-kind arrays and bits (KindBit).</summary>
    internal enum GnomeKind : byte { Collector, Seller, ChestRunner }

    /// <summary>What a gnome is doing. None (0) = not active.</summary>
    internal enum GnomeState : byte
    {
        None, Idle, Walking, Returning, StashFull, Selling, SellingWeapons, FetchingChest, CarryingChest,
        WaitingChest, Fighting, KnockedOut, GatheringPotion, CraftingPotion, DrinkingPotion, RevivingGnome,
        Digging, BlowingHorn, Sleeping
    }

    /// <summary>How an attack looks and times; Fist = no weapon.</summary>
    internal enum AttackStyle : byte
    {
        Fist, Melee, Slash, Chop, DualChop, Stab, Smash, Bow, Crossbow, Staff, Scroll, Wand
    }

    internal enum AttackResult : byte { Hit, Missed, Cancelled }

    /// <summary>Why a gnome is idle; worded by GnomeNet.IdleText.</summary>
    internal enum IdleReason : byte
    {
        None, SellerNoForge, SellerForgeMaxed, SellerNoPath, SellerStashFull, SellerNoOreMarked,
        SellerNoOreInStash, SellerNoTier, SellerForgeLevel, RunnerNoChestMarked, RarityAboveLevel
    }

    internal enum NoticeStyle : byte { Normal, Success, Legendary }

    /// <summary>Which filter a GnomeFilterMsg changes; List (0) is dropped by the server.</summary>
    internal enum FilterField : byte
    {
        List, SellerOre, SellerAllOres, RunnerTomeChests, RunnerItemChests, RunnerRarity, CollectorCategory,
        CollectorAllCategories, CollectorRarity
    }

    internal enum PotionThrowPhase : byte { Windup, Release, Cancel }

    /// <summary>None = a plain state refresh; Heal and Restore carry the fairy and King points.</summary>
    internal enum KingShieldEvent : byte { None, Break, Restore, Heal }

    internal enum ShopAction : byte
    {
        GiveHat, SellWeapons, EquipWeaponSlot, BuyPotion, EquipWeapon, UnequipWeapon, UpgradeSpeed, UpgradeStack,
        UpgradeSlots, UpgradeChestCapacity, UpgradeSellSpeed, UnlockUpgrade, SellPlatinum, MergeWeapons,
        BuyShopWeapon, UpgradeForgeMultiplier, UpgradeDoubleCollect, UpgradeStashStack
    }

    /// <summary>List (0) is dropped by the server.</summary>
    internal enum StashAction : byte { List, Sort, Discard }

    internal enum DigPhase : byte { Start, Swing, Break, End }
}
