using Gnomes.Net;
using Gnomes.Server;
using Mirror;
using UnityEngine;
using Xunit;
using Melee = WeaponDataSO.WeaponType;

namespace Gnomes.Tests.Rules
{
    /// <summary>The players' tome bonuses the gnomes share (TeamTomes): which modifiers count, how players are
    /// combined, and what the bonuses do to a blow.</summary>
    public class TeamTomesTests : RulesTest
    {
        public TeamTomesTests() => StartHost();

        /// <summary>A ready player of the session (or, unjoined, one without a connection).</summary>
        private static PlayerStats Joined(PlayerArchetypeSO archetype, bool joined = true)
        {
            var p = Player(Vector3.zero);
            p.PlayerArchetypeSO = archetype;
            if (joined) NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, p.gameObject);
            p.PlayerStats.isInitialized = true;
            p.PlayerStats.AttackPower._baseValue = 1f;
            return p.PlayerStats;
        }

        private static PlayerArchetypeSO Archetype(float nearby, float burnChance)
        {
            var a = ScriptableObject.CreateInstance<PlayerArchetypeSO>();
            a.MaxDistanceToGetDamageBonus = nearby;
            a.StatusEffects.Add(new StatusEffectData { Type = StatusEffectType.Burn, Chance = burnChance });
            return a;
        }

        private static void Mod(CharacterStat stat, string source, StatModType type, float value)
            => stat.AddModifier(new StatModifier(value, type, source));

        [Fact]
        public void TomeGainsOfReadyPlayersAreAveragedAndHalved()
        {
            var a = Joined(Archetype(6f, 0.1f));
            var b = Joined(null);
            var loner = Joined(null, joined: false);
            Mod(a.AttackPower, "TEAM_ATTACK", StatModType.Flat, 0.2f);
            Mod(a.AttackPower, "TEAM_ATTACK", StatModType.PercentMultiply, 0.1f);
            Mod(a.AttackPower, "TEAM_ATTACK", StatModType.PercentMultiply, 0.1f);
            Mod(a.AttackPower, "RING_OF_FIRE", StatModType.PercentAdd, 1f);
            Mod(a.MaxHealth, "TEAM_HP", StatModType.Flat, 30f);
            Mod(b.MaxHealth, "TEAM_HP", StatModType.PercentAdd, 0.1f);
            Mod(loner.AttackPower, "TEAM_ATTACK", StatModType.Flat, 5f);
            a.StatusEffects[(StatusEffectType.Burn, Melee.Melee)] = new StatusEffectData { Chance = 0.3f, Value = 2f, Duration = 3f };
            a.StatusEffects[(StatusEffectType.Poison, Melee.Shield)] = new StatusEffectData { Chance = 0.9f, Value = 1f, Duration = 3f };
            b.StatusEffects[(StatusEffectType.Poison, Melee.Ranged)] = new StatusEffectData { Chance = 0.4f, Value = 1f, Duration = 0f };

            TeamTomes.Tick();
            Assert.Equal(2, TeamTomes.Players);
            Assert.Equal((1.2f * 1.1f * 1.1f - 1f) / 2f * 0.5f, TeamTomes.Attack, 4);
            Assert.Equal((0.3f + 0.1f) / 2f * 0.5f, TeamTomes.HealthBonus, 4);
            Assert.Equal(5f, TeamTomes.NearbyDistance, 4);
            Assert.Equal((0.8f + 0.75f) / 2f, TeamTomes.AboveHpThreshold, 4);
            Assert.Equal((0.3f - 0.1f) / 2f * 0.5f, TeamTomes.StatusChance[TeamTomes.StatusSlot(Melee.Melee, StatusEffectType.Burn)], 4);
            Assert.Equal((2f, 3f), (TeamTomes.StatusValue[1], TeamTomes.StatusDuration[1]));
            Assert.Equal(0f, TeamTomes.StatusChance[TeamTomes.StatusSlot(Melee.Ranged, StatusEffectType.Poison)]);
            Assert.Equal(-1, TeamTomes.StatusSlot(Melee.Shield, StatusEffectType.Poison));
            var msg = new TeamStateMsg();
            TeamTomes.FillTeamState(ref msg);
            for (int slot = 0; slot < TeamTomes.StatusSlots; slot++)
                Assert.Equal(TeamTomes.StatusChance[slot], TeamTomes.StatusChanceFrom(msg, slot));

            // Refreshed twice a second; a player who leaves stops counting.
            a.isDead = true;
            TeamTomes.Tick();
            Assert.Equal(2, TeamTomes.Players);
            Engine.Step(0.5f);
            TeamTomes.Tick();
            Assert.Equal(1, TeamTomes.Players);
            Assert.Equal(0f, TeamTomes.Attack);
        }

        [Fact]
        public void TheGamesUpgradeListNamesTheTomesButNotWhatRingsAlsoGive()
        {
            RogueLikeUpgradeSO Upgrade<T>(string id) where T : RogueLikeEffect
            {
                var u = ScriptableObject.CreateInstance<RogueLikeUpgradeSO>();
                u.Effect = ScriptableObject.CreateInstance<T>();
                u.Effect.ID = id;
                return u;
            }
            var db = ScriptableObject.CreateInstance<RogueLikeDatabaseSO>();
            db.PickupUpgrades = new[] { Upgrade<RogueLikeEffect>("TOME_MIGHT"), Upgrade<RogueLikeEffect>("SHARED"), Upgrade<AddStatusEffect>(null) };
            db.LevelupUpgrades = new[] { Upgrade<RogueLikeEffect>("SHARED"), Upgrade<AddStatusEffect>(null) };
            new GameObject("Upgrades").AddComponent<UpgradeManager>().Database = db;
            var a = Joined(Archetype(4f, 0f));
            Mod(a.AttackPower, "TOME_MIGHT", StatModType.Flat, 0.4f);
            Mod(a.AttackPower, "SHARED", StatModType.Flat, 1f);
            Mod(a.AttackPower, "TEAM_ATTACK", StatModType.Flat, 1f);
            a.StatusEffects[(StatusEffectType.Burn, Melee.Melee)] = new StatusEffectData { Chance = 0.5f, Value = 1f, Duration = 2f };
            TeamTomes.Tick();
            Assert.Equal(0.4f * 0.5f, TeamTomes.Attack, 4);
            Assert.Equal(0f, TeamTomes.StatusChance[1]);
            Assert.Contains("Ignorados por também serem anéis: SHARED", Log.ToString());

            // A list with no recognizable tome falls back to the known tome ids.
            db.PickupUpgrades = new[] { Upgrade<RogueLikeEffect>(null) };
            new GameObject("Upgrades2").AddComponent<UpgradeManager>().Database = ScriptableObject.Instantiate(db);
            Engine.Step(0.5f);
            TeamTomes.Tick();
            Assert.Equal(1f * 0.5f, TeamTomes.Attack, 4);
        }

        [Fact]
        public void BonusesRaiseABlowOnlyPastTheirThresholds()
        {
            var go = new GameObject("Enemy");
            go.transform.position = new Vector3(3f, 0f, 0f);
            var enemy = go.AddComponent<EnemyController>();
            enemy.EnemyDataSO = ScriptableObject.CreateInstance<EnemyDataSO>();
            enemy.EnemyDataSO.EnemyType = DamageableType.Elite;
            enemy.maxHealth = 100f;
            enemy.currentHealth = 80f;
            TeamTomes.EliteBossBonus = 0.2f;
            TeamTomes.NearbyBonus = 0.1f;
            TeamTomes.AboveHpBonus = 0.5f;
            TeamTomes.NearbyDistance = 3.5f;
            TeamTomes.AboveHpThreshold = 0.8f;
            Assert.Equal(1.2f * 1.1f, TeamTomes.ConditionalDamageMultiplier(enemy, Vector3.zero), 4);
            enemy.currentHealth = 81f;
            enemy.EnemyDataSO.EnemyType = DamageableType.Normal;
            Assert.Equal(1.5f, TeamTomes.ConditionalDamageMultiplier(enemy, new Vector3(-0.5f, 0f, 0f)), 4);
            Assert.Equal(1f, TeamTomes.ConditionalDamageMultiplier(null, Vector3.zero));

            TeamTomes.ProjectileBonus = 25f;
            Assert.Equal(0, TeamTomes.RollExtraProjectiles(AttackStyle.Bow));
            Assert.Equal(TeamTomes.MaxExtraProjectiles, TeamTomes.RollExtraProjectiles(AttackStyle.Rifle));
            TeamTomes.ProjectileBonus = 1f;
            Assert.Equal(1, TeamTomes.RollExtraProjectiles(AttackStyle.Pistol));

            // Status effects: burn and poison deal the blow's damage per second.
            TeamTomes.StatusChance[1] = 1f;
            TeamTomes.StatusValue[1] = 0.5f;
            TeamTomes.StatusDuration[1] = 2f;
            enemy.EnemyDataSO.MaxHealth = 100f;
            Engine.Step(0.01f);
            TeamTomes.TryApplyStatusEffects(enemy, Melee.Melee, 40f, null);
            TeamTomes.TryApplyStatusEffects(enemy, Melee.Shield, 40f, null);
            Engine.Step(0.5f);
            Assert.Equal(100f - 20f * 0.5f, enemy.currentHealth, 3);
        }
    }
}
