/*
 * Keeps a team-wide set of bonuses on the server: damage, health, regen, stack, projectile and
 * status effects. They come from the stat modifiers that tomes left on the human players who
 * count. Tick throttles Refresh, which first decides which modifier source IDs count as tomes,
 * using the game's upgrade database or else a fixed list. Refresh then reads each counted player
 * into a Sample plus shared per-slot scratch arrays and folds them into the public static fields
 * by Mode and EffectScale. The combat helpers for extra projectiles, conditional damage and status
 * rolls read those fields, and FillTeamState copies them into TeamStateMsg. Reset clears the
 * results and the source cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using Gnomes.Net;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>Bônus de dano do time vindos dos tomos que os jogadores humanos pegaram.</summary>
    internal static class TeamTomes
    {
        /// <summary>De quanto em quanto tempo (em tempo real) o total é recalculado.</summary>
        private const float RefreshSeconds = 0.5f;

        /// <summary>Distância padrão do tomo "dano em inimigos por perto" quando o arquétipo não diz.</summary>
        private const float DefaultNearbyDistance = 4f;

        /// <summary>Fração de vida padrão do tomo "dano em inimigos com muita vida" quando o arquétipo não diz.</summary>
        private const float DefaultAboveHpThreshold = 0.75f;

        /// <summary>Maior número extra de projéteis que os tomos de projétil dão de uma vez só (fora o tiro).</summary>
        public const int MaxExtraProjectiles = 10;

        /// <summary>Espaço entre os tiros extras, para aparecerem em rajada.</summary>
        public const float ExtraProjectileInterval = 0.1f;

        /// <summary>
        /// Eight status slots: indices 0–3 for melee and 4–7 for ranged, one per status type
        /// ordinal 0–3, as laid out by StatusSlot.
        /// </summary>
        public const int StatusSlots = 8;

        /// <summary>Bônus somado ao ataque base (0,5 = +50%).</summary>
        public static float Attack;

        /// <summary>+% contra inimigos elite e chefes.</summary>
        public static float EliteBossBonus;

        /// <summary>+% contra inimigos perto.</summary>
        public static float NearbyBonus;

        /// <summary>+% contra inimigos com mais vida que o limite.</summary>
        public static float AboveHpBonus;

        /// <summary>Chance de +1 projétil (a média cai na contagem de tiros extras).</summary>
        public static float ProjectileBonus;

        /// <summary>+% de vida máxima dada a cada gnomo.</summary>
        public static float HealthBonus;

        /// <summary>
        /// Regen per second from tomes, aggregated like the other bonuses and zeroed by
        /// ClearEffective before each Refresh publishes again.
        /// </summary>
        public static float RegenPerSecond;
        /// <summary>
        /// Fractional bonus to item max stack, read through StackMultiplier, so 0.2 gives a
        /// multiplier of 1.2.
        /// </summary>
        public static float StackBonus;

        /// <summary>Em quantos jogadores se baseou agora.</summary>
        public static int Players;

        /// <summary>Efeitos dos tomos.</summary>
        public static readonly TomeGroup EnabledGroups =
            TomeGroup.Damage | TomeGroup.EliteBoss | TomeGroup.NearbyEnemies |
            TomeGroup.EnemiesAboveHp | TomeGroup.Projectiles | TomeGroup.Health |
            TomeGroup.Regen | TomeGroup.Stack | TomeGroup.StatusEffects;

        /// <summary>
        /// Fixed to Average, so Refresh divides summed bonuses by the number of counted players;
        /// the Max and HostOnly branches in Refresh are taken only with a different value here.
        /// </summary>
        public static readonly TomeAggregateMode Mode = TomeAggregateMode.Average;

        /// <summary>Multiplica os bônus lidos dos jogadores.</summary>
        public static readonly float EffectScale = 0.5f;

        /// <summary>
        /// Plain average over counted players of each archetype's distance, not scaled and not
        /// affected by Mode; back to the 4-unit default when nobody counts.
        /// </summary>
        public static float NearbyDistance = DefaultNearbyDistance;
        /// <summary>
        /// Same plain average for the enemy health fraction above which AboveHpBonus applies.
        /// </summary>
        public static float AboveHpThreshold = DefaultAboveHpThreshold;
        /// <summary>
        /// Effective chance per slot after Pick; 0 means the slot never rolls in
        /// TryApplyStatusEffects.
        /// </summary>
        public static readonly float[] StatusChance = new float[StatusSlots];
        /// <summary>
        /// Largest Value among players for the slot; for Burn and Poison it is later multiplied by
        /// the hit's damage.
        /// </summary>
        public static readonly float[] StatusValue = new float[StatusSlots];
        /// <summary>
        /// Largest Duration among players for the slot; a slot whose largest duration is 0 is left
        /// at chance 0.
        /// </summary>
        public static readonly float[] StatusDuration = new float[StatusSlots];

        /// <summary>
        /// Source IDs treated as tomes when no upgrade database is found or the database yields
        /// nothing recognisable.
        /// </summary>
        private static readonly string[] FallbackTomeIds =
        {
            "TEAM_ATTACK", "TEAM_HP", "PLAYER_REGEN_LIFE", "PROJECTILE_BONUS",
            "ITEM_STACK_COUNT", "DAMAGE_ELITE_BOSS", "DAMAGE_TO_NEARBY_ENEMIES",
            "DAMAGE_TO_ENEMIES_ABOVE_HP"
        };

        /// <summary>
        /// Modifier SourceIDs currently treated as tome bonuses, compared ordinally and rebuilt
        /// only by UseFallbackSources or BuildFromDatabase.
        /// </summary>
        private static readonly HashSet<string> TomeSourceIds =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Whether status-effect chances are read at all; BuildFromDatabase turns it off when
        /// status upgrades also exist among the level-up upgrades.
        /// </summary>
        private static bool _statusFromTomes = true;

        /// <summary>
        /// Per-player scratch filled by ReadStatusEffects and consumed by the slot loop in Refresh
        /// right after ReadPlayer, so those two steps must stay in that order.
        /// </summary>
        private static readonly float[] SampleChance = new float[StatusSlots];
        private static readonly float[] SampleValue = new float[StatusSlots];
        private static readonly float[] SampleDuration = new float[StatusSlots];
        /// <summary>
        /// Cross-player per-slot sum of chances and maxima of chance, value and duration, cleared
        /// at the start of every Refresh.
        /// </summary>
        private static readonly float[] SumChance = new float[StatusSlots];
        private static readonly float[] MaxChance = new float[StatusSlots];
        private static readonly float[] MaxValue = new float[StatusSlots];
        private static readonly float[] MaxDuration = new float[StatusSlots];

        /// <summary>
        /// Database that TomeSourceIds was last built from; a different reference triggers a
        /// rebuild in EnsureSources.
        /// </summary>
        private static RogueLikeDatabaseSO _sourcesDb;
        private static bool _sourcesReady;

        /// <summary>
        /// Unscaled-time deadline for the next Refresh; 0 after Reset makes the next Tick refresh
        /// at once.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Limits error logging in Tick to one message per 10 seconds.
        /// </summary>
        private static float _nextErrorLog;
        /// <summary>
        /// Last built log text; null means nothing has been recorded since Reset, which forces
        /// LogIfChanged to treat the next result as a change.
        /// </summary>
        private static string _lastLog;
        /// <summary>
        /// Previously logged values: 12 scalar entries (mode, players, eight bonuses, two
        /// thresholds) plus 8 status slots, 20 in total.
        /// </summary>
        private static readonly float[] LastLogged = new float[20];

        /// <summary>
        /// One player's reading; Refresh also uses it as the running sum and the running maximum.
        /// </summary>
        private struct Sample
        {
            public float Attack, EliteBoss, Nearby, NearbyDistance, AboveHp, AboveHpThreshold,
                Projectiles, Health, Regen, Stack;
        }

        /// <summary>
        /// Bonuses are additive fractions, so Attack 0.15 gives a multiplier of 1.15.
        /// </summary>
        public static float AttackMultiplier => 1f + Attack;
        public static float HealthMultiplier => 1f + HealthBonus;
        public static float StackMultiplier => 1f + StackBonus;

        /// <summary>Mantém os bônus em dia no servidor. Só roda em caso de partida e fica em cache.</summary>
        public static void Tick()
        {
            // Only an active server aggregates; FillTeamState then packs the results into the team
            // state message.
            if (!NetworkServer.active) return;
            // Unscaled time keeps the 0.5 s cadence when the game's time scale is slowed or
            // paused.
            if (UnityEngine.Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = UnityEngine.Time.unscaledTime + RefreshSeconds;

            // Exceptions from reading game objects are caught here, so Tick never throws into its
            // caller.
            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                if (UnityEngine.Time.unscaledTime >= _nextErrorLog)
                {
                    _nextErrorLog = UnityEngine.Time.unscaledTime + 10f;
                    Plugin.Log.LogError("Gnomes: erro ao somar os tomos do time: " + e);
                }
            }
        }

        /// <summary>Limpa ao sair da partida ou ao voltar para o jogo solo.</summary>
        public static void Reset()
        {
            // Clearing _sourcesDb and _sourcesReady makes the next Refresh rebuild TomeSourceIds,
            // and a null _lastLog makes its result count as changed.
            ClearEffective();
            Players = 0;
            _nextRefresh = 0f;
            _sourcesDb = null;
            _sourcesReady = false;
            _lastLog = null;
        }

        private static void ClearEffective()
        {
            // Zeroes every published bonus and restores default thresholds, so a disabled group or
            // a team with no counted players publishes nothing.
            StackBonus = RegenPerSecond = HealthBonus = ProjectileBonus = 0f;
            AboveHpBonus = NearbyBonus = EliteBossBonus = Attack = 0f;
            NearbyDistance = DefaultNearbyDistance;
            AboveHpThreshold = DefaultAboveHpThreshold;
            Array.Clear(StatusChance, 0, StatusSlots);
            Array.Clear(StatusValue, 0, StatusSlots);
            Array.Clear(StatusDuration, 0, StatusSlots);
        }

        // Disponível, pronto e com os status inicializados: assim, só quem já tem
        // os tomos os soma, e os que chegam depois entram no jogo.
        private static bool Counts(FirstPersonController p)
        {
            // A player counts only when available, with initialized stats that have MaxHealth and
            // a ready client connection; ReadPlayer relies on MaxHealth being non-null.
            if (p == null || !p.IsAvailable) return false;
            var stats = p.PlayerStats;
            if (stats == null || !stats.isInitialized || stats.MaxHealth == null) return false;
            var conn = p.connectionToClient;
            return conn != null && conn.isReady;
        }

        private static void Refresh()
        {
            var groups = EnabledGroups;
            var mode = Mode;
            // Source IDs must be resolved before any TomeBonus call in ReadPlayer.
            EnsureSources();

            // Sum and max are built in the same pass, so the mode can pick either afterwards.
            Sample sum = default, max = default;
            float nearbyDist = 0f, aboveHp = 0f;
            Array.Clear(SumChance, 0, StatusSlots);
            Array.Clear(MaxChance, 0, StatusSlots);
            Array.Clear(MaxValue, 0, StatusSlots);
            Array.Clear(MaxDuration, 0, StatusSlots);
            int count = 0;
            if (groups != TomeGroup.None)
            {
                var players = FirstPersonController.LocalPlayers;
                for (int i = 0; i < players.Count; i++)
                {
                    var p = players[i];
                    if (!Counts(p)) continue;                                       // só quem já tem os tomos
                    // In HostOnly mode only players with isLocalPlayer contribute to the sums and
                    // to count.
                    if (mode == TomeAggregateMode.HostOnly && !p.isLocalPlayer) continue;

                    // ReadPlayer also refills SampleChance, SampleValue and SampleDuration, so the
                    // slot loop below sees this player's status gains.
                    var s = ReadPlayer(p);
                    count++;
                    Accumulate(ref sum, ref max, s);
                    nearbyDist += s.NearbyDistance;
                    aboveHp += s.AboveHpThreshold;
                    // Chance is summed for averaging, while value and duration take the maximum
                    // over players with a positive chance in that slot.
                    for (int slot = 0; slot < StatusSlots; slot++)
                    {
                        float sampleChance = SampleChance[slot];
                        if (sampleChance <= 0f) continue;
                        SumChance[slot] += sampleChance;
                        MaxChance[slot] = Mathf.Max(MaxChance[slot], sampleChance);
                        MaxValue[slot] = Mathf.Max(MaxValue[slot], SampleValue[slot]);
                        MaxDuration[slot] = Mathf.Max(MaxDuration[slot], SampleDuration[slot]);
                    }
                }
            }

            // Results are cleared only after the read loop, so an exception while reading leaves
            // the previous values in place.
            ClearEffective();
            Players = count;
            if (count > 0)
            {
                // Example in Average mode with two players at Attack 0.4 and 0.2: Pick gives
                // max(0, 0.6 / 2) × 0.5 = 0.15. Max mode would give 0.4 × 0.5 = 0.2, and in
                // HostOnly div is 1 over the single counted player.
                float div = mode == TomeAggregateMode.Average ? count : 1f;
                bool useMax = mode == TomeAggregateMode.Max;
                float scale = Mathf.Max(0f, EffectScale);
                // Negative results clamp to 0 before scaling, and a negative EffectScale acts as
                // 0.
                float Pick(float s, float m) => Mathf.Max(0f, useMax ? m : s / div) * scale;

                if ((groups & TomeGroup.Damage) != 0) Attack = Pick(sum.Attack, max.Attack);
                if ((groups & TomeGroup.EliteBoss) != 0) EliteBossBonus = Pick(sum.EliteBoss, max.EliteBoss);
                if ((groups & TomeGroup.NearbyEnemies) != 0) NearbyBonus = Pick(sum.Nearby, max.Nearby);
                if ((groups & TomeGroup.EnemiesAboveHp) != 0) AboveHpBonus = Pick(sum.AboveHp, max.AboveHp);
                if ((groups & TomeGroup.Projectiles) != 0) ProjectileBonus = Pick(sum.Projectiles, max.Projectiles);
                if ((groups & TomeGroup.Health) != 0) HealthBonus = Pick(sum.Health, max.Health);
                if ((groups & TomeGroup.Regen) != 0) RegenPerSecond = Pick(sum.Regen, max.Regen);
                if ((groups & TomeGroup.Stack) != 0) StackBonus = Pick(sum.Stack, max.Stack);

                // Distance and threshold are set even when their damage group is off, and they are
                // never scaled.
                NearbyDistance = nearbyDist / count;
                AboveHpThreshold = aboveHp / count;
                if ((groups & TomeGroup.StatusEffects) != 0)
                {
                    for (int slot = 0; slot < StatusSlots; slot++)
                    {
                        // A slot is published only with a positive chance and positive duration;
                        // its value and duration are unscaled cross-player maxima.
                        float chance = Pick(SumChance[slot], MaxChance[slot]);
                        if (chance <= 0f || MaxDuration[slot] <= 0f) continue;
                        StatusChance[slot] = chance;
                        StatusValue[slot] = MaxValue[slot];
                        StatusDuration[slot] = MaxDuration[slot];
                    }
                }
            }

            // Avisa no log do jogo quando o resultado muda (ajuda a acompanhar os tomos).
            LogIfChanged(mode);
        }

        /// <summary>Lê o quanto o jogador já aumentou dos status de cada um.</summary>
        private static Sample ReadPlayer(FirstPersonController p)
        {
            // Stats is non-null here because Counts already checked it.
            var stats = p.PlayerStats;
            var s = new Sample
            {
                Attack = TomeBonus(stats.AttackPower),
                EliteBoss = TomeBonus(stats.BonusDamageEliteBoss),
                Nearby = TomeBonus(stats.DamageToNearbyEnemiesMultiplier),
                AboveHp = TomeBonus(stats.DamageToEnemiesAboveHpMultiplier),
                Projectiles = TomeBonus(stats.ProjectileBonusChance),
                Regen = TomeBonus(stats.HealthRegen),
                Stack = TomeBonus(stats.ItemMaxStackMultiplier),
            };
            // Vida máxima: ganho em fração da vida base (maxHealth é base × multiplicador).
            float baseHealth = stats.MaxHealth._baseValue;
            // Example: base 100 and a tome gain of 20 give Health 0.2; a base at or below 0.01
            // gives 0 instead of dividing by it.
            s.Health = baseHealth > 0.01f ? TomeBonus(stats.MaxHealth) / baseHealth : 0f;

            // Distância e vida mínima dos tomos de dano contextual vêm dos valores
            // do arquétipo do jogador.
            var arch = p.PlayerArchetypeSO;
            // A missing archetype or a non-positive distance falls back to 4.
            s.NearbyDistance = arch != null && arch.MaxDistanceToGetDamageBonus > 0f
                ? arch.MaxDistanceToGetDamageBonus : DefaultNearbyDistance;
            // The archetype's fraction is clamped to 0..1; only a missing archetype uses 0.75.
            s.AboveHpThreshold = arch != null
                ? Mathf.Clamp01(arch.EnemyHealthPercentageToGetBonus) : DefaultAboveHpThreshold;
            // Writes into the shared Sample* arrays, not into the returned struct.
            ReadStatusEffects(stats, arch);

            return s;
        }

        /// <summary>
        /// Max fields start at zero, so negative samples never push a running maximum below 0.
        /// </summary>
        private static void Accumulate(ref Sample sum, ref Sample max, Sample s)
        {
            sum.Attack += s.Attack; max.Attack = Mathf.Max(max.Attack, s.Attack);
            sum.EliteBoss += s.EliteBoss; max.EliteBoss = Mathf.Max(max.EliteBoss, s.EliteBoss);
            sum.Nearby += s.Nearby; max.Nearby = Mathf.Max(max.Nearby, s.Nearby);
            sum.AboveHp += s.AboveHp; max.AboveHp = Mathf.Max(max.AboveHp, s.AboveHp);
            sum.Projectiles += s.Projectiles; max.Projectiles = Mathf.Max(max.Projectiles, s.Projectiles);
            sum.Health += s.Health; max.Health = Mathf.Max(max.Health, s.Health);
            sum.Regen += s.Regen; max.Regen = Mathf.Max(max.Regen, s.Regen);
            sum.Stack += s.Stack; max.Stack = Mathf.Max(max.Stack, s.Stack);
        }

        /// <summary>
        /// Soma (em unidades) os bônus que vêm dos tomos em um status, pelos mesmos
        /// tipos que o jogo usa: aumento fixo, aumento em %, multiplicação repetida.
        /// </summary>
        private static float TomeBonus(CharacterStat stat)
        {
            // Null stats and stats without modifiers give no bonus.
            if (stat == null) return 0f;
            var mods = stat._statModifiers;
            if (mods == null || mods.Count == 0) return 0f;
            // any tracks whether at least one tome modifier was seen, so a stat with only non-tome
            // modifiers returns 0.
            float adds = 0f, percent = 0f, factor = 1f; bool any = false;
            for (int i = 0; i < mods.Count; i++)
            {
                StatModifier m = mods[i];
                if (m == null || !IsTomeSource(m.SourceID)) continue;
                any = true;
                // Modifier types other than these three are ignored.
                switch (m.Type)
                {
                    case StatModType.Flat: adds += m.Value; break;
                    case StatModType.PercentAdd: percent += m.Value; break;
                    case StatModType.PercentMultiply: factor *= 1f + m.Value; break;
                }
            }
            if (!any) return 0f;
            float baseValue = stat._baseValue;
            // Example: base 10 with Flat +2, PercentAdd +0.5 and PercentMultiply +0.2 gives (10 +
            // 2) × 1.5 × 1.2 = 21.6, a bonus of 11.6; non-tome modifiers are left out of this
            // figure.
            float total = (baseValue + adds) * (1f + percent) * factor;
            // NaN becomes 0, so it cannot spread into the team sums.
            return float.IsNaN(total) ? 0f : total - baseValue;
        }

        // SourceID religa cada aumento ao efeito que o deu (tomo, item...).
        // Os tomos do time têm os identificadores conhecidos; guarda a última
        // referência de cada resultado para não comparar de novo.
        private static string _lastTomeId, _lastOtherId;
        /// <summary>
        /// The two cached references answer repeated lookups of the same string instance; an equal
        /// string in a different instance still goes through the set.
        /// </summary>
        private static bool IsTomeSource(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            if (ReferenceEquals(id, _lastTomeId)) return true;
            if (ReferenceEquals(id, _lastOtherId)) return false;
            if (TomeSourceIds.Contains(id)) { _lastTomeId = id; return true; }
            _lastOtherId = id; return false;
        }

        private static void ReadStatusEffects(PlayerStats stats, PlayerArchetypeSO archetype)
        {
            // Cleared per player, so slots missing from this player's dictionary stay at 0.
            Array.Clear(SampleChance, 0, StatusSlots);
            Array.Clear(SampleValue, 0, StatusSlots);
            Array.Clear(SampleDuration, 0, StatusSlots);

            var effects = stats.StatusEffects;
            // Nothing is read when status chances are disabled or the player has no status
            // effects.
            if (!_statusFromTomes || effects == null || effects.Count == 0) return;
            foreach (var pair in effects)
            {
                // The key pairs status type (Item1) with weapon type (Item2); StatusSlot takes
                // them in the opposite order.
                int slot = StatusSlot(pair.Key.Item2, pair.Key.Item1);
                if (slot < 0) continue;
                var current = pair.Value;
                // Only the gain above the archetype's own chance counts: a current 0.3 over a base
                // of 0.1 records 0.2, and a chance at or below the base records nothing.
                float minusOriginal = current.Chance - DefaultChance(archetype, pair.Key.Item1);
                if (float.IsNaN(minusOriginal) || minusOriginal <= 0f) continue;
                SampleChance[slot] = minusOriginal;
                SampleValue[slot] = current.Value;
                SampleDuration[slot] = current.Duration;
            }
        }

        // StatusEffects costuma incluir a chance original do arquétipo. O aumento
        // mostrado pelos upgrades é só a parte ligada aos itens/tomos.
        private static float DefaultChance(PlayerArchetypeSO archetype, StatusEffectType type)
        {
            // The first archetype entry of the same type decides; a negative base chance counts as
            // 0, and no archetype means a base of 0.
            var basic = archetype != null ? archetype.StatusEffects : null;
            if (basic == null) return 0f;
            for (int i = 0; i < basic.Count; i++)
                if (basic[i].Type == type) return Mathf.Max(0f, basic[i].Chance);
            return 0f;
        }

        public static int StatusSlot(WeaponDataSO.WeaponType weaponType, StatusEffectType type)
        {
            // Example: type ordinal 2 with Ranged gives slot 6; ordinals outside 0..3 or any other
            // weapon type give -1.
            int ordinal = (int)type;
            if (ordinal < 0 || ordinal > 3) return -1;
            if (weaponType == WeaponDataSO.WeaponType.Melee) return ordinal;
            if (weaponType == WeaponDataSO.WeaponType.Ranged) return 4 + ordinal;
            return -1;
        }

        private static void EnsureSources()
        {
            // UpgradeManager's database is preferred, then the roguelike manager's.
            var db = UpgradeManager.Instance != null ? UpgradeManager.Instance.Database : null;
            if (db == null && RogueLikeUpgradeManager.Instance != null)
                db = RogueLikeUpgradeManager.Instance.rogueLikeDatabase;
            if (db == null)
            {
                // Without a database the fallback list is loaded once and kept until Reset or
                // until a database appears.
                if (!_sourcesReady) { UseFallbackSources(); _sourcesReady = true; }
                return;
            }
            if (ReferenceEquals(db, _sourcesDb) && _sourcesReady) return;
            _sourcesDb = db;
            // Marked ready before building, so a failed build is not retried for the same
            // database.
            _sourcesReady = true;
            if (!BuildFromDatabase(db))
            {
                Plugin.Log.LogWarning("Gnomes: o banco de upgrades do jogo não tem tomos reconhecíveis; usando a lista conhecida de tomos.");
                UseFallbackSources();
            }
        }

        private static void UseFallbackSources()
        {
            // Both caches are dropped, because a cached ID may not be in the new set.
            _lastOtherId = _lastTomeId = null;
            TomeSourceIds.Clear();
            foreach (string id in FallbackTomeIds) TomeSourceIds.Add(id);
            _statusFromTomes = true;
        }

        private static bool BuildFromDatabase(RogueLikeDatabaseSO db)
        {
            var upgradeTomes = new HashSet<string>(StringComparer.Ordinal);
            var levelUpEffects = new HashSet<string>(StringComparer.Ordinal);
            bool upgradeStatus = false;
            bool levelUpStatus = false;

            CollectIds(db.PickupUpgrades, upgradeTomes, ref upgradeStatus);
            CollectIds(db.LevelupUpgrades, levelUpEffects, ref levelUpStatus);
            // With no pickup IDs and no status upgrade the database gives nothing to recognise,
            // and EnsureSources then loads the fallback list.
            if (upgradeTomes.Count == 0 && !upgradeStatus) return false;

            _lastOtherId = _lastTomeId = null;
            TomeSourceIds.Clear();

            // Efeitos dos tomos que também aparecem nos anéis (subida de nível) ficam de fora.
            var skipped = new List<string>();
            foreach (string id in upgradeTomes)
            {
                // An ID that also appears among level-up upgrades is left out of the set and only
                // listed in the log.
                if (levelUpEffects.Contains(id)) { skipped.Add(id); continue; }
                TomeSourceIds.Add(id);
            }

            // Status chances are read only when pickups add status effects and no level-up upgrade
            // does; otherwise ReadStatusEffects returns early for every player.
            _statusFromTomes = upgradeStatus && !levelUpStatus;

            // Uma lista ordenada, só para o texto do log, ficar igual a cada partida.
            var shown = new List<string>(TomeSourceIds);
            shown.Sort(StringComparer.Ordinal);
            Plugin.Log.LogInfo("Gnomes: efeitos de tomos (baús de tomos) reconhecidos: " +
                               string.Join(", ", shown) +
                               (_statusFromTomes ? ", chances de efeito (queimar/congelar/envenenar)" : "") +
                               ". " +
                               $"Anéis da Forja ignorados ({levelUpEffects.Count} efeitos)." +
                               (skipped.Count > 0 ? " Ignorados por também serem anéis: " + string.Join(", ", skipped) + "." : "") +
                               (upgradeStatus && levelUpStatus ? " Chances de efeito ignoradas (também existem em anéis)." : ""));
            return true;
        }

        // Recolhe os efeitos que o jogo soma próprios do upgrade (não de uma arma
        // escolhida): aumentos de status e chances de efeito.
        private static void CollectIds(RogueLikeUpgradeSO[] upgrades, HashSet<string> ids, ref bool status)
        {
            // An AddStatusEffect only raises the flag and adds no ID; a failing ID read is logged
            // and skipped, so the scan goes on.
            if (upgrades == null) return;
            foreach (var u in upgrades)
            {
                var effect = u != null ? u.Effect : null;
                if (effect == null) continue;
                if (effect is AddStatusEffect) { status = true; continue; }
                try
                {
                    string id = effect.ID;
                    if (!string.IsNullOrEmpty(id)) ids.Add(id);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Gnomes: não deu para ler o efeito do upgrade " + u.ID + ": " + e.Message);
                }
            }
        }

        // ----- Sorteio do dano dos tomos -----

        /// <summary>Quantos tiros extras o tomo de projétil acrescenta no ataque que foi feito.</summary>
        public static int RollExtraProjectiles(AttackStyle style)
        {
            // Returns 0 for non-projectile styles or with no bonus; otherwise the count that
            // GetMegaCritCount gives for the bonus is clamped to 0..10.
            float bonus = ProjectileBonus;
            if (bonus <= 0f || !HasExtraProjectiles(style)) return 0;
            return Mathf.Clamp(PlayerStats.GetMegaCritCount(bonus), 0, MaxExtraProjectiles);
        }

        /// <summary>Média dos tiros extras, para o gnomo mirar larga a tempo de passar tudo.</summary>
        public static float ExpectedExtraProjectiles(AttackStyle style)
        {
            // Uses the bonus itself as the expected count, clamped to 0..10, so ProjectileBonus
            // 1.5 gives 1.5.
            if (!HasExtraProjectiles(style)) return 0f;
            return Mathf.Clamp(Mathf.Max(0f, ProjectileBonus), 0f, MaxExtraProjectiles);
        }

        private static bool HasExtraProjectiles(AttackStyle style)
        {
            return WeaponFamilies.IsProjectileStyle(style);
        }

        /// <summary>Quanto cada tomo aumenta o dano de um golpe, pelo alvo e pela posição do gnomo.</summary>
        public static float ConditionalDamageMultiplier(EnemyController enemy, Vector3 gnomePosition)
        {
            // A missing enemy gets the neutral multiplier 1.
            if (enemy == null) return 1f;
            // Bonuses multiply: an elite within range with EliteBoss 0.2 and Nearby 0.1 gets 1.2 ×
            // 1.1 = 1.32.
            float bonus = 1f;
            if (EliteBossBonus > 0f && enemy.Type != DamageableType.Normal) bonus *= 1f + EliteBossBonus;
            // The distance must be strictly below NearbyDistance, and on the next line the health
            // fraction must be strictly above AboveHpThreshold.
            if (NearbyBonus > 0f && Vector3.Distance(enemy.transform.position, gnomePosition) < NearbyDistance) bonus *= 1f + NearbyBonus;
            if (AboveHpBonus > 0f && enemy.GetHealthPercentage() > AboveHpThreshold) bonus *= 1f + AboveHpBonus;
            return bonus;
        }

        /// <summary>Dá os efeitos de queimar/congelar/envenenar/lentidão que os tomos deram ao gnomo.</summary>
        public static void TryApplyStatusEffects(EnemyController enemy, WeaponDataSO.WeaponType weaponType, float damage, NetworkIdentity owner)
        {
            if (enemy == null || enemy.isDead) return;
            // Walks type ordinals 0..3; a weapon type with no slots makes StatusSlot return -1 on
            // the first pass, which ends the method.
            for (int i = 0; i < 4; i++)
            {
                int slot = StatusSlot(weaponType, (StatusEffectType)i);
                if (slot < 0) return;
                float chance = StatusChance[slot];
                // Random.value lies in 0..1, so a chance of 0.25 passes on about a quarter of
                // hits.
                if (chance <= 0f || UnityEngine.Random.value > chance) continue;
                var effect = new StatusEffectData
                {
                    Type = (StatusEffectType)i,
                    Chance = chance,
                    Value = StatusValue[slot],
                    Duration = StatusDuration[slot],
                    WeaponType = weaponType
                };
                // Example: Value 0.1 on a hit of 50 damage becomes 5.
                if (effect.Type == StatusEffectType.Burn || effect.Type == StatusEffectType.Poison)
                    effect.Value *= damage; // Dano por segundo
                // Calls the enemy's effect body directly, with the given owner as the source of
                // the effect.
                enemy.UserCode_ApplyEffect__StatusEffectData__NetworkIdentity(effect, owner);
                if (enemy.isDead) return; // Parou de fazer efeito quando matou
            }
        }

        // ----- Do servidor para os clientes -----

        /// <summary>Preenche o pedaço do TeamState com os tomos do time.</summary>
        public static void FillTeamState(ref TeamStateMsg msg)
        {
            // Groups and mode are sent as narrow integers, and Players is clamped to 0..255 to fit
            // the byte.
            msg.TomeGroups = (ushort)EnabledGroups;
            msg.TomeMode = (byte)Mode;
            msg.TomePlayers = (byte)Mathf.Clamp(Players, 0, 255);
            msg.TomeAttack = Attack;
            msg.TomeEliteBoss = EliteBossBonus;
            msg.TomeNearby = NearbyBonus;
            msg.TomeNearbyDistance = NearbyDistance;
            msg.TomeAboveHp = AboveHpBonus;
            msg.TomeAboveHpThreshold = AboveHpThreshold;
            msg.TomeProjectiles = ProjectileBonus;
            msg.TomeHealth = HealthBonus;
            msg.TomeRegen = RegenPerSecond;
            msg.TomeStack = StackBonus;
            // Slots 0..3 go to the melee fields and 4..7 to the ranged ones; StatusChanceFrom
            // reads them back with the same mapping.
            msg.TomeMeleePoison = StatusChance[0];
            msg.TomeMeleeBurn = StatusChance[1];
            msg.TomeMeleeFrozen = StatusChance[2];
            msg.TomeMeleeSlow = StatusChance[3];
            msg.TomeRangedPoison = StatusChance[4];
            msg.TomeRangedBurn = StatusChance[5];
            msg.TomeRangedFrozen = StatusChance[6];
            msg.TomeRangedSlow = StatusChance[7];
        }

        public static float StatusChanceFrom(in TeamStateMsg t, int slot)
        {
            // Reverse of the FillTeamState mapping; any slot outside 0..7 reads as 0.
            switch (slot)
            {
                case 0: return t.TomeMeleePoison;
                case 1: return t.TomeMeleeBurn;
                case 2: return t.TomeMeleeFrozen;
                case 3: return t.TomeMeleeSlow;
                case 4: return t.TomeRangedPoison;
                case 5: return t.TomeRangedBurn;
                case 6: return t.TomeRangedFrozen;
                case 7: return t.TomeRangedSlow;
                default: return 0f;
            }
        }

        /// <summary>Porcentagem no formato brasileiro ("50,5%"), sem depender da cultura do jogo.</summary>
        public static string Percent(float fraction, string format = "0.#")
        {
            // Example: 0.505 becomes 50.5, then "50.5" under the invariant culture, then "50,5%".
            return (fraction * 100f).ToString(format, CultureInfo.InvariantCulture).Replace('.', ',') + "%";
        }

        private static bool StoreIfChanged(int index, float value, bool changed)
        {
            // Differences up to 0.00001 count as unchanged and keep the stored value; a larger one
            // stores the new value and reports a change, and the incoming flag is returned
            // otherwise so an earlier change stays reported.
            if (Mathf.Abs(LastLogged[index] - value) <= 0.00001f) return changed;
            LastLogged[index] = value;
            return true;
        }

        private static void LogIfChanged(TomeAggregateMode mode)
        {
            // Every StoreIfChanged call runs even after a change is found, so all 20 stored values
            // stay current.
            bool changed = _lastLog == null;
            // The mode is stored as its integer value in the float table.
            changed = StoreIfChanged(0, (int)mode, changed);
            changed = StoreIfChanged(1, Players, changed);
            changed = StoreIfChanged(2, Attack, changed);
            changed = StoreIfChanged(3, EliteBossBonus, changed);
            changed = StoreIfChanged(4, NearbyBonus, changed);
            changed = StoreIfChanged(5, AboveHpBonus, changed);
            changed = StoreIfChanged(6, ProjectileBonus, changed);
            changed = StoreIfChanged(7, HealthBonus, changed);
            changed = StoreIfChanged(8, RegenPerSecond, changed);
            changed = StoreIfChanged(9, StackBonus, changed);
            changed = StoreIfChanged(10, NearbyDistance, changed);
            changed = StoreIfChanged(11, AboveHpThreshold, changed);
            for (int i = 0; i < StatusSlots; i++)
                changed = StoreIfChanged(12 + i, StatusChance[i], changed);
            // Without verbose logging nothing is written, but _lastLog becomes non-null, so the
            // forced first change is not repeated on every refresh.
            if (!changed || !Plugin.VerboseLog) { if (changed) _lastLog = ""; return; }

            var sb = new StringBuilder(160);
            sb.Append(mode).Append(" de ").Append(Players).Append(" jogador(es): dano ")
              .Append(Percent(Attack)).Append(", elite/chefe ").Append(Percent(EliteBossBonus))
              .Append(", perto ").Append(Percent(NearbyBonus)).Append(", vida alta ")
              .Append(Percent(AboveHpBonus)).Append(", projéteis ").Append(Percent(ProjectileBonus))
              .Append(", vida ").Append(Percent(HealthBonus)).Append(", regen ")
              .Append(Percent(RegenPerSecond, "0.##")).Append("/s").Append(", pilha ")
              .Append(Percent(StackBonus));
            // Only slots with a positive chance are listed, by slot index.
            for (int i = 0; i < StatusSlots; i++)
                if (StatusChance[i] > 0f) sb.Append(", efeito ").Append(i).Append(' ')
                    .Append(Percent(StatusChance[i]));
            _lastLog = sb.ToString();
            Plugin.Log.LogInfo("Gnomes: tomos do time — " + _lastLog);
        }
    }
}
