/*
 * Works out the upgrade "pyramids" (tracks) for each gnome: which tracks a gnome kind can use, how
 * many levels each track has in total and at the gnome's current rarity tier, and what a level
 * gives. It also covers the cost of the next level, the one-time unlock bit, and localized labels.
 * Levels live on GnomeWorker and are read through LevelOf and raised through Apply. Most effects
 * scale linearly with level / MaxLevel. The Forge multiplier instead adds a per-tier step for each
 * level, and chest capacity is 1 + level. IsMax and NextCost decide whether another level can be
 * bought. FillState packs all of this into a GnomeStateMsg, refilling the shared static buffers on
 * every call.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using UnityEngine;
namespace Gnomes.Server {
    // Curva unica das piramides: custo do nivel k = base * mult^k, onde k e o nivel atual da piramide.
    // TETO DE TIER: TierCap(piramide) = min(LevelsPerTier * (tier + 1), MaxLevel); a tier deriva do nivel do gnomo (RarityForLevel).
    internal static partial class UpgradeConfig {
        /// <summary>
        /// Level vectors and message fields are bytes, so every level and cap written to the
        /// network is clamped to 0..255.
        /// </summary>
        private const int HardMaxLevel = 255; // level-vectors sao byte
        /// <summary>
        /// Loops cast 0..6 to UpgradeTrack, and unlock bits use 1 &lt;&lt; track, so all seven
        /// track bits fit in one byte.
        /// </summary>
        public const int TrackCount = 7;

        /// <summary>
        /// The level is clamped to the track's MaxLevel, plus one, then clamped to
        /// 1..MaxChestCapacity. ChestCapacity takes the default of 1 level per tier in
        /// LevelsPerTier. Level 3 gives 4 chests, and any level of 7 or more gives 8.
        /// </summary>
        public static int ChestCapacityFor(int level) {
            return Mathf.Clamp(1 + Mathf.Clamp(level, 0, MaxLevel(UpgradeTrack.ChestCapacity)), 1, MaxChestCapacity);
        }

        /// <summary>
        /// Index 0 holds Portuguese texts and index 1 holds English texts. Each has 9 slots, one
        /// for each chest count 0..MaxChestCapacity.
        /// </summary>
        private static readonly string[][] ChestCountTexts = new string[2][] { new string[9], new string[9] };
        /// <summary>
        /// This starts at -1, so the first ChestCapacityText call compares the language version
        /// against it before using the cache.
        /// </summary>
        private static int _chestCountVersion = -1;
        public static readonly float SpeedMax = 3f; // teto da velocidade de trabalho: 3x
        public static readonly float StackBonusMax = 2f; // bonus maximo de pilha: +200%
        public static readonly int ExtraSlotsPerLevel = 2; // espaços por nível de Slots
        public static readonly float SellSpeedMax = 5f; // vendedor entrega 5x mais rapido no maximo
        public static readonly float DoubleChanceMax = 0.5f;
        public const int MaxChestCapacity = 8;

        // Patamar de niveis por tier de cada piramide.
        public static readonly int SpeedLevelsPerTier = 5;
        public static readonly int StackLevelsPerTier = 5;
        public static readonly int SlotsLevelsPerTier = 1;
        public static readonly int SellSpeedLevelsPerTier = 5;
        public static readonly int ForgeMultLevelsPerTier = 5;
        public static readonly int DoubleLevelsPerTier = 5;

        // Custos-base para subir o primeiro nivel de cada piramide.
        public static readonly int SpeedCostBase = 20;
        public static readonly int StackCostBase = 20;
        public static readonly int SlotsCostBase = 40;
        public static readonly int SellSpeedCostBase = 30;
        public static readonly int ChestCapacityCostBase = 500;
        public static readonly int ForgeMultCostBase = 40;
        public static readonly int DoubleCostBase = 30;

        // Incremento do multiplicador da Forja por nivel, em centesimos, para cada tier de niveis.
        private static readonly int[] ForgeMultStepHundredths = new int[] { 2, 3, 8, 16, 35 };
        public static readonly float CostGrowth = 1.15f; // curva base * mult^nivel
        /// <summary>
        /// This is the unlock price for every track except ForgeMultiplier.
        /// </summary>
        public static readonly int UnlockCostValue = 100;

        // Pagamento unico para destravar o multiplicador da Forja.
        public static readonly int ForgeMultUnlockCostValue = 300;

        public static readonly int SellPlatinumCostValue = 10000;
        public static readonly int SellPlatinumUnits = 1000;

        // Tamanhos de pilha do stash por nivel (nivel N = steps[N-1]) e custo-base do upgrade.
        private static readonly int[] StashStackSteps = new int[] { 199, 299, 399, 499, 599, 699, 799, 899, 999 };
        public static readonly int StashStackCostBase = 300;

        /// <summary>
        /// The floor of 1 keeps (SpeedCap - 1) from going negative in SpeedUpgradeMultiplier and
        /// WorkSpeed.
        /// </summary>
        public static float SpeedCap { get { return Mathf.Max(1f, SpeedMax); } }
        private static float StackBonusCap {
            get {
                return Mathf.Max(0f, StackBonusMax);
            }
        }

        /// <summary>
        /// The base stack multiplier comes from the Plugin setting, with a floor of 0.01 so a zero
        /// or negative setting cannot cancel the stack.
        /// </summary>
        private static float StackBase { get { return Mathf.Max(0.01f, Plugin.CarryStackMultiplier); } }

        private static int SlotsStep { get { return Mathf.Max(0, ExtraSlotsPerLevel); } }
        private static float SellSpeedCap { get { return Mathf.Max(1f, SellSpeedMax); } }
        private static float DoubleChanceCap { get { return Mathf.Clamp01(DoubleChanceMax); } }

        // A piramide vale para esse tipo de gnomo?
        public static bool Applies(GnomeKind kind, UpgradeTrack track) {
            // Speed applies to every kind. Stack and Slots apply to every kind except ChestRunner.
            // ChestCapacity is for ChestRunner only, SellSpeed and ForgeMultiplier for Seller
            // only, and DoubleCollect for Collector only.
            switch (track) {
                case UpgradeTrack.Speed: return true;
                case UpgradeTrack.ChestCapacity: return kind == GnomeKind.ChestRunner;
                case UpgradeTrack.SellSpeed:
                case UpgradeTrack.ForgeMultiplier:
                    return kind == GnomeKind.Seller;
                case UpgradeTrack.Stack:
                case UpgradeTrack.Slots:
                    return kind != GnomeKind.ChestRunner;
                case UpgradeTrack.DoubleCollect:
                    return kind == GnomeKind.Collector;
                default: return false;
            }
        }

        // Patamar de niveis de uma piramide, clamp 1..51.
        public static int LevelsPerTier(UpgradeTrack track) {
            // ChestCapacity has no entry here and takes the default of 1, the same as Slots.
            int n;
            switch (track) {
                case UpgradeTrack.Speed: n = SpeedLevelsPerTier; break;
                case UpgradeTrack.Stack: n = StackLevelsPerTier; break;
                case UpgradeTrack.SellSpeed: n = SellSpeedLevelsPerTier; break;
                case UpgradeTrack.ForgeMultiplier: n = ForgeMultLevelsPerTier; break;
                case UpgradeTrack.DoubleCollect: n = DoubleLevelsPerTier; break;
                case UpgradeTrack.Slots: n = SlotsLevelsPerTier; break;
                default: n = 1; break;
            }
            return Mathf.Clamp(n, 1, 51);
        }

        // Level maximo da piramide. Clamp 0..255 (niveis sao byte).
        public static int MaxLevel(UpgradeTrack track) {
            // The total is levels per tier times the number of rarity tiers. For example, 5 levels
            // per tier over R tiers gives 5R levels, never more than 255.
            return Mathf.Clamp(LevelsPerTier(track) * GnomeWorker.RarityTierCount, 0, HardMaxLevel);
        }

        // Teto de tier: quantos niveis dessa piramide o gnomo de `gnomeLevel` pode ter agora.
        public static int TierCap(UpgradeTrack track, int gnomeLevel) {
            // The rarity index is 0-based, so rarity 0 allows one tier's worth of levels. Speed (5
            // per tier) at rarity 2 allows 15 levels, and Slots (1 per tier) at rarity 2 allows 3.
            // Both are bounded by MaxLevel.
            return Mathf.Min(MaxLevel(track), LevelsPerTier(track) * (GnomeWorker.RarityForLevel(gnomeLevel) + 1));
        }

        // Fracao do nivel sobre o maximo da piramide, 0..1.
        private static float Fraction(UpgradeTrack track, int level) {
            int max = MaxLevel(track);
            // A track with no levels yields 0, which also avoids dividing by zero.
            if (max <= 0) return 0f;
            // Negative levels give 0 and levels above the maximum give 1. With a MaxLevel of 25,
            // level 10 gives 0.4.
            return Mathf.Clamp01((float)Mathf.Max(0, level) / max);
        }

        // Velocidade de venda: de 1 ate SellSpeedMax.
        public static float SellSpeedMultiplier(int level) {
            // With a fraction of 0.4 and a cap of 5, the result is 1 + 4 * 0.4 = 2.6.
            return 1f + (SellSpeedCap - 1f) * Fraction(UpgradeTrack.SellSpeed, level);
        }

        // Multiplicador do upgrade de velocidade: de 1 ate SpeedCap.
        public static float SpeedUpgradeMultiplier(int level) {
            return 1f + (SpeedCap - 1f) * Fraction(UpgradeTrack.Speed, level);
        }

        // Velocidade de trabalho: multiplicador do nivel vezes o do upgrade, limitada a SpeedCap.
        public static float WorkSpeed(float levelMultiplier, int speedLevel) {
            // The level multiplier has a floor of 0.1. A level multiplier of 1.5 times an upgrade
            // multiplier of 2.0 would give 3.0, and the result is then capped at SpeedCap.
            float baseWork = Mathf.Max(0.1f, levelMultiplier);
            return Mathf.Min(SpeedCap, baseWork * SpeedUpgradeMultiplier(speedLevel));
        }

        // Bônus de pilha acima da base, ate StackBonusMax.
        public static float StackBonusFor(int level) {
            // With a bonus cap of 2 and a fraction of 0.3, the bonus is 0.6, shown as +60%.
            return StackBonusCap * Fraction(UpgradeTrack.Stack, level);
        }

        // Multiplicador real.
        public static float StackMultiplierFor(int level) {
            // The bonus is added to the Plugin base, not multiplied by it. A base of 1 plus 0.6
            // gives 1.6, shown as 160%.
            return StackBase + StackBonusFor(level);
        }

        // Espaços extras: SlotsStep por level.
        public static int ExtraSlotsFor(int level) {
            // Each level adds SlotsStep slots, with the level clamped to the track maximum. Level
            // 3 gives 6 extra slots.
            return SlotsStep * Mathf.Clamp(level, 0, MaxLevel(UpgradeTrack.Slots));
        }

        // Multiplicador da Forja em centesimos: cada nivel soma o passo da sua tier.
        public static int ForgeMultiplierHundredths(int level) {
            int stagesPerTier = LevelsPerTier(UpgradeTrack.ForgeMultiplier);
            int cappedLevel = Mathf.Clamp(level, 0, MaxLevel(UpgradeTrack.ForgeMultiplier));
            // The result starts at 100 hundredths, so level 0 is exactly 1.00x.
            int hundredths = 100;
            // With 5 levels per tier, level 7 adds 2 for each of levels 0..4 (10) and 3 for each
            // of levels 5..6 (6). That gives 116 hundredths, or 1.16x.
            for (int i = 0; i < cappedLevel; i++) {
                hundredths += Mathf.Max(0, ForgeMultStepHundredths[Mathf.Clamp(i / stagesPerTier, 0, ForgeMultStepHundredths.Length - 1)]);
            }
            return hundredths;
        }

        public static float ForgeMultiplierFor(int level) {
            // This is float division, so 116 becomes 1.16.
            return ForgeMultiplierHundredths(level) / 100f;
        }

        // Chance de dobrar a coleta (collector), 0..DoubleChanceMax.
        public static float DoubleChanceFor(int level) {
            // The chance is half of the track fraction at most. A fraction of 0.5 gives a chance
            // of 0.25.
            return DoubleChanceCap * Fraction(UpgradeTrack.DoubleCollect, level);
        }

        // Level atual do gnomo na piramide.
        public static int LevelOf(GnomeWorker w, UpgradeTrack track) {
            // Slots and any unlisted value fall through to SlotLevel. Apply and TrackName follow
            // the same convention.
            switch (track) {
                case UpgradeTrack.Speed: return w.SpeedLevel;
                case UpgradeTrack.Stack: return w.StackLevel;
                case UpgradeTrack.ChestCapacity: return w.ChestCapacityLevel;
                case UpgradeTrack.SellSpeed: return w.SellSpeedLevel;
                case UpgradeTrack.ForgeMultiplier: return w.ForgeMultLevel;
                case UpgradeTrack.DoubleCollect: return w.DoubleLevel;
                default: return w.SlotLevel;
            }
        }

        // Pirâmide destravada? Sem preço de destravar conta como destravada.
        public static bool IsUnlocked(GnomeWorker w, UpgradeTrack track) { return w != null && (UnlockPrice(track) <= 0 || (w.UnlockedTracks >> (byte)track & 1) != 0); }

        // Preço único para destravar a pirâmide.
        public static int UnlockPrice(UpgradeTrack track) { return track == UpgradeTrack.ForgeMultiplier ? ForgeMultUnlockCostValue : UnlockCostValue; }

        public static bool HasLevels(UpgradeTrack track) {
            // LevelsPerTier is at least 1, so whether a track has levels depends only on the tier
            // count that MaxLevel uses.
            return MaxLevel(track) > 0;
        }

        // Custo para destravar a pirâmide, -1 se não se aplica, já está destravada ou no teto.
        public static int UnlockCostFor(GnomeWorker w, UpgradeTrack track) {
            // The null check must come first, because CapReached and IsUnlocked read the worker. A
            // track already at its effective cap never offers an unlock.
            if (w == null || !Applies(w.Kind, track) || !HasLevels(track) || IsUnlocked(w, track) || CapReached(w, track)) return -1;
            return UnlockPrice(track);
        }

        /// <summary>
        /// This only sets the track's bit. It does no price, applicability or cap check, and no
        /// code here ever clears the bit.
        /// </summary>
        public static void Unlock(GnomeWorker w, UpgradeTrack track) { if (w != null) w.UnlockedTracks |= 1 << (byte)track; }

        // Teto atingido antes do MaxLevel (velocidade no SpeedCap, intervalo de venda que nao diminui mais).
        private static bool CapReached(GnomeWorker w, UpgradeTrack track) {
            int lvl = LevelOf(w, track);
            switch (track) {
                // Speed counts as capped once the current base work speed reaches SpeedCap, even
                // below MaxLevel. The 0.0001 tolerance absorbs float error.
                case UpgradeTrack.Speed: return w.BaseWorkSpeed >= SpeedCap - 0.0001f;
                // SellSpeed counts as capped when buying the next level would not shorten the feed
                // interval by more than 0.0001.
                case UpgradeTrack.SellSpeed: return SellerConfig.FeedIntervalFor(lvl) <= SellerConfig.FeedIntervalFor(lvl + 1) + 0.0001f;
                default: return false;
            }
        }

        public static bool IsMax(GnomeWorker w, UpgradeTrack track) {
            // Tracks that don't apply, or have no levels, count as maxed, so the loops in
            // AllTracksComplete and MissingTracksText skip them.
            if (w == null || !Applies(w.Kind, track) || !HasLevels(track)) return true;
            if (CapReached(w, track)) return true;
            // A locked track is never maxed here, even if its level is at MaxLevel. Such tracks
            // therefore stay listed as missing with the locked tag.
            return IsUnlocked(w, track) && LevelOf(w, track) >= MaxLevel(track);
        }

        // Parado no teto da tier: falta tier para o nivel seguinte, sem estar no maximo.
        public static bool AtTierCap(GnomeWorker w, UpgradeTrack track) {
            // True when the level has reached the cap allowed by the gnome's current rarity but
            // not the track maximum. For example, Speed at level 5 on a rarity-0 gnome is at its
            // tier cap.
            return w != null && !IsMax(w, track) && !(LevelOf(w, track) < TierCap(track, w.Level));
        }

        public static bool AllTracksComplete(GnomeWorker w) {
            // Unlike IsMax, which treats a null worker as maxed, a null worker here is never
            // complete.
            if (w == null) return false;
            for (int i = 0; i < TrackCount; i++) {
                if (!IsMax(w, (UpgradeTrack)i)) return false;
            }
            return true;
        }

        // Venda em platinado libera ao atingir o maximo na piramide de SellSpeed, so para o vendedor.
        public static bool CanPlatinum(GnomeWorker w) {
            SellerBrain seller = w as SellerBrain;
            // Only a SellerBrain instance that is not already selling platinum, and whose
            // SellSpeed track is maxed, qualifies.
            return seller != null && !seller.SellPlatinum && IsMax(w, UpgradeTrack.SellSpeed);
        }

        /// <summary>
        /// The base size comes from the Plugin setting, with a floor of 1.
        /// </summary>
        private static int BaseStashStackSize { get { return Mathf.Max(1, Plugin.StashStackSize); } }

        // Nivel maximo da pilha do stash = quantos steps tem a lista.
        public static int StashStackMaxLevel { get { return StashStackSteps.Length; } }

        // Tamanho da pilha no `level`: level <= 0 fica na base; level N usa steps[N-1], limitado ao ultimo.
        public static int StashStackSizeAt(int level) {
            if (level <= 0 || StashStackSteps.Length == 0) return BaseStashStackSize;
            // Level 1 gives 199 and level 9 gives 999. Level 12 is limited to the last entry and
            // also gives 999.
            return StashStackSteps[Mathf.Min(level, StashStackSteps.Length) - 1];
        }

        // Primeiro level de gnomo com raridade de coleta >= 2 (cacheado); fallback 41.
        private static int _rareTierLevel;
        public static int RareTierLevel {
            get {
                // A result is cached only when it is positive. If no level reaches rarity 2, the
                // scan runs again on every call and 41 is returned.
                if (_rareTierLevel > 0) return _rareTierLevel;
                for (int lvl = 1; lvl <= GnomeWorker.LevelCeiling; lvl++) {
                    if (GnomeBrain.CollectRarityForLevel(lvl) >= 2) { _rareTierLevel = lvl; break; }
                }
                return _rareTierLevel > 0 ? _rareTierLevel : 41;
            }
        }

        public static int StashStackCost(int level) {
            // At level 9 or above the result is -1.
            if (level >= StashStackMaxLevel) return -1; // maximo
            // Level 2 costs 300 * 1.15^2 = 396.75 before RoundTo5.
            return Cost(StashStackCostBase, Mathf.Max(0, level)); // level N custa base * mult^N
        }

        // Pirâmides que ainda faltam, separadas por vírgula; null se todas estão no maximo.
        public static string MissingTracksText(GnomeWorker w) {
            string text = null;
            // Tracks are listed in enum order, and locked ones get a localized suffix. A null
            // worker makes IsMax true for every track, so the result is null.
            for (int i = 0; i < TrackCount; i++) {
                UpgradeTrack track = (UpgradeTrack)i;
                if (IsMax(w, track)) continue;
                string name = TrackName(track) + (IsUnlocked(w, track) ? "" : Catedral.Lang.T(" (trancada)", " (locked)"));
                text = text == null ? name : text + ", " + name;
            }
            return text;
        }

        // Custo do proximo level da pirâmide; -1 no maximo.
        public static int NextCost(GnomeWorker w, UpgradeTrack track) {
            // Only IsMax blocks here. A locked track or a track at its tier cap still gets a
            // price.
            if (IsMax(w, track)) return -1;
            int baseCost;
            switch (track) {
                case UpgradeTrack.Speed: baseCost = SpeedCostBase; break;
                case UpgradeTrack.Stack: baseCost = StackCostBase; break;
                case UpgradeTrack.SellSpeed: baseCost = SellSpeedCostBase; break;
                case UpgradeTrack.ChestCapacity: baseCost = ChestCapacityCostBase; break;
                case UpgradeTrack.ForgeMultiplier: baseCost = ForgeMultCostBase; break;
                case UpgradeTrack.DoubleCollect: baseCost = DoubleCostBase; break;
                default: baseCost = SlotsCostBase; break;
            }
            // Speed at level 3 costs 20 * 1.15^3 = 30.4175 before RoundTo5.
            return Cost(baseCost, LevelOf(w, track));
        }

        // Sobe um level na pirâmide.
        public static void Apply(GnomeWorker w, UpgradeTrack track) {
            // The matching level rises by one, with no cap, unlock or payment check here and no
            // null check on the worker.
            switch (track) {
                case UpgradeTrack.Speed: w.SpeedLevel++; return;
                case UpgradeTrack.Stack: w.StackLevel++; return;
                case UpgradeTrack.ChestCapacity: w.ChestCapacityLevel++; return;
                case UpgradeTrack.SellSpeed: w.SellSpeedLevel++; return;
                case UpgradeTrack.ForgeMultiplier: w.ForgeMultLevel++; return;
                case UpgradeTrack.DoubleCollect: w.DoubleLevel++; return;
                default: w.SlotLevel++; return;
            }
        }

        // Nome da pirâmide no idioma atual.
        public static string TrackName(UpgradeTrack track) {
            // Single-argument overloads like this one use the current language flag from
            // Catedral.Lang.Pt.
            return TrackName(track, Catedral.Lang.Pt);
        }
        public static string TrackName(UpgradeTrack track, bool pt) {
            switch (track) {
                case UpgradeTrack.Speed: return pt ? "Velocidade" : "Speed";
                case UpgradeTrack.Stack: return pt ? "Pilha" : "Stack";
                case UpgradeTrack.ChestCapacity: return pt ? "Baú extra" : "Extra chest";
                case UpgradeTrack.SellSpeed: return pt ? "Velocidade de venda" : "Selling speed";
                case UpgradeTrack.ForgeMultiplier: return pt ? "Multiplicador de venda" : "Selling multiplier";
                case UpgradeTrack.DoubleCollect: return pt ? "Chance de dobrar" : "Double chance";
                default: return pt ? "Espaços extras" : "Extra slots";
            }
        }

        // Dica curta da pirâmide trancada.
        public static string TrackUnlockHint(UpgradeTrack track) {
            return TrackUnlockHint(track, Catedral.Lang.Pt);
        }
        public static string TrackUnlockHint(UpgradeTrack track, bool pt) {
            switch (track) {
                case UpgradeTrack.Speed: return pt ? "Libera a velocidade de trabalho" : "Unlocks work speed";
                case UpgradeTrack.Stack: return pt ? "Libera pilhas maiores" : "Unlocks bigger stacks";
                case UpgradeTrack.ChestCapacity: return pt ? "Libera mais baús por vez" : "Unlocks more chests at once";
                case UpgradeTrack.SellSpeed: return pt ? "Libera a entrega mais rápida" : "Unlocks faster delivery";
                case UpgradeTrack.ForgeMultiplier: return pt ? "Libera mais graus por minério" : "Unlocks more degrees per ore";
                case UpgradeTrack.DoubleCollect: return pt ? "Libera a chance de dobrar recursos" : "Unlocks the chance to double resources";
                default: return pt ? "Libera espaços na mochila" : "Unlocks backpack slots";
            }
        }

        // Pagamento unico: explica o que se compra depois de destravar uma piramide.
        public static string TrackUnlockTip(UpgradeTrack track) {
            return TrackUnlockTip(track, Catedral.Lang.Pt);
        }
        public static string TrackUnlockTip(UpgradeTrack track, bool pt) {
            switch (track) {
                case UpgradeTrack.Speed: return pt ? "Trancada: pague uma vez para liberar e depois compre os níveis de velocidade de trabalho." : "Locked: pay once to unlock, then buy the work speed levels.";
                case UpgradeTrack.Stack: return pt ? "Trancada: pague uma vez para liberar e depois compre pilhas maiores na mochila." : "Locked: pay once to unlock, then buy bigger backpack stacks.";
                case UpgradeTrack.ChestCapacity: return pt ? "Trancada: pague uma vez para liberar e depois compre quantos baús leva de uma vez." : "Locked: pay once to unlock, then buy how many chests he carries at once.";
                case UpgradeTrack.SellSpeed: return pt ? "Trancada: pague uma vez para liberar e depois compre a entrega mais rápida na Forja." : "Locked: pay once to unlock, then buy faster delivery to the Forge.";
                case UpgradeTrack.ForgeMultiplier: return pt ? "Trancada: pague uma vez para liberar e depois compre mais graus por minério que Toarsda põe na Forja." : "Locked: pay once to unlock, then buy more degrees per ore Toarsda puts in the Forge.";
                case UpgradeTrack.DoubleCollect: return pt ? "Trancada: pague uma vez para liberar e depois compre a chance de dobrar os recursos que Tarsda pega do chão." : "Locked: pay once to unlock, then buy the chance to double what Tarsda picks up.";
                default: return pt ? "Trancada: pague uma vez para liberar e depois compre os espaços extras da mochila." : "Locked: pay once to unlock, then buy the extra backpack slots.";
            }
        }

        // Multiplicador da Forja como texto, com duas casas e "x".
        public static string ForgeMultText(float multiplier) {
            return ForgeMultText(multiplier, Catedral.Lang.Pt);
        }
        public static string ForgeMultText(float multiplier, bool pt) {
            // The number is formatted with the invariant culture, then Portuguese swaps the
            // decimal point. 1.16 becomes "1,16x" in Portuguese and "1.16x" in English.
            string text = multiplier.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            return (pt ? text.Replace('.', ',') : text) + "x";
        }

        // Chance de dobrar como porcentagem.
        public static string DoubleChanceText(float chance) {
            return DoubleChanceText(chance, Catedral.Lang.Pt);
        }
        public static string DoubleChanceText(float chance, bool pt) {
            // The chance is clamped to 0..1 before conversion, so 0.25 is passed to PercentText as
            // 25.
            return GnomeWorker.PercentText(Mathf.Clamp01(chance) * 100f, pt);
        }

        // Custo direto para o próximo level: base * mult^nivel, arredondado.
        public static int Cost(int baseCost, int level) {
            // Growth has a floor of 1 so costs never fall as the level rises. A negative base or
            // level is treated as 0.
            double growth = Math.Max(1d, CostGrowth);
            return TeamProgress.RoundTo5(Math.Max(0, baseCost) * Math.Pow(growth, Math.Max(0, level)));
        }

        // Textos numericos dos atributos: "2.6x", "+60%", "+2".
        public static string SpeedText(float multiplier) {
            return SpeedText(multiplier, Catedral.Lang.Pt);
        }
        public static string SpeedText(float multiplier, bool pt) {
            // The format gives one or two decimals, so 2.6 becomes "2.6" and 2.65 stays "2.65".
            // Portuguese uses a comma.
            string t = multiplier.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture);
            return (pt ? t.Replace('.', ',') : t) + "x";
        }
        public static string StackText(int percent) { return string.Format("{0}%", percent); }
        public static string StackBonusText(int percent) { return string.Format("+{0}%", percent); }
        public static string SlotsText(int extra) { return string.Format("+{0}", extra); }
        public static string ChestCapacityText(int chests) {
            return ChestCapacityText(chests, Catedral.Lang.Pt);
        }
        public static string ChestCapacityText(int chests, bool pt) {
            // "1 baú" / "3 chests"; counts 0..MaxChestCapacity are cached per language and dropped
            // when the language version changes.
            if (_chestCountVersion != Catedral.Lang.Version) {
                _chestCountVersion = Catedral.Lang.Version;
                Array.Clear(ChestCountTexts[0], 0, ChestCountTexts[0].Length);
                Array.Clear(ChestCountTexts[1], 0, ChestCountTexts[1].Length);
            }
            string[] texts = ChestCountTexts[pt ? 0 : 1];
            // Only counts 0..8 are cached. Other counts are built on every call and never stored.
            bool cached = chests >= 0 && chests < texts.Length;
            if (cached && texts[chests] != null) return texts[chests];
            // Only a count of exactly 1 uses the singular, so 0 is plural.
            string text = chests + (pt ? (chests == 1 ? " baú" : " baús") : (chests == 1 ? " chest" : " chests"));
            if (cached) texts[chests] = text;
            return text;
        }

        /// <summary>
        /// These static arrays are reused, so each fill overwrites what the previous message or
        /// team state saw.
        /// </summary>
        private static readonly byte[] TierCapsBuffer = new byte[TrackCount];
        private static readonly byte[] MaxLevelsBuffer = new byte[TrackCount];

        /// <summary>
        /// The worker is dereferenced without a null check. Each "Next" value falls back to the
        /// current value when NextCost is -1, so the panel shows no change at the maximum.
        /// </summary>
        public static void FillState(GnomeWorker w, ref GnomeStateMsg msg) {
            int unlocked = 0;
            // The bitmask is rebuilt through IsUnlocked rather than copied, so tracks with no
            // unlock price would also be reported as unlocked.
            for (int i = 0; i < TrackCount; i++) if (IsUnlocked(w, (UpgradeTrack)i)) unlocked |= 1 << i;
            msg.UnlockedTracks = (byte)unlocked;
            msg.RarityTier = (byte)GnomeWorker.RarityForLevel(w.Level);
            // The buffer is assigned first and filled in the loop below, writing into the same
            // shared array.
            msg.TrackTierCaps = TierCapsBuffer;
            for (int i = 0; i < TrackCount; i++) {
                UpgradeTrack track = (UpgradeTrack)i;
                // Tracks that don't apply to the gnome's kind report a tier cap of 0.
                TierCapsBuffer[i] = (byte)(Applies(w.Kind, track) ? Mathf.Clamp(TierCap(track, w.Level), 0, HardMaxLevel) : 0);
            }
            msg.SpeedLevel = (byte)Mathf.Clamp(w.SpeedLevel, 0, HardMaxLevel);
            msg.StackLevel = (byte)Mathf.Clamp(w.StackLevel, 0, HardMaxLevel);
            msg.SlotLevel = (byte)Mathf.Clamp(w.SlotLevel, 0, HardMaxLevel);
            // custo do proximo level; -1 no maximo
            msg.NextSpeedCost = NextCost(w, UpgradeTrack.Speed);
            msg.NextStackCost = NextCost(w, UpgradeTrack.Stack);
            msg.NextSlotCost = NextCost(w, UpgradeTrack.Slots);

            // Atributos atuais e do próximo level ("atual > próximo" no painel).
            msg.SpeedMultiplier = w.BaseWorkSpeed;
            // The next speed is recomputed from the level multiplier and the next speed level, so
            // the SpeedCap limit in WorkSpeed also applies to the preview.
            msg.NextSpeedMultiplier = msg.NextSpeedCost >= 0 ? WorkSpeed(w.LevelSpeedMultiplier, w.SpeedLevel + 1) : msg.SpeedMultiplier;
            bool stackApplies = Applies(w.Kind, UpgradeTrack.Stack);
            // The current percent comes from the worker's stored StackMultiplier, while the next
            // one comes from StackMultiplierFor.
            msg.StackPercent = stackApplies ? Mathf.RoundToInt(w.StackMultiplier * 100f) : 0;
            msg.NextStackPercent = stackApplies && msg.NextStackCost >= 0 ? Mathf.RoundToInt(StackMultiplierFor(w.StackLevel + 1) * 100f) : msg.StackPercent;
            msg.StackBonusPercent = stackApplies ? Mathf.RoundToInt(StackBonusFor(w.StackLevel) * 100f) : 0;
            msg.NextStackBonusPercent = stackApplies && msg.NextStackCost >= 0 ? Mathf.RoundToInt(StackBonusFor(w.StackLevel + 1) * 100f) : msg.StackBonusPercent;
            // Slots apply to the same kinds as Stack, so the stack check also gates the slot
            // values.
            msg.ExtraSlots = (byte)Mathf.Clamp(stackApplies ? w.ExtraSlots : 0, 0, HardMaxLevel);

            msg.NextExtraSlots = (byte)Mathf.Clamp(stackApplies && msg.NextSlotCost >= 0 ? ExtraSlotsFor(w.SlotLevel + 1) : msg.ExtraSlots, 0, HardMaxLevel);

            bool chestApplies = Applies(w.Kind, UpgradeTrack.ChestCapacity);
            msg.ChestCapacityLevel = (byte)Mathf.Clamp(chestApplies ? w.ChestCapacityLevel : 0, 0, HardMaxLevel);
            msg.NextChestCapacityCost = NextCost(w, UpgradeTrack.ChestCapacity);
            // The capacity is 0, not 1, for kinds that can't carry chests.
            msg.ChestCapacity = (byte)(chestApplies ? ChestCapacityFor(w.ChestCapacityLevel) : 0);
            msg.NextChestCapacity = (byte)(chestApplies && msg.NextChestCapacityCost >= 0 ? ChestCapacityFor(w.ChestCapacityLevel + 1) : msg.ChestCapacity);

            bool sellApplies = Applies(w.Kind, UpgradeTrack.SellSpeed);
            msg.SellSpeedLevel = (byte)Mathf.Clamp(sellApplies ? w.SellSpeedLevel : 0, 0, HardMaxLevel);
            msg.NextSellSpeedCost = NextCost(w, UpgradeTrack.SellSpeed);
            // Kinds without the SellSpeed track get 0 rather than the neutral 1.
            msg.SellSpeedMultiplier = sellApplies ? SellSpeedMultiplier(w.SellSpeedLevel) : 0f;
            msg.NextSellSpeedMultiplier = sellApplies && msg.NextSellSpeedCost >= 0 ? SellSpeedMultiplier(w.SellSpeedLevel + 1) : msg.SellSpeedMultiplier;

            bool forgeApplies = Applies(w.Kind, UpgradeTrack.ForgeMultiplier);
            msg.ForgeMultLevel = (byte)Mathf.Clamp(forgeApplies ? w.ForgeMultLevel : 0, 0, HardMaxLevel);
            msg.NextForgeMultCost = NextCost(w, UpgradeTrack.ForgeMultiplier);
            msg.ForgeMultiplier = forgeApplies ? ForgeMultiplierFor(w.ForgeMultLevel) : 0f;
            msg.NextForgeMultiplier = forgeApplies && msg.NextForgeMultCost >= 0 ? ForgeMultiplierFor(w.ForgeMultLevel + 1) : msg.ForgeMultiplier;
            // The Forge tier cap is sent again in its own field, alongside its entry in
            // TrackTierCaps.
            msg.ForgeMultTierCap = (byte)(forgeApplies ? Mathf.Clamp(TierCap(UpgradeTrack.ForgeMultiplier, w.Level), 0, HardMaxLevel) : 0);

            bool doubleApplies = Applies(w.Kind, UpgradeTrack.DoubleCollect);
            msg.DoubleLevel = (byte)Mathf.Clamp(doubleApplies ? w.DoubleLevel : 0, 0, HardMaxLevel);
            msg.NextDoubleCost = NextCost(w, UpgradeTrack.DoubleCollect);
            msg.DoubleChance = doubleApplies ? DoubleChanceFor(w.DoubleLevel) : 0f;
            msg.NextDoubleChance = doubleApplies && msg.NextDoubleCost >= 0 ? DoubleChanceFor(w.DoubleLevel + 1) : msg.DoubleChance;

            msg.DoubleTierCap = (byte)(doubleApplies ? Mathf.Clamp(TierCap(UpgradeTrack.DoubleCollect, w.Level), 0, HardMaxLevel) : 0);
        }

        public static byte[] MaxLevelsForTeamState() {
            // The values depend only on the per-tier constants and the tier count, but the shared
            // buffer is refilled on every call.
            for (int i = 0; i < TrackCount; i++) MaxLevelsBuffer[i] = (byte)MaxLevel((UpgradeTrack)i);
            return MaxLevelsBuffer;
        }
    }
}
