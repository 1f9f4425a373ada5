using Gnomes.Server;
using Mirror;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Rules
{
    /// <summary>The fairy's shield around the King (KingShield): first grant, absorb, break and burst, heals, return.</summary>
    public class KingShieldTests : RulesTest
    {
        private readonly King _king;

        public KingShieldTests()
        {
            StartHost();
            _king = New<King>();
            _king.currentMaxHealth = _king.currentHealth = 10000f;
            New<LevelManager>().King = _king;
            FairyLevel.Reset(true);
        }

        private static EnemyController Enemy(float x)
        {
            var go = new GameObject("Enemy");
            go.layer = LayerMask.NameToLayer("Enemy");
            go.transform.position = V(x, 0f, 0f);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<SphereCollider>().radius = 0.5f;
            var e = go.AddComponent<EnemyController>();
            e.EnemyDataSO = ScriptableObject.CreateInstance<EnemyDataSO>();
            e.EnemyDataSO.MaxHealth = e.maxHealth = e.currentHealth = 1000f;
            return e;
        }

        private static void After(float seconds)
        {
            Engine.Step(seconds);
            KingShield.Tick();
        }

        private static bool Hit(ref float damage) => KingShield.Absorb(ref damage);

        [Fact]
        public void TheShieldAbsorbsBreaksWithABurstAndComesBackAfterQuiet()
        {
            // Nothing to absorb before the first grant, which comes 5 s after the fairy can give it.
            float damage = 30f;
            False(Hit(ref damage));
            Equal(30f, damage);
            After(0.1f);
            After(4f);
            Equal(0f, KingShield.MaxHp);
            After(1f);
            Equal(100f, KingShield.Hp);
            Contains("deu o primeiro escudo do Rei cheio (100)", Log.ToString());

            True(Hit(ref damage));
            Equal((0f, 70f), (damage, KingShield.Hp));
            damage = 0f;
            False(Hit(ref damage));
            damage = 90f;
            False(Hit(ref damage));
            Equal(20f, damage);
            True(KingShield.Broken);

            // The burst on the next tick hits each living enemy within 8 m once.
            var near = Enemy(5f);
            var far = Enemy(12f);
            After(0.1f);
            Equal(1000f - 10f * _king.AttackPower.Value, near.currentHealth);
            Equal(1000f, far.currentHealth);
            Contains("absorver 100 de dano em 2 golpes; explosão de 500 em 1 monstro", Log.ToString());

            // Broken: the fairy's heal is sent every 4 s and lands 1.2 s later, never past the King's max.
            _king.currentHealth = 9800f;
            After(4f);
            Equal(9800f, _king.currentHealth);
            After(1.3f);
            Equal(10000f, _king.currentHealth);

            // A hit while broken restarts the 10 s wait.
            damage = 5f;
            False(Hit(ref damage));
            Equal(5f, damage);
            After(9.5f);
            True(KingShield.Broken);
            After(0.6f);
            False(KingShield.Broken);
            Equal(100f, KingShield.Hp);

            // The wave's end refills a used shield only.
            damage = 10f;
            Hit(ref damage);
            KingShield.OnWaveEnded();
            Equal(100f, KingShield.Hp);
            KingShield.OnWaveEnded();
            Single(System.Text.RegularExpressions.Regex.Matches(Log.ToString(), "no fim da wave"));

            // The shield follows the King's max health and the fairy's level.
            damage = 40f;
            Hit(ref damage);
            _king.currentMaxHealth = 20000f;
            After(0.1f);
            Equal((200f, 160f), (KingShield.MaxHp, KingShield.Hp));
            FairyLevel.Reset(false);
            After(0.1f);
            Equal((0f, 0f), (KingShield.MaxHp, KingShield.Hp));
            damage = 10f;
            False(Hit(ref damage));
            Equal(10f, damage);
        }
    }
}
