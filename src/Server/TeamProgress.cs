using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Unity.Mathematics;
using Gnomes.Net;

namespace Gnomes.Server
{
    /// <summary>
    /// Doces do time: ganhos ao completar ondas, ao abrir baús de arma e pelos níveis da Forja.
    /// Cada ganho avisa o motivo e o total.
    /// </summary>
    internal class TeamProgress
    {
        public int Candies;
        public int KillPoints;
        public int StashLevel;
        public int StashStackLevel;

        private int _lastEnemiesKilled;
        private int _forgeLevelSeen = -1;

        public void Reset()
        {
            Candies = Plugin.DebugStartCandies;
            KillPoints = 0;
            StashLevel = 0;
            StashStackLevel = 0;
            _forgeLevelSeen = -1;
            // Starts from the current counter so kills made before the reset do not count.
            _lastEnemiesKilled = NetworkHelper.Instance != null ? NetworkHelper.Instance.syncEnemiesKilled : 0;
        }

        /// <summary>
        /// Doces pelos níveis da Forja ganhos DESDE a última leitura. Na primeira leitura ou se o nível
        /// caiu, só atualiza a referência, sem recompensa. Quando há recompensa, avisa com o intervalo
        /// (Forja nível X a Y) e o total. Devolve quantos níveis subiram.
        /// </summary>
        public int TrackForgeLevel(int level)
        {
            if (level <= 0) return 0;
            if (_forgeLevelSeen < 0 || level < _forgeLevelSeen)   // primeira leitura da run, ou nível caiu: só referência
            {
                _forgeLevelSeen = level;
                return 0;
            }
            if (level == _forgeLevelSeen) return 0;              // nada novo

            // Example: seen 3, now 6 gives from 4. It pays ForgeLevelCandies(4)+(5)+(6) and
            // returns 3 levels.
            int from = _forgeLevelSeen + 1;
            int candies = 0;
            for (int l = from; l <= level; l++) candies += ForgeLevelCandies(l);
            int levelsGained = level - _forgeLevelSeen;          // níveis novos desde a última leitura
            _forgeLevelSeen = level;
            AddCandies(candies,
                from == level ? $"Forja nível {level}" : $"Forja níveis {from} a {level}",
                from == level ? $"Forge level {level}" : $"Forge levels {from} to {level}");
            return levelsGained;
        }

        /// <summary>Doces de UM nível da Forja (pela escada de Plugin.CandyForgeLevelTiers).</summary>
        public static int ForgeLevelCandies(int level)
        {
            int candies = 0;
            // Tiers must be in ascending threshold order; the last threshold at or below the level
            // wins. Example: tiers (1,5),(5,10) give level 4 → 5 and level 7 → 10. Below the first
            // threshold the result is 0.
            foreach (var (tierLevel, tierCandies) in Plugin.CandyForgeLevelTiers) if (level >= tierLevel) candies = tierCandies;
            // Negative tier values pay 0.
            return Mathf.Max(0, candies);
        }

        public void AddCandies(int amount, string reasonPt, string reasonEn, bool notify = true)
        {
            // Zero or negative amounts are dropped with no notice and no log.
            if (amount <= 0) return;
            Candies += amount;
            if (notify)
                GnomeNet.NotifyAll($"+{amount} doces ({reasonPt})  —  total {Candies}",
                                   $"+{amount} candies ({reasonEn})  —  total {Candies}",
                                   NoticeStyle.Success);
            Plugin.Log.LogInfo($"Gnomes: +{amount} doces ({reasonPt}), total {Candies}.");
        }

        /// <summary>Débito de gasto (compra do gnomo) — False se faltar doce.</summary>
        public bool TrySpendCandies(int amount)
        {
            // A negative amount is refused. Zero succeeds and changes nothing.
            if (amount < 0 || Candies < amount) return false;
            Candies -= amount;
            return true;
        }

        /// <summary>Texto pronto "Faltam N doces". Idioma = Catedral.Lang.Pt.</summary>
        public static string MissingCandiesText(int missing) => MissingCandiesText(missing, Catedral.Lang.Pt);

        /// <summary>Versão por idioma.</summary>
        public static string MissingCandiesText(int missing, bool pt)
            => pt ? (missing == 1 ? "Falta 1 doce" : $"Faltam {missing} doces")
                  : (missing == 1 ? "1 candy short" : $"{missing} candies short");

        // ---------------- ganhos por evento ----------------

        public void OnWaveCompleted(int waveNumber)
        {
            // Example: base 10, per wave 2, wave 5 gives 20. A negative wave number counts as 0.
            int candies = Plugin.CandyPerWaveBase + Plugin.CandyPerWave * Mathf.Max(0, waveNumber);
            AddCandies(candies, $"wave {waveNumber} completa", $"wave {waveNumber} cleared");
        }

        /// <summary>(Server) um baú de arma aberto. O doce é sorteado na faixa da raridade do baú.</summary>
        public void OnWeaponChestOpened(Rarity rarity)
        {
            var (lo, hi) = ChestCandyRange(rarity);
            // Random.Range with ints excludes its max, so hi + 1 makes hi reachable.
            int candies = UnityEngine.Random.Range(lo, hi + 1);
            AddCandies(candies, "baú " + RarityLabel(rarity, true) + " aberto", RarityLabel(rarity, false) + " chest opened");
        }

        public void TrackKills()
        {
            if (NetworkHelper.Instance == null) return;
            int killed = NetworkHelper.Instance.syncEnemiesKilled;
            if (killed > _lastEnemiesKilled)
            {
                KillPoints += killed - _lastEnemiesKilled;
            }
            // If the counter drops, no points are given, but the reference still moves so later
            // kills count from the new value.
            _lastEnemiesKilled = killed;
        }

        // ---------------- custos ----------------

        /// <summary>
        /// Preço do gnomo conforme a dificuldade da run (Plugin.CollectorCostByDifficulty etc.),
        /// arredondado pro múltiplo de 5 mais próximo.
        /// </summary>
        public static int BuyCost(GnomeKind kind)
        {
            int raw = kind switch
            {
                GnomeKind.Collector => DifficultyScaling.Pick(Plugin.CollectorCostByDifficulty),
                GnomeKind.Seller => DifficultyScaling.Pick(Plugin.SellerCostByDifficulty),
                GnomeKind.ChestRunner => DifficultyScaling.Pick(Plugin.ChestRunnerCostByDifficulty),
                _ => 0,
            };
            return RoundTo5(raw);
        }

        /// <summary>Arredonda pro múltiplo de 5 MAIS PRÓXIMO (mínimo 5 se o valor for >0).
        /// NaN/≤0 → 0; teto em valores enormes.</summary>
        public static int RoundTo5(double value)
        {
            if (double.IsNaN(value) || value <= 0) return 0;
            // int.MaxValue / 2.0 is 1073741823.5, and 1073741820 is the largest multiple of 5
            // below it. This keeps the cast and the multiply by 5 from overflowing.
            if (value >= int.MaxValue / 2.0) return 1073741820;   // teto = maior múltiplo de 5 ≤ int.MaxValue/2
            // Halves round up, so 12.5 gives 15. 7 gives 5 and 8 gives 10. Anything above 0 but
            // below 2.5 rounds to 0 and is lifted to 5.
            return Math.Max(5, (int)Math.Round(value / 5.0, MidpointRounding.AwayFromZero) * 5);
        }

        /// <summary>Doces desta ARMA (escala pela raridade — Plugin.WeaponCandiesByRarity,
        /// arredondado pro múltiplo de 5 mais próximo).</summary>
        public static int WeaponCandies(Rarity rarity) => RoundTo5(ByRarity(Plugin.WeaponCandiesByRarity, rarity));

        /// <summary>Lê a config de raridade (array por índice) na raridade — clampada.</summary>
        public static int ByRarity(int[] values, Rarity rarity) => values[Mathf.Clamp((int)rarity, 0, values.Length - 1)];

        /// <summary>Faixa de doce do BAÚ pela SUA raridade (Plugin.CandyChestRanges), com min ≤ max.</summary>
        private static (int min, int max) ChestCandyRange(Rarity rarity)
        {
            var (a, b) = Plugin.CandyChestRanges[Mathf.Clamp((int)rarity, 0, Plugin.CandyChestRanges.Length - 1)];
            // Swapping allows a pair written as (max, min) in the config.
            return (Mathf.Min(a, b), Mathf.Max(a, b));
        }

        public static string RarityLabel(Rarity rarity) => RarityLabel(rarity, Catedral.Lang.Pt);

        /// <summary>Nome da raridade por idioma.</summary>
        public static string RarityLabel(Rarity rarity, bool pt) => rarity switch
        {
            Rarity.Common => pt ? "comum" : "common",
            Rarity.Uncommon => pt ? "incomum" : "uncommon",
            Rarity.Rare => pt ? "raro" : "rare",
            Rarity.Epic => pt ? "épico" : "epic",
            Rarity.Legendary => pt ? "lendário" : "legendary",
            _ => "",
        };

        public static event Action<Rarity> WeaponChestOpened;
        /// <summary>
        /// With no subscribers, raising the event does nothing.
        /// </summary>
        internal static void RaiseWeaponChestOpened(Rarity rarity) => WeaponChestOpened?.Invoke(rarity);

        /// <summary>(Server) o nível da Forja da run SUBIU.</summary>
        public static event Action ForgeLevelUp;
        internal static void RaiseForgeLevelUp() => ForgeLevelUp?.Invoke();
    }

    /// <summary>
    /// Escala pela dificuldade do mapa (DifficultyManager.DifficultyLevel, clampada em 0..2).
    /// O nome mostrado é "Nível N do mapa" (1/2/3).
    /// </summary>
    internal static class DifficultyScaling
    {
        public static int Level
        {
            get
            {
                try
                {
                    var dm = DifficultyManager.Instance;
                    // Any other difficulty value is clamped into 0..2. A missing manager or an
                    // exception gives 0.
                    return dm != null ? Mathf.Clamp((int)dm.DifficultyLevel, 0, 2) : 0;
                }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Difficulty 0..2 is shown as level 1..3.
        /// </summary>
        public static string LevelName(int level) => $"Nível {Mathf.Clamp(level, 0, 2) + 1} do mapa";

        /// <summary>Valor por dificuldade (array indexado pela dificuldade, clampado no tamanho do array).</summary>
        public static T Pick<T>(T[] values, int level = -1)
        {
            // A negative level means the current map difficulty.
            if (level < 0) level = Level;
            // The array must not be empty. Levels past its end use the last entry.
            return values[Mathf.Clamp(level, 0, values.Length - 1)];
        }

        /// <summary>Raridade por dificuldade (config WakeWeaponRarityByDifficulty).</summary>
        public static Rarity WakeRarity => Pick(Plugin.WakeWeaponRarityByDifficulty);
    }

    /// <summary>
    /// Detecta quando a run SOBE de nível da Forja: compara o nível do RogueLikeUpgradeManager antes e
    /// depois de AddResources e OnXPModifierChanged e, no servidor, dispara TeamProgress.ForgeLevelUp.
    /// </summary>
    [HarmonyPatch]
    internal static class ForgeLevelUpPatch
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Only the methods that exist are patched. If neither exists, nothing is patched.
            var addResources = AccessTools.Method(typeof(RogueLikeUpgradeManager), "AddResources");
            if (addResources != null) yield return addResources;
            var onXpModifierChanged = AccessTools.Method(typeof(RogueLikeUpgradeManager), "OnXPModifierChanged");
            if (onXpModifierChanged != null) yield return onXpModifierChanged;
        }

        /// <summary>
        /// int.MaxValue marks "level unknown" when the instance is null or GetCurrentLevel throws.
        /// Postfix then skips the comparison, so a failed read never fires a level-up.
        /// </summary>
        static void Prefix(RogueLikeUpgradeManager __instance, out int __state)
        {
            __state = int.MaxValue;
            try { if (__instance != null) __state = __instance.GetCurrentLevel(); }
            catch { }
        }

        static void Postfix(RogueLikeUpgradeManager __instance, int __state)
        {
            try
            {
                // Fires only on the server, and at most once per call even if several levels were
                // gained. TrackForgeLevel pays for each level in the jump separately.
                if (NetworkServer.active && __instance != null && __state != int.MaxValue
                    && __instance.GetCurrentLevel() > __state)
                    TeamProgress.RaiseForgeLevelUp();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Gnomes: erro ao contar o nível novo da Forja: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Doces por baú de ARMA aberto (a raridade do baú sorteia a faixa).
    /// Detecta a abertura pelo TreasureChest.UserCode_CmdOpenChest (pós-patch: isOpened
    /// virou true). Baú-tomo NÃO paga.
    /// </summary>
    [HarmonyPatch]
    internal static class TreasureChestOpenPatch
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(TreasureChest)))
                if (m.Name.StartsWith("UserCode_CmdOpenChest")) return m;
            Plugin.Log.LogWarning("Gnomes: TreasureChest.UserCode_CmdOpenChest não encontrado (doces por baú desativados).");
            return null;
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch when the command method is not found,
        /// instead of patching a null target.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;

        static void Prefix(TreasureChest __instance, out bool __state)
        {
            // captura se o baú ainda não estava aberto — o Postfix checa se virou true.
            __state = __instance != null && !__instance.isOpened && __instance.ChestDataSO != null;
        }

        static void Postfix(TreasureChest __instance, bool __state)
        {
            try
            {
                if (!__state || !NetworkServer.active || __instance is null || !__instance.isOpened) return;
                var data = __instance.ChestDataSO;
                if (data == null || IsTomeChest(__instance)) return;   // baú-tomo não paga
                TeamProgress.RaiseWeaponChestOpened(data.Rarity);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Gnomes: erro ao contar doces do baú: " + e);
            }
        }

        /// <summary>Baú-tomo — delega pro ChestKinds.</summary>
        public static bool IsTomeChest(TreasureChest chest) => ChestKinds.IsTomeChest(chest);
    }
}
