/*
 * Runs the gnomes' fights end to end on a live level. Each test summons gnomes or sets the scene
 * through JobTest helpers and feeds Run text commands such as "seconds 8" or "enemy GOBLIN 40 0
 * 0". It then checks log text, the HUD drawn on Engine.Screen, and server state such as
 * GnomeVitals, the King and KingShield. Until polls a condition up to a limit, so slow outcomes
 * are not tied to an exact frame count.
 */
using System.Linq;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Jobs
{
    /// <summary>The gnomes in a fight: the gate's fall, their health and revives, the King's shield, the team's tomes.</summary>
    public class FightJobTests : JobTest
    {
        [Fact] // job 19
        public void WhenTheGateFallsTheGnomesBlowTheHornAndHuntTheMonsters()
        {
            Summon(GnomeKind.Collector);
            Run("seconds 8", "enemy GOBLIN 40 0 0", "enemy GOBLIN 40 0 -3", "gate down", "seconds 3");
            Contains("gnomos furiosos", Log.ToString());
            Contains("berrante de Tarsda", Log.ToString());
            // Both goblins must die within the limit, and the collector must have lost health, so
            // it is expected to have joined the fight and not only sounded the horn.
            True(Until(() => S.Level.Enemies.aliveEnemies.Count == 0, 20f));
            GnomeVitals vitals = Gnome(GnomeKind.Collector).Vitals;
            True(vitals.Hp < vitals.MaxHp);
        }

        [Fact] // job 20
        public void AKnockedOutGnomeIsRevivedByAPlayerHoldingInteract()
        {
            Summon(GnomeKind.Collector);
            GnomeWorker collector = Gnome(GnomeKind.Collector);
            Run("player 1 0 5", "enemy ARCHER 6 0 -14", "seconds 7", "kill all");
            True(collector.Vitals.Hp < collector.Vitals.MaxHp); // an archer's arched shots hurt gnomes
            Run($"damage {collector.Entity.NetId} 500", "seconds 1");
            True(collector.Vitals.IsKnockedOut);
            Contains("Tarsda caiu em", Log.ToString());
            Vector3 at = collector.transform.position;
            // The player stands 2 units off on x and z and aims just above the gnome's position,
            // so the NOCAUTE! notice checked next is on screen before E is held.
            Run("player " + At(at + new Vector3(2f, 0f, 2f)), "look " + At(at + Vector3.up * 0.3f));
            True(Shows("NOCAUTE!"));
            Run("hold E 6");
            False(collector.Vitals.IsKnockedOut);
        }

        [Fact] // job 21
        public void TheKingShieldAbsorbsBreaksWithABurstAndReturnsAtTheWaveEnd()
        {
            Run("seconds 6", "damage king 10", "frames 2");
            King king = S.Level.Manager.King;
            // The first 10 damage lands on the shield alone: the King keeps 2000 health and the
            // shield has 10 left.
            Equal((2000f, 10f), (king.currentHealth, KingShield.Hp));
            float Width(string box) => Engine.Screen.Last(s => s.Texture == box).Rect.width;
            // The final 2 makes Equal compare the fill-to-bar ratio to two decimals.
            Equal(0.5f, Width("GnomesKingShieldFill") / Width("GnomesKingShieldBar"), 2); // the HUD's shield bar, half full
            // The shield's remaining 10 absorbs part of the 30, and the other 20 reach the King:
            // 2000 - 20 = 1980.
            Run("enemy GOBLIN 15 0 -3", "enemy GOBLIN 40 0 0", "damage king 30", "frames 2");
            Equal(1980f, king.currentHealth);
            True(KingShield.Broken);
            // Exactly one of the two goblins must still be alive after the shield breaks.
            Single(S.Level.Enemies.aliveEnemies);
            Run("wave", "frames 2");
            // After the wave command the shield must be unbroken and back at its full MaxHp.
            Equal((false, KingShield.MaxHp), (KingShield.Broken, KingShield.Hp));
        }

        [Fact] // job 23
        public void GnomesGetHalfOfThePlayersTomeBonuses()
        {
            Summon(GnomeKind.Collector);
            GnomeVitals vitals = Gnome(GnomeKind.Collector).Vitals;
            float hp = vitals.MaxHp;
            Run("give TOME_HP 2", "give TOME_ATTACK 1", "seconds 2");
            // Two HP tomes give the gnome 1.4 times its health and one attack tome a 1.2
            // multiplier, so the gnomes get 20% per tome; the 3 compares to three decimals.
            Equal(hp * 1.4f, vitals.MaxHp, 3);
            Equal(1.2f, TeamTomes.AttackMultiplier, 3);
        }
    }
}
