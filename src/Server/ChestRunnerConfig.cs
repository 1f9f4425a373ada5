// ChestRunnerConfig.cs
using UnityEngine;

namespace Gnomes.Server;

/// <summary>Runner tuning.</summary>
internal static class ChestRunnerConfig
{
    public static readonly float SpeedPerLevel      = 0.02f;
    public static readonly float MaxSpeedBonus      = 0.60f;
    public static readonly float CarrySpeedMultiplier = 0.80f;
    public static readonly float UnreachableRetrySeconds = 25f;
    public static readonly float ScanInterval       = 1f;
    public static readonly bool  AnnounceDeliveries = true;
    public static readonly float ForceOpenAfterSeconds = 30f;
    public static readonly bool  OnlyChestsPlayersSaw = true;
    public static readonly float UnseenUnreachableRetrySeconds = 120f;

    private static readonly int[] ChestXp = { 25, 50, 100, 200, 400 };
    public static readonly float ExtraNear = 25f;
    public static readonly float ExtraDetour = 40f;
    public static readonly float ExtraLookSeconds = 2.5f;

    public static int XpForChest(Rarity rarity)
    {
        // Rarity is cast to an index into the XP table. Values past the last entry get 400, and
        // negative values get 25.
        int i = Mathf.Clamp((int)rarity, 0, ChestXp.Length - 1);
        return ChestXp[i];
    }

    public static float LevelSpeedMultiplier(int level)
    {
        // Example: a player 10 levels above Plugin.LevelSpeedBaseLevel gets 10 * 0.02 = 0.2, so
        // the multiplier is 1.2. The bonus stops growing at 0.60, which is reached 30 levels over
        // the base. Levels at or below the base give 1.0.
        int over = Mathf.Max(0, level - Plugin.LevelSpeedBaseLevel);
        // A negative MaxSpeedBonus is treated as 0, so this can never return less than 1.
        float bonus = Mathf.Min(Mathf.Max(0f, MaxSpeedBonus), over * SpeedPerLevel);
        return 1f + bonus;
    }
}
