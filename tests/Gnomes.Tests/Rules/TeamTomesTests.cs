/*
 * Tests TeamTomes on a live host. Players are spawned with stat modifiers and status effects,
 * TeamTomes.Tick gathers them into static team bonuses, and the asserts trace the averaging and
 * halving. The last test sets those statics by hand to check how ConditionalDamageMultiplier,
 * RollExtraProjectiles and TryApplyStatusEffects turn them into damage to an enemy. The host
 * starts in the constructor because Joined adds players for the local connection.
 */
using Gnomes.Net;
using Gnomes.Server;
using Mirror;
using UnityEngine;
using Xunit;
using static Xunit.Assert;
using W = WeaponDataSO.WeaponType;
using S = StatusEffectType;

namespace Gnomes.Tests.Rules
{
    /// <summary>The players' tome bonuses the gnomes share (TeamTomes): which modifiers count, how players
    /// combine, and what the bonuses do to a blow.</summary>
    public class TeamTomesTests : RulesTest
    {
        public TeamTomesTests() => StartHost();

        /// <summary>A ready player of the session (or, unjoined, one without a connection) with attack base 1.</summary>
        private static PlayerStats Joined(float nearby, float burnChance, bool joined = true)
        {
            var p = Player(Vector3.zero);
            if (nearby > 0f)
            {
                p.PlayerArchetypeSO = ScriptableObject.CreateInstance<PlayerArchetypeSO>();
                p.PlayerArchetypeSO.MaxDistanceToGetDamageBonus = nearby;
                p.PlayerArchetypeSO.StatusEffects.Add(new StatusEffectData { Type = S.Burn, Chance = burnChance });
            }
            // A player left unjoined has no connection; the +5 attack below shows that such a
            // player's modifiers are ignored.
            if (joined) NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, p.gameObject);
            p.PlayerStats.isInitialized = true;
            // With an attack base of 1, flat modifiers read directly as fractional gains.
            p.PlayerStats.AttackPower._baseValue = 1f;
            return p.PlayerStats;
        }

        private static void Mod(CharacterStat stat, string source, StatModType type, float value)
            => stat.AddModifier(new StatModifier(value, type, source));

        private static StatusEffectData Effect(float chance, float duration) => new StatusEffectData { Chance = chance, Value = 2f, Duration = duration };

        [Fact]
        public void TomeGainsOfReadyPlayersAreAveragedAndHalved()
        {
            var a = Joined(6f, 0.1f);
            var b = Joined(0f, 0f);
            Mod(Joined(0f, 0f, joined: false).AttackPower, "TEAM_ATTACK", StatModType.Flat, 5f);
            Mod(a.AttackPower, "TEAM_ATTACK", StatModType.Flat, 0.2f);
            Mod(a.AttackPower, "TEAM_ATTACK", StatModType.PercentMultiply, 0.1f);
            Mod(a.AttackPower, "TEAM_ATTACK", StatModType.PercentMultiply, 0.1f);
            Mod(a.AttackPower, "RING_OF_FIRE", StatModType.PercentAdd, 1f);
            Mod(a.MaxHealth, "TEAM_HP", StatModType.Flat, 30f);
            Mod(b.MaxHealth, "TEAM_HP", StatModType.PercentAdd, 0.1f);
            a.StatusEffects[(S.Burn, W.Melee)] = Effect(0.3f, 3f);
            a.StatusEffects[(S.Poison, W.Shield)] = Effect(0.9f, 3f);
            b.StatusEffects[(S.Poison, W.Ranged)] = Effect(0.4f, 0f);

            TeamTomes.Tick();
            Equal(2, TeamTomes.Players);
            // Player a's attack is 1 + 0.2 = 1.2, times the two 10% multipliers, giving 1.452, so
            // the gain is 0.452. RING_OF_FIRE is not counted. Player b gains 0, so the average of
            // 0.226 is halved to 0.113.
            Equal((1.2f * 1.1f * 1.1f - 1f) / 2f * 0.5f, TeamTomes.Attack, 4);
            // Player a's flat 30 counts as 0.3 here and b's 10% as 0.1. They are averaged, then
            // halved.
            Equal((0.3f + 0.1f) / 2f * 0.5f, TeamTomes.HealthBonus, 4);
            // Player b has no archetype and counts as 4 beside a's 6.
            Equal((6f + 4f) / 2f, TeamTomes.NearbyDistance, 4);
            // This value is averaged but not halved.
            Equal((0.8f + 0.75f) / 2f, TeamTomes.AboveHpThreshold, 4);
            int burn = TeamTomes.StatusSlot(W.Melee, S.Burn);
            // Only the tome part of a's burn counts: 0.3 minus the archetype's 0.1. With b at 0
            // the result is 0.2 / 2 * 0.5 = 0.05.
            Equal((0.3f - 0.1f) / 2f * 0.5f, TeamTomes.StatusChance[burn], 4);
            // Value and duration are taken as they are, not averaged or halved.
            Equal((2f, 3f), (TeamTomes.StatusValue[burn], TeamTomes.StatusDuration[burn]));
            // Player b's Ranged poison, which has zero duration, adds no chance.
            Equal(0f, TeamTomes.StatusChance[TeamTomes.StatusSlot(W.Ranged, S.Poison)]);
            // Shield has no status slot, so a's Shield poison is not counted anywhere.
            Equal(-1, TeamTomes.StatusSlot(W.Shield, S.Poison));
            var msg = new TeamStateMsg();
            // FillTeamState copies the chances into the message, and StatusChanceFrom must read
            // back the same numbers for every slot.
            TeamTomes.FillTeamState(ref msg);
            for (int slot = 0; slot < TeamTomes.StatusSlots; slot++)
                Equal(TeamTomes.StatusChance[slot], TeamTomes.StatusChanceFrom(msg, slot));

            // Refreshed twice a second; a player who dies stops counting.
            a.isDead = true;
            // A tick right after the last one does not refresh, so the dead player still counts.
            // Half a second later the refresh drops a, and b has no attack gain.
            TeamTomes.Tick();
            Equal(2, TeamTomes.Players);
            Engine.Step(0.5f);
            TeamTomes.Tick();
            Equal((1, 0f), (TeamTomes.Players, TeamTomes.Attack));
        }

        [Fact]
        public void TheGamesUpgradeListNamesTheTomesButNotWhatRingsAlsoGive()
        {
            // Builds an upgrade whose effect has the given type and id.
            RogueLikeUpgradeSO Upgrade<T>(string id) where T : RogueLikeEffect
            {
                var u = ScriptableObject.CreateInstance<RogueLikeUpgradeSO>();
                u.Effect = ScriptableObject.CreateInstance<T>();
                u.Effect.ID = id;
                return u;
            }
            var db = ScriptableObject.CreateInstance<RogueLikeDatabaseSO>();
            // SHARED is in both the pickup and level-up lists. An AddStatusEffect with a null id
            // is likewise in both.
            db.PickupUpgrades = new[] { Upgrade<RogueLikeEffect>("TOME_MIGHT"), Upgrade<RogueLikeEffect>("SHARED"), Upgrade<AddStatusEffect>(null) };
            db.LevelupUpgrades = new[] { Upgrade<RogueLikeEffect>("SHARED"), Upgrade<AddStatusEffect>(null) };
            New<UpgradeManager>().Database = db;
            var a = Joined(4f, 0f);
            Mod(a.AttackPower, "TOME_MIGHT", StatModType.Flat, 0.4f);
            Mod(a.AttackPower, "SHARED", StatModType.Flat, 1f);
            Mod(a.AttackPower, "TEAM_ATTACK", StatModType.Flat, 1f);
            a.StatusEffects[(S.Burn, W.Melee)] = Effect(0.5f, 2f);
            TeamTomes.Tick();
            // With this database present, only TOME_MIGHT's 0.4 counts. It is halved to 0.2 for
            // one player, while SHARED and TEAM_ATTACK are left out.
            Equal(0.4f * 0.5f, TeamTomes.Attack, 4);
            Equal(0f, TeamTomes.StatusChance[1]);
            Contains("Ignorados por também serem anéis: SHARED", Log.ToString());
        }

        [Fact]
        public void BonusesRaiseABlowOnlyPastTheirThresholds()
        {
            var enemy = New<EnemyController>();
            enemy.transform.position = V(3f, 0f, 0f);
            enemy.EnemyDataSO = ScriptableObject.CreateInstance<EnemyDataSO>();
            enemy.EnemyDataSO.EnemyType = DamageableType.Elite;
            enemy.EnemyDataSO.MaxHealth = 100f;
            // The short step comes before currentHealth is set, so the health tested below is the
            // value set afterwards.
            Engine.Step(0.01f);
            enemy.currentHealth = 80f;
            TeamTomes.EliteBossBonus = 0.2f;
            TeamTomes.NearbyBonus = 0.1f;
            TeamTomes.AboveHpBonus = 0.5f;
            TeamTomes.NearbyDistance = 3.5f;
            TeamTomes.AboveHpThreshold = 0.8f;
            // The elite bonus gives 1.2. Distance 3 is within 3.5, giving ×1.1. 80 of 100 is
            // exactly the 0.8 threshold, which is not above it, so no bonus applies for it.
            // Expected result: 1.32.
            Equal(1.2f * 1.1f, TeamTomes.ConditionalDamageMultiplier(enemy, Vector3.zero), 4);
            enemy.currentHealth = 81f;
            enemy.EnemyDataSO.EnemyType = DamageableType.Normal;
            // At 81, health is above 0.8, giving 1.5. The enemy is no longer elite, and a distance
            // of exactly 3.5 gets no nearby bonus.
            Equal(1.5f, TeamTomes.ConditionalDamageMultiplier(enemy, V(-0.5f, 0f, 0f)), 4);

            TeamTomes.ProjectileBonus = 25f;
            // A bonus of 25 gives bows the maximum number of extra projectiles; Slash gets none.
            Equal(TeamTomes.MaxExtraProjectiles, TeamTomes.RollExtraProjectiles(AttackStyle.Bow));
            Equal(0, TeamTomes.RollExtraProjectiles(AttackStyle.Slash));

            // Burn and poison deal the blow's damage per second; other weapon kinds apply nothing.
            TeamTomes.StatusChance[1] = 1f;
            TeamTomes.StatusValue[1] = 0.5f;
            TeamTomes.StatusDuration[1] = 2f;
            // Chance 1, value 0.5 and duration 2 on a 40-damage blow give 20 damage per second.
            // Half a second therefore takes 10, from 81 to 71.
            TeamTomes.TryApplyStatusEffects(enemy, W.Melee, 40f, null);
            TeamTomes.TryApplyStatusEffects(enemy, W.Shield, 40f, null);
            Engine.Step(0.5f);
            Equal(81f - 20f * 0.5f, enemy.currentHealth, 3);
        }
    }
}
