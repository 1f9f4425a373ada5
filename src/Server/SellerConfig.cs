namespace Gnomes.Server;

using UnityEngine;

/// <summary>
/// Tuning values are readonly fields, so changing them means rebuilding.
/// </summary>
internal static class SellerConfig
{
    public static readonly int XpPerForgeLevelValue = 0;
    public static readonly float FeedIntervalSeconds = 0.12f;
    public static readonly float FeedIntervalMinSeconds = 0.024f;
    public static readonly float MoveSpeedBonusPerLevel = 0.005f;
    public static readonly float MoveSpeedMaxMultiplier = 1.3f;
    public static readonly float StashWaitSeconds = 0.9f;
    public static readonly float RescanSeconds = 2f;
    public static readonly float UnreachableRetrySeconds = 20f;
    public static readonly int NoticeMinUnits = 10;
    public static readonly bool ShowForgeAnimation = true;
    public static readonly int WeaponsFromLevel = 30;
    public static readonly Rarity WeaponsMaxRarity = Rarity.Rare;
    public static readonly int WeaponTripEvery = 3;
    public static readonly float WeaponHandSeconds = 0.8f;
    /// <summary>
    /// Indexed by rarity; each entry is the forge level that unlocks selling that rarity, and 0
    /// means never. Here rarity 4 never sells.
    /// </summary>
    public static readonly int[] SellTierLevels = new int[] { 10, 20, 30, 50, 0 };
    /// <summary>
    /// Indexed by rarity; XpForOre clamps rarities outside the array to its first or last entry.
    /// </summary>
    private static readonly int[] OreXp = new int[] { 1, 2, 4, 8, 15 };

    public static bool SellsWeapon(ItemDataSO data)
    {
        return data != null && GnomeWorker.IsWeapon(data) && data.Rarity <= WeaponsMaxRarity;
    }

    /// <summary>
    /// False for null tiers or a rarity outside the array. With the tiers above, rarity 2 sells
    /// from forge level 30.
    /// </summary>
    public static bool Sells(int rarity, int forgeLevel, int[] tiers)
    {
        if (tiers == null || rarity < 0 || rarity >= tiers.Length)
            return false;
        return tiers[rarity] > 0 && forgeLevel >= tiers[rarity];
    }

    /// <summary>
    /// Returns -1 when nothing sells yet. With the tiers above, level 25 gives 1.
    /// </summary>
    public static int MaxSellRarity(int forgeLevel, int[] tiers)
    {
        if (tiers == null)
            return -1;
        for (int rarity = tiers.Length - 1; rarity >= 0; rarity--)
        {
            if (tiers[rarity] > 0 && forgeLevel >= tiers[rarity])
                return rarity;
        }
        return -1;
    }

    /// <summary>
    /// Picks the rarity with the lowest unlock level above forgeLevel and outputs that level; on a
    /// tie the lower rarity wins. Returns -1 with level 0 when no tier is left. Level 25 gives
    /// rarity 2 at level 30.
    /// </summary>
    public static int NextSellTier(int forgeLevel, int[] tiers, out int level)
    {
        level = 0;
        int next = -1;
        if (tiers == null)
            return -1;
        for (int rarity = 0; rarity < tiers.Length; rarity++)
        {
            if (tiers[rarity] > forgeLevel && (next < 0 || tiers[rarity] < level))
            {
                next = rarity;
                level = tiers[rarity];
            }
        }
        return next;
    }

    private static int LevelsAboveStart(int level)
    {
        return Mathf.Max(0, level - Plugin.LevelSpeedBaseLevel);
    }

    public static int XpForOre(Rarity rarity)
    {
        return OreXp[Mathf.Clamp((int)rarity, 0, OreXp.Length - 1)];
    }

    /// <summary>
    /// The base interval is divided by the multiplier and floored at 0.024 s: a multiplier of 2
    /// gives 0.06 s, and 5 or more gives the floor.
    /// </summary>
    public static float FeedIntervalFor(int sellSpeedLevel)
    {
        return Mathf.Max(FeedIntervalMinSeconds, FeedIntervalSeconds / UpgradeConfig.SellSpeedMultiplier(sellSpeedLevel));
    }

    /// <summary>
    /// Adds 0.5% per level above the base level and reaches the 1.3 cap 60 levels above it. Max(1,
    /// ...) keeps the clamp range valid if the cap is set below 1.
    /// </summary>
    public static float MoveSpeedFor(int level)
    {
        return Mathf.Clamp(1f + MoveSpeedBonusPerLevel * LevelsAboveStart(level), 1f, Mathf.Max(1f, MoveSpeedMaxMultiplier));
    }
}
