/*
 * Gathers the mod's tunable numbers and flags as static readonly fields of Plugin, split into a
 * partial class so other code reads them as Plugin.X. Nothing here holds changing state or runs
 * logic. Because the fields are readonly rather than const, each value is read at run time from
 * this assembly instead of being copied into the code that uses it.
 */
namespace Gnomes
{
  // ====================================================== AJUSTES (edite e recompile)
  // Parte separada do Plugin: os campos sao estaticos e continuam acessiveis como Plugin.X.
  public partial class Plugin
  {
    internal static readonly float MoveSpeed = 4f;

    /// <summary>
    /// Capacity settings that work as a set: a base slot count, a step every few levels, the slots
    /// each step adds, a cap of 16 and a stack size multiplier.
    /// </summary>
    internal static readonly int CarryBaseSlots = 3;
    internal static readonly int CarrySlotEveryLevels = 5;
    internal static readonly int CarrySlotsPerStep = 2;
    internal static readonly int CarryMaxSlots = 16;
    internal static readonly float CarryStackMultiplier = 2f;

    internal static readonly float LingerSeconds = 3f;
    internal static readonly float GnomeSightRadius = 5f;
    internal static readonly float PlayerSafeRadius = 3f;
    internal static readonly float PlayerSafeSeconds = 1.5f;
    internal static readonly float ItemMinAgeSeconds = 1f;
    internal static readonly float CollectRadius = 1.3f;
    internal static readonly float JumpGrabHeight = 3.2f;
    /// <summary>
    /// Unreachable retries start at 20 seconds and are capped at 180.
    /// </summary>
    internal static readonly float UnreachableRetrySeconds = 20f;
    internal static readonly float UnreachableRetryMaxSeconds = 180f;
    internal static readonly float PathCheckBudgetMs = 2.5f;
    internal static readonly float NearCheckRadius = 9f;
    internal static readonly bool FollowMinersWhenIdle = true;
    internal static readonly float StuckTeleportSeconds = 4f;
    internal static readonly float HomeOffsetX = 6f;
    internal static readonly float HomeOffsetZ = 7f;
    internal static readonly float DiscoverRadius = 25f;
    /// <summary>
    /// Three entries, matching the three-entry cost tables below.
    /// </summary>
    internal static readonly Rarity[] WakeWeaponRarityByDifficulty = { Rarity.Epic, Rarity.Legendary, Rarity.Legendary };
    internal static readonly int XpBase = 30, XpPerLevel = 6;
    /// <summary>
    /// Five entries, one per rarity, counted in tenths, so 12 means 1.2 experience per ore.
    /// </summary>
    internal static readonly int[] CollectorXpTenthsPerOreByRarity = { 12, 20, 40, 80, 160 };
    internal static readonly int[] CollectorXpPerWeaponByRarity = { 2, 3, 5, 20, 100 };
    internal static readonly int WaveXpPerGnome = 50;
    internal static readonly float ExtraLevelDamagePercent = 1f;
    internal static readonly float ExtraLevelHealthPercent = 1f;
    internal static readonly int CandyPerWaveBase = 20, CandyPerWave = 5;
    /// <summary>
    /// Five contiguous ranges rising from 1 to 25, one per rarity.
    /// </summary>
    internal static readonly (int min, int max)[] CandyChestRanges = { (1, 5), (5, 10), (10, 15), (15, 20), (20, 25) };
    /// <summary>
    /// Level thresholds in ascending order, with candies rising by five at each step, from 5 at
    /// level 1 to 30 at level 50.
    /// </summary>
    internal static readonly (int level, int candies)[] CandyForgeLevelTiers = { (1,5),(10,10),(20,15),(30,20),(40,25),(50,30) };
    internal static readonly int[] WeaponCandiesByRarity = { 5, 10, 20, 40, 80 };
    internal static readonly int[] CollectorCostByDifficulty = { 150, 225, 300 };
    internal static readonly int[] SellerCostByDifficulty = { 150, 225, 300 };
    internal static readonly int[] ChestRunnerCostByDifficulty = { 150, 225, 300 };
    internal static readonly int ExtraGnomeStartLevel = 1;
    internal static readonly int LevelSpeedBaseLevel = 10;
    internal static readonly bool FairyFireflies = true;
    internal static readonly int FairyFireflyCount = 8;
    internal static readonly bool FairyGarden = true;
    internal static readonly int FairyGardenCount = 10;
    internal static readonly int StashStackSize = 99;
    /// <summary>
    /// Candy thresholds in ascending order: the first tier costs nothing and gives 10 slots, and
    /// the last needs 1000 candies for 80.
    /// </summary>
    internal static readonly (int candies, int slots)[] StashTiers = { (0, 10), (100, 20), (200, 30),
      (400, 40), (600, 50), (800, 60), (1000, 80) };
    internal static readonly bool StashDiscardNotice = true;
    // ---- DEBUG
    internal static readonly bool DebugStartWithAllGnomes = false;
    internal static readonly int DebugStartCandies = 0;  // 0 = desligado
    internal static readonly int DebugStartLevel = 1;    // 1 = desligado
    internal static readonly bool DebugStartUnlocked = false;
    // -1 = usa a chance normal; 0..100 substitui (100 = drop garantido).
    internal static readonly int DebugHatDropChancePercent = -1;
    internal static readonly int DebugFairyStartLevel = -1;
    internal static readonly bool VerboseLog = false;
    internal static readonly float CollectorDiagnosticSeconds = 5f;
  }
}
