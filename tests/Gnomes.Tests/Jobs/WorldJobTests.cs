/*
 * Drives the running game with scripted Run commands (frames, seconds, player and look placement,
 * key presses, clicks, item, enemy and wave spawns) and then checks what is on screen or in the
 * scene. Each test first summons gnomes or hands out hats, then moves time on until the visible
 * result appears. Until, with a time limit, waits for effects that build over time. Shows, Exists,
 * Named and Engine.Screen read the scene only after the commands, so each assertion must come
 * after the Run that produces its state.
 */
using System.Linq;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Jobs
{
    /// <summary>What the player sees and meets around the gnomes: the dialog, the HUD, the fairy's quest, the world patches, the effects.</summary>
    public class WorldJobTests : JobTest
    {
        [Fact] // job 16
        public void TalkingToAGnomeShowsItsStatusAndTheEvolutionCard()
        {
            Summon(GnomeKind.Collector);
            GnomeWorker collector = Gnome(GnomeKind.Collector);
            Vector3 at = collector.transform.position;
            // Thirty frames let the summoned gnome settle. The player then stands 2 m across and 3
            // m along from the collector and looks 0.4 m above its feet, so the E press lands on
            // it.
            Run("frames 30", "player " + At(at + new Vector3(2f, 0f, 3f)), "look " + At(at + Vector3.up * 0.4f), "key E", "frames 5");
            True(Shows("Tarsda"));
            // The health line must read full over full, with no decimals, so a freshly summoned
            // gnome is expected at maximum health.
            True(Shows($"{collector.Vitals.MaxHp:0} / {collector.Vitals.MaxHp:0}"));
            True(Shows("Cajado 4"));
            True(Shows("0/1 poção de vida"));
            // Clicking "?" opens the evolution card, and five frames let it draw before the check.
            Run("click ?", "frames 5");
            True(Shows("Evolução"));
        }

        [Fact] // job 17
        public void TheHudShowsNoticesTheCandyCounterAndAFarGnomesCard()
        {
            Summon(GnomeKind.Collector);
            // Three stones dropped near (28,0,8) are watched for two seconds. The player then
            // turns toward (0,1,-7), so the gnome's card must show from afar, with its distance.
            Run("item STONE 3 28 0 8", "player 30 0 12", "look 28 0 8", "seconds 2", "look 0 1 -7", "seconds 1");
            True(Shows("A fada invocou Tarsda!"));
            // The candy counter is matched as a UILabel whose text equals the team's current candy
            // count, whatever that count is.
            Contains(Engine.Screen, s => s.Kind == "UILabel" && s.Text == Team.Candies.ToString());
            True(Shows("Tarsda"));
            // Any label ending in " m" is taken as the far card's distance readout.
            Contains(Engine.Screen, s => s.Text != null && s.Text.EndsWith(" m"));
        }

        [Fact] // job 18
        public void TheFairyAsksForAHatInHand()
        {
            Hats(GnomeKind.Collector);
            // The player stands at (1,0,-3) facing (1,1.5,-10), and ten frames let the fairy's
            // prompt appear.
            Run("player 1 0 -3", "look 1 1.5 -10", "frames 10");
            True(Shows("Você achou um chapéu! Me entregue que eu invoco o gnomo."));
        }

        [Fact] // job 24
        public void TheGateDoorOpensForAGnomeAndInputReturnsAfterTheCraftMenu()
        {
            Summon(GnomeKind.Collector);
            // The stones lie at x 41. After the player has seen them, the player walks back to
            // (25,0,8). The next checks wait for the wall door to open and for all three stones to
            // reach the stash.
            Run("item STONE 3 41 0 0", "player 38 0 4", "look 41 0 0", "seconds 2", "player 25 0 8");
            WallDoorTrigger door = S.Level.Manager.Wall.Stats.WallDoorTriggers[0];
            True(Until(() => door.isOpen, 20f));
            True(Until(() => Director.Stash.Inventory.CountOf("STONE") == 3, 60f));
            // E and the two C presses go through the craft menu. Afterwards gameplay input must be
            // active again and the cursor hidden.
            Run("player 1 0 -5", "look 1 2 -10", "key E", "key C", "key C");
            Equal(InputManager.InputState.Gameplay, InputManager.Instance.CurrentInputState);
            False(Cursor.visible);
        }

        /// <summary>The active objects under an effect's root.</summary>
        private static int Parts(string root) => Named<Transform>(root)?.GetComponentsInChildren<Transform>().Length ?? 0;

        [Fact] // job 25
        public void TheEffectsBuildTheirObjectsWithoutErrors()
        {
            Summon(GnomeKind.Collector, GnomeKind.Seller);
            // The child count is taken before the wave, so a larger count afterwards shows that
            // the wave built new effect objects.
            int sparks = Parts("Gnomes_LevelFx");
            Run("wave", "frames 5");
            True(Parts("Gnomes_LevelFx") > sparks);
            // The fairy's first shield on the King.
            True(Until(() => Exists("Gnomes_KingShield"), 10f));
            // Three seconds on, a goblin at (10,0,-7) and the gate going down must bring the horn
            // within 3 s and the combat effects within 10 s.
            Run("seconds 3", "enemy GOBLIN 10 0 -7", "gate down");
            True(Until(() => Exists("Gnomes_Horn"), 3f));
            True(Until(() => Exists("Gnomes_CombatFx"), 10f));
            True(Exists("Gnomes_FairyGarden") && Exists("Gnomes_MossCarpet"));
            // Building all these objects must leave no warning or error line in the log.
            DoesNotContain("[Warning", Log.ToString());
            DoesNotContain("[Error", Log.ToString());
        }
    }
}
