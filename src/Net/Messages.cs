using Catedral;
using Gnomes.Server;
using Mirror;
using UnityEngine;

namespace Gnomes.Net;

/// <summary>Snapshot of one gnome's state (pushed to observing clients).</summary>
internal struct GnomeStateMsg : NetworkMessage
{
    /// <summary>
    /// Key of ClientState.Gnomes, and the id that backpack and horn entries refer to.
    /// </summary>
    public uint NetId;
    public GnomeKind Kind;
    public Vector3 Position;
    public float Yaw;
    public GnomeState State;
    public int Level;
    public int Xp;
    public int XpNext;
    public bool Unlocked;
    public int Carried;
    public int CarrySlots;

    /// <summary>What the gnome is carrying.</summary>
    public string CarriedItemId;

    /// <summary>How many times this gnome has teleported.</summary>
    public byte TeleportCount;

    /// <summary>Whether the gnome is mid-hop.</summary>
    public bool Hopping;

    /// <summary>Whether the gnome is depositing.</summary>
    public bool Depositing;

    /// <summary>Why the gnome is idle; turned into text by `WantedLabel`.</summary>
    public IdleReason WantedReason;

    /// <summary>First reason argument.</summary>
    public byte WantedArg;

    /// <summary>Second reason argument.</summary>
    public byte WantedArg2;

    /// <summary>Item the gnome is set to look for ("" = none).</summary>
    public string WantedItemId;

    /// <summary>Live health for the name bar.</summary>
    public float Hp;
    public float MaxHp;

    public bool Angry;

    /// <summary>Weapon item the gnome wears ("" = unarmed).</summary>
    public string WeaponItemId;

    /// <summary>Progress of the current revive. 0 = not reviving right now.</summary>
    public float ReviveProgress;

    /// <summary>Upgrade-track levels, prices and effects.</summary>
    public byte SpeedLevel;
    public byte StackLevel;
    public byte SlotLevel;
    public int NextSpeedCost;
    public int NextStackCost;
    public int NextSlotCost;
    public float SpeedMultiplier;
    public float NextSpeedMultiplier;
    public int StackPercent;
    public int NextStackPercent;
    public byte ExtraSlots;
    public byte NextExtraSlots;
    public byte ActionProgress;

    /// <summary>Length of the current action.</summary>
    public float ActionSeconds;

    public byte CarriedPotions;

    /// <summary>Chest-capacity track: level, next cost, current and next capacity.</summary>
    public byte ChestCapacityLevel;
    public int NextChestCapacityCost;
    public byte ChestCapacity;
    public byte NextChestCapacity;
    public byte SellSpeedLevel;
    public int NextSellSpeedCost;
    public float SellSpeedMultiplier;
    public float NextSellSpeedMultiplier;
    /// <summary>
    /// NoReviveTarget (255) means there is no revive target. Any other value names the target kind.
    /// </summary>
    public byte ReviveTargetKind;
    /// <summary>
    /// Bitmask with one bit per UpgradeTrack value, read by ClientState.TrackUnlocked. A byte
    /// leaves room for eight tracks.
    /// </summary>
    public byte UnlockedTracks;
    public bool Maxed;
    public bool SellPlatinum;
    public float Dps;

    /// <summary>Rarity tier this gnome has reached.</summary>
    public byte RarityTier;

    /// <summary>This gnome's cap per track (indexed by UpgradeTrack); when missing, clients fall back
    /// to UpgradeConfig.TierCap.</summary>
    public byte[] TrackTierCaps;

    public int StackBonusPercent;
    public int NextStackBonusPercent;

    /// <summary>Forge-multiplier track.</summary>
    public byte ForgeMultLevel;
    public int NextForgeMultCost;
    public float ForgeMultiplier;
    public float NextForgeMultiplier;
    public byte ForgeMultTierCap;

    /// <summary>Double-collect track.</summary>
    public byte DoubleLevel;
    public int NextDoubleCost;
    public float DoubleChance;
    public float NextDoubleChance;
    public byte DoubleTierCap;

    /// <summary>ReviveTargetKind value meaning "none".</summary>
    public const byte NoReviveTarget = 255;
    public const int TrackCount = 5;

    /// <summary>The idle reason worded locally on the reading machine.</summary>
    public string WantedLabel => GnomeNet.IdleText(WantedReason, WantedArg, WantedArg2);

    /// <summary>Always false.</summary>
    public bool PotionReserve => false;
}

/// <summary>One batched horn ceremony: a single message carries every receiver. NetIds and Delays
/// pair up index for index.</summary>
internal struct GnomeHornMsg : NetworkMessage
{
    public float Seconds;
    /// <summary>
    /// A missing or short Delays array leaves those receivers with no stagger on the client.
    /// </summary>
    public uint[] NetIds;
    public float[] Delays;
    public const int MaxGnomes = 8;
    /// <summary>
    /// Example: with a delay of 0.2 and Seconds 2, HoldSeconds gives 0.2 + 0.35 + 2 + 0.35 = 2.9.
    /// </summary>
    public const float RaiseSeconds = 0.35f;
    public const float LowerSeconds = 0.35f;

    /// <summary>Widest spread the per-gnome stagger is allowed to reach.</summary>
    public const float MaxStagger = 0.4f;

    public const float MinGap = 0.1f;

    /// <summary>Total time from the ceremony start until this gnome has lowered its horn.</summary>
    public static float HoldSeconds(float delay, float seconds) => delay + RaiseSeconds + seconds + LowerSeconds;
}

/// <summary>A chat notice to one client.</summary>
internal struct GnomeNoticeMsg : NetworkMessage
{
    /// <summary>
    /// Shown when Lang.Pt is set, and as the fallback whenever TextEn is null or empty.
    /// </summary>
    public string Text;
    public NoticeStyle Style;

    /// <summary>Rarity used to fill `RarityPlaceholder` in the text.</summary>
    public byte RarityTint;

    /// <summary>English version of `Text`.</summary>
    public string TextEn;

    /// <summary>Item used to fill `ItemPlaceholder` in the text.</summary>
    public string ItemId;
    /// <summary>
    /// Placeholders are plain substrings. Text that needs them literally would be filled in as
    /// well.
    /// </summary>
    public const string RarityPlaceholder = "{r}";
    public const string ItemPlaceholder = "{i}";

    /// <summary>Text in the receiver's current language; falls back to `Text` when there is no
    /// English version.</summary>
    public string Localized => (Lang.Pt || string.IsNullOrEmpty(TextEn)) ? Text : TextEn;
}

/// <summary>Client hello: the mod version and protocol, e.g. "0.7.0|p28".</summary>
internal struct GnomeHelloMsg : NetworkMessage
{
    public string Version;
}

/// <summary>The server's answer to a hello with a matching protocol.</summary>
internal struct GnomeHelloAckMsg : NetworkMessage
{
    public int Protocol;
}

/// <summary>The fairy summons a gnome: charge at the fairy, then the gnome appears at the spot.</summary>
internal struct GnomeSummonMsg : NetworkMessage
{
    public uint NetId;
    public GnomeKind Kind;
    public Vector3 Fairy;
    public Vector3 Spot;
    public float Charge;
    public float Appear;
}

/// <summary>Team-wide progress, prices and tome bonuses (pushed to observing clients).</summary>
internal struct TeamStateMsg : NetworkMessage
{
    public int Candies;
    public int KillPoints;
    public int StashLevel;
    public int StashSlots;
    public int StashUpgradeCost;
    public int UnlockWave;
    public byte Difficulty;
    public byte WakeRarity;
    public int ForgeLevel;
    public int SellerUnlockForgeLevel;
    public int ChestsOpened;
    public int RunnerUnlockChests;
    public bool SellerAvailable;
    public bool RunnerAvailable;

    /// <summary>Forge level per sell tier (GnomeNet.SellTierCount entries on the wire).</summary>
    public int[] SellTierForgeLevels;

    public bool AllyHealOn;
    public byte AllyHealThreshold;
    public byte AllyHealPercent;
    public bool SellerOwned;
    public bool RunnerOwned;
    public int SellerCost;
    public int RunnerCost;
    public int SellerLevel;
    public int RunnerLevel;
    public bool GateDestroyed;
    public int MaxGnomeLevel;
    public int UpgradeUnlockCost;
    public float ExtraLevelDamage;
    public float ExtraLevelHealth;
    public int SellPlatinumCost;
    public int StashStackSize;
    public int StashStackNextSize;
    public int StashStackCost;
    public bool StashStackUnlocked;
    public int StashStackUnlockLevel;
    public int PotionCost;
    public byte PotionCapacity;

    /// <summary>Max level per upgrade track, indexed by UpgradeTrack (5 entries on the wire).</summary>
    public byte[] UpgradeMaxLevels;

    /// <summary>Candies per weapon rarity (GnomeNet.RarityCount entries).</summary>
    public int[] WeaponCandies;

    /// <summary>Tome bonuses: TomeGroup flags, TomeAggregateMode, and the combined values.</summary>
    public ushort TomeGroups;
    public byte TomeMode;
    public byte TomePlayers;
    public float TomeAttack;
    public float TomeEliteBoss;
    public float TomeNearby;
    public float TomeNearbyDistance;
    public float TomeAboveHp;
    public float TomeAboveHpThreshold;
    public float TomeProjectiles;
    public float TomeHealth;
    public float TomeRegen;
    public float TomeStack;
    public float TomeMeleePoison;
    public float TomeMeleeBurn;
    public float TomeMeleeFrozen;
    public float TomeMeleeSlow;
    public float TomeRangedPoison;
    public float TomeRangedBurn;
    public float TomeRangedFrozen;
    public float TomeRangedSlow;

    public byte ForgeMultMaxLevel;
    public int ForgeMultUnlockCost;
    public float WeaponShopSecondsLeft;

    /// <summary>Merge up-chance per rarity (GnomeNet.RarityCount entries).</summary>
    public byte[] MergeChances;

    /// <summary>One GnomeNet.KindBit per hat lying on the ground.</summary>
    public byte HatsOnGround;
    public byte HatsOwned;
    public byte GnomesUnlocked;
    public int CollectorCost;
    public byte FairyLevel;
    public int FairyXp;
    public int FairyXpNext;
    public byte FairyXpPerKill;
    public byte MonsterBonusPercent;
    public int ShieldPercent;
    public byte SellerWeaponsLevel;
    public byte SellerWeaponsMaxRarity;
    public bool BackpackSell;
    public byte DoubleMaxLevel;
}

/// <summary>Asks the server for the stash contents.</summary>
internal struct StashRequestMsg : NetworkMessage
{
    public byte Unused;
}

/// <summary>Takes an amount of one stash slot into the player's inventory.</summary>
internal struct StashTakeMsg : NetworkMessage
{
    public int Slot;
    public string ItemId;
    public int Amount;
}

/// <summary>Sorts the stash or discards the listed stacks. Slots, ItemIds and Counts pair up index for index.</summary>
internal struct StashManageMsg : NetworkMessage
{
    public StashAction Action;
    public int[] Slots;
    public string[] ItemIds;
    public int[] Counts;
}

/// <summary>The stash contents. ItemIds and Counts pair up index for index.</summary>
internal struct StashContentsMsg : NetworkMessage
{
    public uint NetId;
    public int Slots;
    public string[] ItemIds;
    public int[] Counts;
}

/// <summary>A shop request for one gnome. Slots, ItemIds, Counts and FromBackpack pair up index for index.</summary>
internal struct ShopActionMsg : NetworkMessage
{
    public ShopAction Action;
    public GnomeKind Target;

    /// <summary>The track level the client saw when it clicked.</summary>
    public byte ExpectedLevel;

    /// <summary>UpgradeTrack value, for UnlockUpgrade.</summary>
    public byte Track;
    public int[] Slots;
    public string[] ItemIds;
    public int[] Counts;
    public bool[] FromBackpack;
}

/// <summary>The player holds (or lets go of) the revive on a knocked-out gnome.</summary>
internal struct ReviveGnomeMsg : NetworkMessage
{
    public uint NetId;
    public bool Holding;
}

/// <summary>Changes one filter field.</summary>
internal struct GnomeFilterMsg : NetworkMessage
{
    public FilterField Field;
    public string ItemId;
    public byte Rarity;
    public bool Selected;

    /// <summary>CollectorCategory value.</summary>
    public byte Category;
}

/// <summary>Every filter's state. OreIds, OreHeat and OreSelected pair up index for index.</summary>
internal struct GnomeFilterStateMsg : NetworkMessage
{
    public bool RunnerTomeChests;
    public bool RunnerItemChests;

    /// <summary>One bit per rarity.</summary>
    public byte RunnerRarityMask;
    public string[] OreIds;
    public int[] OreHeat;
    public bool[] OreSelected;

    /// <summary>One bit per CollectorCategory value.</summary>
    public ushort CollectorCategoryMask;
    public byte CollectorRarityMask;
}

/// <summary>The player picks up a gnome hat.</summary>
internal struct GnomeHatPickupMsg : NetworkMessage
{
    public uint NetId;
}

/// <summary>A gnome was healed by this amount.</summary>
internal struct GnomeHealMsg : NetworkMessage
{
    public uint NetId;
    public float Amount;
}

/// <summary>A gnome attacks. Extra projectiles follow every ExtraInterval; their arrays pair up index for
/// index (at most 8 on the wire, while Extra keeps the full count).</summary>
internal struct GnomeAttackMsg : NetworkMessage
{
    public uint NetId;
    public AttackStyle Style;
    public uint TargetNetId;
    public Vector3 TargetPos;
    public float Windup;
    public float Travel;
    public bool Hit;
    public byte Extra;
    public float ExtraInterval;
    public uint[] ExtraNetIds;
    public Vector3[] ExtraPos;
    public float[] ExtraTravel;
}

/// <summary>How a gnome's attack ended.</summary>
internal struct GnomeAttackResultMsg : NetworkMessage
{
    public uint NetId;
    public AttackResult Result;
}

/// <summary>A gnome throws a healing potion at an ally.</summary>
internal struct GnomeThrowPotionMsg : NetworkMessage
{
    public uint NetId;
    public PotionThrowPhase Phase;
    public uint TargetNetId;
    public Vector3 TargetPos;
    public float Windup;
    public float Travel;
}

/// <summary>A gnome's backpack. ItemIds, Counts, Rarities and TomeChests pair up index for index.</summary>
internal struct GnomeBackpackMsg : NetworkMessage
{
    public uint NetId;
    public GnomeKind Kind;
    public int Slots;
    public string[] ItemIds;
    public int[] Counts;
    public byte[] Rarities;
    public bool[] TomeChests;
}

/// <summary>The weapon shop's offers (4 on the wire). ItemIds and Prices pair up index for index.</summary>
internal struct WeaponShopMsg : NetworkMessage
{
    public int Roll;
    public string[] ItemIds;
    public int[] Prices;
}

/// <summary>The King's shield state and its last event.</summary>
internal struct KingShieldMsg : NetworkMessage
{
    /// <summary>Never 0 when sent.</summary>
    public int Seq;
    public KingShieldEvent Event;
    public float Hp;
    public float MaxHp;
    public bool Broken;
    public float BackIn;
    public float Amount;
    public float Radius;
    public byte Hits;

    /// <summary>On the wire only for Heal and Restore (GnomeNet.HasFairyPoints).</summary>
    public Vector3 FairyPos;
    public Vector3 KingPos;
}

/// <summary>A gnome digs a cell.</summary>
internal struct GnomeDigMsg : NetworkMessage
{
    public uint NetId;
    public DigPhase Phase;
    public Vector3 Cell;
    public Vector3 Point;
    public Vector3 Normal;

    /// <summary>0..255.</summary>
    public byte Progress;
    public float Interval;
    public int TextureIndex;
}
