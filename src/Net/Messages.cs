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
