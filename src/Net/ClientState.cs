using System.Collections.Generic;
using Catedral;
using Gnomes.Server;
using Gnomes.UI;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.Net;

/// <summary>Client-side cache of the latest simulation state snapshots.</summary>
internal static class ClientState
{
    /// <summary>
    /// Keyed by NetId. A newer snapshot replaces the older one whole, and entries are only removed
    /// by Clear.
    /// </summary>
    public static readonly Dictionary<uint, GnomeStateMsg> Gnomes = new Dictionary<uint, GnomeStateMsg>();

    /// <summary>Local arrival sequence number of each gnome's latest snapshot.</summary>
    public static readonly Dictionary<uint, int> GnomeStateSeq = new Dictionary<uint, int>();

    /// <summary>
    /// Clear does not reset this counter, so numbers handed out after a reconnect stay above those
    /// handed out before it.
    /// </summary>
    private static int _nextSeq;

    public static StashContentsMsg Stash;
    public static bool HasStash;
    /// <summary>
    /// Version counters only ever go up. Readers compare them with a stored copy to spot a change.
    /// Team has no counter, so its readers must poll.
    /// </summary>
    public static int StashVersion;

    public static TeamStateMsg Team;
    public static bool HasTeam;

    /// <summary>Last filter state pushed by the server.</summary>
    public static GnomeFilterStateMsg Filters;
    public static bool HasFilters;
    public static int FiltersVersion;
    public static WeaponShopMsg WeaponShop;
    public static bool HasWeaponShop;
    public static int WeaponShopVersion;

    public static readonly Dictionary<uint, GnomeBackpackMsg> Backpacks =
        new Dictionary<uint, GnomeBackpackMsg>();

    /// <summary>Bumped on every backpack update.</summary>
    public static int BackpackVersion;
    public static readonly Dictionary<uint, HornPlay> Horns =
        new Dictionary<uint, HornPlay>();

    /// <summary>Bumped on every horn update.</summary>
    public static int HornVersion;

    public static KingShieldMsg KingShield;
    public static bool HasKingShield;
    public static int KingShieldVersion;

    /// <summary>Client time of the latest KingShield message, used to count down BackIn between
    /// messages.</summary>
    public static float KingShieldAt;

    /// <summary>A shield event, stamped with the client time it arrived.</summary>
    public struct ShieldPulse
    {
        public float At;
        public float Amount;
        public float Radius;
        public int Hits;
        public Vector3 FairyPos;
        public Vector3 KingPos;

        public static ShieldPulse None => new ShieldPulse { At = -100f };

        /// <summary>Seconds since the pulse fired.</summary>
        public float Age => Time.time - At;
    }

    /// <summary>
    /// ShieldPulse.None sets At to -100, so Age is at least 100 seconds from startup. Any effect
    /// keyed on a recent Age treats an unset pulse as long finished.
    /// </summary>
    public static ShieldPulse ShieldBreak = ShieldPulse.None;
    public static ShieldPulse ShieldRestore = ShieldPulse.None;
    public static ShieldPulse ShieldHeal = ShieldPulse.None;

    private static bool _initialized;

    public static void Init()
    {
        // Guards against subscribing twice. Doubled handlers would apply each message twice and
        // bump every version counter by two.
        if (_initialized) return;
        _initialized = true;

        // The sequence is bumped before it is stored, so the first snapshot gets 1 and 0 never
        // appears as a real arrival.
        GnomeNet.OnGnomeState += m => { Gnomes[m.NetId] = m; GnomeStateSeq[m.NetId] = ++_nextSeq; };
        GnomeNet.OnTeamState += m => { Team = m; HasTeam = true; };
        GnomeNet.OnStashContents += m => { Stash = m; HasStash = true; StashVersion++; };
        GnomeNet.OnFilterState += m => { Filters = m; HasFilters = true; FiltersVersion++; };
        GnomeNet.OnWeaponShop += m => { WeaponShop = m; HasWeaponShop = true; WeaponShopVersion++; };
        GnomeNet.OnGnomeBackpack += m => { Backpacks[m.NetId] = m; BackpackVersion++; };
        GnomeNet.OnGnomeHorn += m =>
        {
            // Each receiver starts after its own delay, clamped to GnomeHornMsg.MaxStagger.
            float now = Time.time;
            // The receiver count comes from NetIds alone. A missing Delays array, or one shorter
            // than NetIds, gives those receivers no delay.
            for (int i = 0; i < m.NetIds.Length; i++)
            {
                // Example: with now = 10 and Delays {0.1, 0.9}, the start times are 10.1 and 10.4,
                // because 0.9 is clamped to MaxStagger.
                float late = m.Delays != null && i < m.Delays.Length
                    ? Mathf.Clamp(m.Delays[i], 0f, GnomeHornMsg.MaxStagger)
                    : 0f;

                // A new ceremony replaces any play still running for that gnome and restarts it
                // from the new start time.
                Horns[m.NetIds[i]] = new HornPlay
                {
                    StartAt = now + late,
                    Seconds = Mathf.Max(0f, m.Seconds)
                };
            }
            // Bumped once per message, even when NetIds is empty.
            HornVersion++;
        };

        GnomeNet.OnKingShield += m =>
        {
            float now = Time.time;
            KingShield = m;
            HasKingShield = true;
            // Stamped on every shield message, so ShieldBackIn counts down from the BackIn in the
            // latest message, not the one from the break.
            KingShieldAt = now;
            KingShieldVersion++;

            // Other event values only refresh the snapshot. Each pulse keeps its previous value
            // until its own event arrives again.
            switch (m.Event)
            {
                case KingShieldEvent.Break:
                    ShieldBreak = new ShieldPulse
                    {
                        At = now,
                        Amount = m.Amount,
                        Radius = Mathf.Max(0f, m.Radius),
                        Hits = m.Hits
                    };
                    break;
                case KingShieldEvent.Restore:
                    ShieldRestore = new ShieldPulse { At = now, FairyPos = m.FairyPos, KingPos = m.KingPos };
                    break;
                case KingShieldEvent.Heal:
                    ShieldHeal = new ShieldPulse { At = now, Amount = m.Amount, FairyPos = m.FairyPos, KingPos = m.KingPos };
                    break;
            }
        };
    }

    /// <summary>Ore currently selected in the shared ore filter. Unknown ore stays collectable.</summary>
    public static bool OreSelected(string itemId)
    {
        // With no filter packet or no ore list, every ore counts as selected. An id missing from
        // the list also counts as selected.
        if (!HasFilters || Filters.OreIds == null) return true;
        for (int i = 0; i < Filters.OreIds.Length; i++)
        {
            if (Filters.OreIds[i] != itemId) continue;
            // The first matching id decides. A null or short OreSelected array leaves that ore
            // selected.
            return Filters.OreSelected == null || i >= Filters.OreSelected.Length
                || Filters.OreSelected[i];
        }
        return true;
    }

    /// <summary>Collector filter selection by category and by rarity tier.</summary>
    public static bool CollectorCategorySelected(CollectorCategory category)
    {
        if (!HasFilters) return true;
        // One bit per category, indexed by the enum value.
        return (Filters.CollectorCategoryMask & (1 << (byte)category)) != 0;
    }

    public static bool CollectorRaritySelected(int rarity)
    {
        // Rarities outside 0..4 have no bit in the mask and always count as selected.
        if (!HasFilters || rarity < 0 || rarity > 4) return true;
        return (Filters.CollectorRarityMask & (1 << rarity)) != 0;
    }

    /// <summary>No category or no rarity selected: the collector collects nothing at all.</summary>
    public static bool CollectorSelectsNothing => HasFilters
        && ((Filters.CollectorCategoryMask & CollectorCategories.AllMask) == 0
            || (Filters.CollectorRarityMask & GnomeFilters.AllRarities) == 0);

    /// <summary>Potion price and capacity, as last told by the server.</summary>
    public static int PotionCost => HasTeam ? Mathf.Max(0, Team.PotionCost) : PotionConfig.Cost;
    /// <summary>
    /// A capacity of zero or less falls back to the config value. PotionCost above keeps a server
    /// cost of 0 and only lifts negatives to 0.
    /// </summary>
    public static int PotionCapacity => HasTeam && Team.PotionCapacity > 0 ? Team.PotionCapacity : PotionConfig.Capacity;

    /// <summary>Candies one weapon of `rarity` costs, as last told by the server (falls back to
    /// canonical values before the first team packet).</summary>
    public static int WeaponCandies(Rarity rarity)
    {
        // The index is clamped to the five rarities, so a higher rarity reads the last entry of
        // the server table.
        int i = Mathf.Clamp((int)rarity, 0, 4);
        return HasTeam && Team.WeaponCandies != null && i < Team.WeaponCandies.Length
            ? Team.WeaponCandies[i]
            : TeamProgress.WeaponCandies(rarity);
    }

    public static bool BackpackSell => HasTeam && Team.BackpackSell;

    /// <summary>Level cap for an upgrade track, as last told by the server (canonical fallback before
    /// the first team packet).</summary>
    public static int UpgradeMaxLevel(UpgradeTrack track)
    {
        // These two tracks have their own max-level fields. A value of 0 means the server sent
        // none, and the config value is used.
        if (track == UpgradeTrack.ForgeMultiplier)
            return HasTeam && Team.ForgeMultMaxLevel > 0 ? Team.ForgeMultMaxLevel
                : UpgradeConfig.MaxLevel(track);
        if (track == UpgradeTrack.DoubleCollect)
            return HasTeam && Team.DoubleMaxLevel > 0 ? Team.DoubleMaxLevel
                : UpgradeConfig.MaxLevel(track);

        // The remaining tracks index UpgradeMaxLevels by enum value. A short or missing array
        // falls back per track.
        int i = (int)track;
        return HasTeam && Team.UpgradeMaxLevels != null && i >= 0 && i < Team.UpgradeMaxLevels.Length
            ? Team.UpgradeMaxLevels[i]
            : UpgradeConfig.MaxLevel(track);
    }

    /// <summary>This gnome's tier cap for `track`, as sent in its snapshot (canonical fallback when
    /// the snapshot has none).</summary>
    public static int TrackTierCap(in GnomeStateMsg s, UpgradeTrack track)
    {
        // These two caps come straight from their own snapshot fields with no fallback. A value of
        // 0 reads as uncapped in AtTierCap.
        if (track == UpgradeTrack.ForgeMultiplier) return s.ForgeMultTierCap;
        if (track == UpgradeTrack.DoubleCollect) return s.DoubleTierCap;

        int i = (int)track;
        return s.TrackTierCaps != null && i >= 0 && i < s.TrackTierCaps.Length
            ? s.TrackTierCaps[i]
            : UpgradeConfig.TierCap(track, s.Level);
    }

    /// <summary>
    /// Any track not listed maps to the slot level.
    /// </summary>
    public static int TrackLevel(in GnomeStateMsg s, UpgradeTrack track) => track switch
    {
        UpgradeTrack.Speed => s.SpeedLevel,
        UpgradeTrack.Stack => s.StackLevel,
        UpgradeTrack.ChestCapacity => s.ChestCapacityLevel,
        UpgradeTrack.SellSpeed => s.SellSpeedLevel,
        UpgradeTrack.ForgeMultiplier => s.ForgeMultLevel,
        UpgradeTrack.DoubleCollect => s.DoubleLevel,
        _ => s.SlotLevel
    };

    public static int NextUpgradeCost(in GnomeStateMsg s, UpgradeTrack track) => track switch
    {
        UpgradeTrack.Speed => s.NextSpeedCost,
        UpgradeTrack.Stack => s.NextStackCost,
        UpgradeTrack.ChestCapacity => s.NextChestCapacityCost,
        UpgradeTrack.SellSpeed => s.NextSellSpeedCost,
        UpgradeTrack.ForgeMultiplier => s.NextForgeMultCost,
        UpgradeTrack.DoubleCollect => s.NextDoubleCost,
        _ => s.NextSlotCost
    };

    /// <summary>Unlock price of a track; the forge-multiplier track has its own price, as last told by
    /// the server (canonical fallback before the first team packet).</summary>
    public static int UnlockCost(UpgradeTrack track)
    {
        // Every track except ForgeMultiplier shares the common unlock price.
        if (track != UpgradeTrack.ForgeMultiplier) return UpgradeUnlockCost;
        return HasTeam && Team.ForgeMultUnlockCost > 0 ? Team.ForgeMultUnlockCost
            : UpgradeConfig.ForgeMultUnlockCostValue;
    }

    /// <summary>The track has reached this gnome's tier cap but not the track's maximum level.</summary>
    public static bool AtTierCap(in GnomeStateMsg s, UpgradeTrack track)
    {
        int level = TrackLevel(s, track);
        int cap = TrackTierCap(s, track);
        // Example: with level 10, cap 10 and max 20 this returns true. At level 20 it returns
        // false because the track is fully maxed, not tier-capped.
        return cap > 0 && level >= cap && level < UpgradeMaxLevel(track);
    }

    /// <summary>First level of the next rarity tier.</summary>
    public static int NextTierLevel(in GnomeStateMsg s)
    {
        return GnomeWorker.TierStartLevel(s.RarityTier + 1);
    }

    /// <summary>
    /// -1 means no team packet yet, so callers can tell that apart from a timer at zero.
    /// </summary>
    public static float WeaponShopSecondsLeft => HasTeam ? Team.WeaponShopSecondsLeft : -1f;

    public static bool TryGetShopSlot(int slot, out string itemId, out int price)
    {
        itemId = null;
        price = 0;
        // A slot outside the item list fails. A slot past the price list still succeeds with price
        // 0.
        if (!HasWeaponShop || WeaponShop.ItemIds == null || slot < 0 || slot >= WeaponShop.ItemIds.Length)
            return false;

        itemId = WeaponShop.ItemIds[slot];
        price = WeaponShop.Prices != null && slot < WeaponShop.Prices.Length ? WeaponShop.Prices[slot] : 0;
        // itemId is filled in even when the result is false because the id is empty.
        return !string.IsNullOrEmpty(itemId);
    }

    /// <summary>Percent chance for two weapons to merge into this rarity, as last told by the server
    /// (canonical fallback before the first team packet).</summary>
    public static int MergeChance(Rarity rarity)
    {
        int i = Mathf.Clamp((int)rarity, 0, 4);
        return HasTeam && Team.MergeChances != null && i < Team.MergeChances.Length
            ? Team.MergeChances[i]
            : WeaponMerge.UpChancePercent(rarity);
    }

    public static bool TryGetBackpack(uint netId, out GnomeBackpackMsg backpack) => Backpacks.TryGetValue(netId, out backpack);

    /// <summary>Whether this kind's hat lies on the ground.</summary>
    public static bool HatOnGround(GnomeKind kind) => HasTeam && (Team.HatsOnGround & GnomeNet.KindBit(kind)) != 0;

    /// <summary>Has the player bought this kind's hat?</summary>
    public static bool HatOwned(GnomeKind kind) => HasTeam && (Team.HatsOwned & GnomeNet.KindBit(kind)) != 0;

    /// <summary>Is this kind's gnome unlocked?</summary>
    public static bool GnomeUnlocked(GnomeKind kind) => HasTeam && (Team.GnomesUnlocked & GnomeNet.KindBit(kind)) != 0;

    /// <summary>Hat bought but its gnome not unlocked yet.</summary>
    public static bool HatToDeliver(GnomeKind kind) => HatOwned(kind) && !GnomeUnlocked(kind);

    /// <summary>
    /// Always false before the first team packet, because HatOwned needs HasTeam.
    /// </summary>
    public static bool AnyHatToDeliver
    {
        get
        {
            foreach (GnomeKind kind in GnomeNet.AllKinds)
                if (HatToDeliver(kind)) return true;
            return false;
        }
    }

    /// <summary>Candies one hat purchase costs, as last told by the server.</summary>
    public static int HatCandyCost(GnomeKind kind) => kind switch
    {
        GnomeKind.Collector => HasTeam ? Mathf.Max(0, Team.CollectorCost) : TeamProgress.BuyCost(kind),
        GnomeKind.Seller => HasTeam ? Mathf.Max(0, Team.SellerCost) : TeamProgress.BuyCost(kind),
        GnomeKind.ChestRunner => HasTeam ? Mathf.Max(0, Team.RunnerCost) : TeamProgress.BuyCost(kind),
        _ => 0
    };

    /// <summary>Weapon rarity a hat produces. Before the first team packet falls back to the default
    /// wake rarity.</summary>
    public static Rarity HatWeaponRarity => HasTeam
        ? (Rarity)Mathf.Clamp(Team.WakeRarity, 0, 4)
        : DifficultyScaling.WakeRarity;

    /// <summary>The horn play for a gnome while it is still running.</summary>
    public static bool TryGetHorn(uint netId, out HornPlay play)
    {
        // Also true before StartAt while a staggered play waits to begin. Expired plays stay in
        // Horns and are only dropped by Clear.
        if (Horns.TryGetValue(netId, out play) && Time.time < play.EndAt) return true;
        play = default;
        return false;
    }

    /// <summary>
    /// Example: StartAt 10 and Seconds 2 give BlowAt 10.35, LowerAt 12.35 and EndAt 12.7.
    /// </summary>
    public struct HornPlay
    {
        /// <summary>Client time the raise starts (arrival time plus the receiver's stagger delay).</summary>
        public float StartAt;

        /// <summary>Hold length between raise and lower.</summary>
        public float Seconds;

        /// <summary>When the raise has landed.</summary>
        public float BlowAt => StartAt + GnomeHornMsg.RaiseSeconds;

        /// <summary>When lowering begins.</summary>
        public float LowerAt => BlowAt + Seconds;

        /// <summary>Done once the lower completes.</summary>
        public float EndAt => LowerAt + GnomeHornMsg.LowerSeconds;
    }

    public static int FairyLevel => HasTeam ? Team.FairyLevel : 0;
    public static int FairyXp => HasTeam ? Mathf.Max(0, Team.FairyXp) : 0;
    public static int FairyXpNext => HasTeam ? Mathf.Max(0, Team.FairyXpNext) : 0;
    public static int FairyXpPerKill => HasTeam ? Team.FairyXpPerKill : 0;
    public static int MonsterBonusPercent => HasTeam ? Team.MonsterBonusPercent : 0;
    public static int ShieldPercent => HasTeam ? Mathf.Max(0, Team.ShieldPercent) : 0;
    public static int SellerWeaponsLevel => HasTeam ? Team.SellerWeaponsLevel : 0;
    public static Rarity SellerWeaponsMaxRarity => (Rarity)Mathf.Clamp(
        HasTeam ? Team.SellerWeaponsMaxRarity : 0, 0, 4);

    /// <summary>Whether a shield exists at all (MaxHp == 0 means none).</summary>
    public static bool ShieldActive => HasKingShield && KingShield.MaxHp > 0f;

    /// <summary>Shield health fraction, 0..1.</summary>
    public static float ShieldFraction => ShieldActive
        ? Mathf.Clamp01(KingShield.Hp / KingShield.MaxHp) : 0f;

    /// <summary>
    /// Broken is ignored when MaxHp is 0, so a shield that does not exist never reads as broken.
    /// </summary>
    public static bool ShieldBroken => ShieldActive && KingShield.Broken;

    /// <summary>Seconds until a broken shield comes back, counted down on the local clock since the
    /// last shield message.</summary>
    public static float ShieldBackIn => ShieldBroken
        ? Mathf.Max(0f, KingShield.BackIn - (Time.time - KingShieldAt)) : 0f;

    public static int ForgeLevel => HasTeam ? Team.ForgeLevel : 0;
    /// <summary>Server parameter with a default before the first team packet.</summary>
    public static int MaxGnomeLevel => HasTeam && Team.MaxGnomeLevel > 0 ? Team.MaxGnomeLevel : GnomeWorker.MaxLevel;
    public static int UpgradeUnlockCost => HasTeam
        ? Mathf.Max(0, Team.UpgradeUnlockCost)
        : UpgradeConfig.UnlockCostValue;
    /// <summary>
    /// Example: level 105 with a cap of 99 gives 6 extra levels. Levels at or below the cap give 0.
    /// </summary>
    public static int ExtraLevels(in GnomeStateMsg s) => Mathf.Max(0, s.Level - MaxGnomeLevel);

    public static string ExtraLevelBonusText(int extraLevels)
    {
        if (extraLevels <= 0) return "";
        // Before the first team packet, each extra level counts 1 toward both damage and health.
        float damage = extraLevels * (HasTeam ? Team.ExtraLevelDamage : 1f);
        float health = extraLevels * (HasTeam ? Team.ExtraLevelHealth : 1f);
        // When both bonuses round to the same value, one combined phrase is shown instead of two.
        return Mathf.Abs(damage - health) < 0.01f
            ? Lang.T("+" + GnomeWorker.PercentText(damage) + " de dano e vida",
                "+" + GnomeWorker.PercentText(damage) + " damage and health")
            : Lang.T("+" + GnomeWorker.PercentText(damage) + " de dano e +" + GnomeWorker.PercentText(health) + " de vida",
                "+" + GnomeWorker.PercentText(damage) + " damage and +" + GnomeWorker.PercentText(health) + " health");
    }

    /// <summary>Short damage bonus text for extra levels.</summary>
    public static string ExtraLevelShortText(int extraLevels) =>
        "+" + GnomeWorker.PercentText(extraLevels * (HasTeam ? Team.ExtraLevelDamage : 1f));

    /// <summary>Cache key covering both extra-level multipliers.</summary>
    public static int ExtraLevelKey =>
        Mathf.Clamp(Mathf.RoundToInt((HasTeam ? Team.ExtraLevelDamage : 1f) * 100f), 0, 32767) << 16 |
        Mathf.Clamp(Mathf.RoundToInt((HasTeam ? Team.ExtraLevelHealth : 1f) * 100f), 0, 65535);

    /// <summary>
    /// Bit n of UnlockedTracks is the track with enum value n.
    /// </summary>
    public static bool TrackUnlocked(in GnomeStateMsg s, UpgradeTrack track) =>
        ((s.UnlockedTracks >> (byte)track) & 1) != 0;

    /// <summary>Forge levels per sell tier (falls back to defaults before the first team packet).</summary>
    public static int[] SellTiers => HasTeam && Team.SellTierForgeLevels != null
        && Team.SellTierForgeLevels.Length == GnomeNet.SellTierCount
            ? Team.SellTierForgeLevels : SellerConfig.SellTierLevels;

    /// <summary>
    /// Counts are summed over every entry with this id, so an item split across several entries is
    /// totalled. Only indices present in both arrays are read.
    /// </summary>
    public static int StashCountOf(string itemId)
    {
        if (!HasStash || Stash.ItemIds == null || Stash.Counts == null) return 0;
        int count = 0;
        for (int i = 0; i < Stash.ItemIds.Length && i < Stash.Counts.Length; i++)
            if (Stash.ItemIds[i] == itemId) count += Stash.Counts[i];
        return count;
    }

    /// <summary>
    /// Counts entries, not items. One entry holding many items uses one slot.
    /// </summary>
    public static int StashUsedSlots => HasStash && Stash.ItemIds != null ? Stash.ItemIds.Length : 0;

    public static bool TryGetGnome(GnomeKind kind, out GnomeStateMsg state)
    {
        state = default;
        bool found = false;
        // When several entities share a kind, the one with the highest NetId wins, so the pick
        // stays stable however All is ordered.
        foreach (var entity in GnomeEntity.All)
        {
            if (entity == null || entity.Kind != kind || !entity.TryGetState(out GnomeStateMsg s)) continue;
            if (!found || s.NetId > state.NetId)
            {
                state = s;
                found = true;
            }
        }
        return found;
    }

    /// <summary>Drop all cached state (on disconnect).</summary>
    public static void Clear()
    {
        // The text cache is cleared along with the data it was built from.
        GnomeSheet.ClearTextCache();
        Gnomes.Clear();
        GnomeStateSeq.Clear();
        HasStash = false;
        Stash = default;
        HasTeam = false;
        Team = default;
        HasFilters = false;
        Filters = default;
        // Versions are bumped rather than reset, so readers holding an older copy still see a
        // change and rebuild against the empty state.
        FiltersVersion++;
        StashVersion++;
        HasWeaponShop = false;
        WeaponShop = default;
        WeaponShopVersion++;
        Backpacks.Clear();
        BackpackVersion++;
        Horns.Clear();
        HornVersion++;
        HasKingShield = false;
        KingShield = default;
        // Gives ShieldBackIn no stale base time. With HasKingShield false it returns 0 anyway.
        KingShieldAt = 0f;
        KingShieldVersion++;
        ShieldBreak = ShieldPulse.None;
        ShieldRestore = ShieldPulse.None;
        ShieldHeal = ShieldPulse.None;
    }
}
