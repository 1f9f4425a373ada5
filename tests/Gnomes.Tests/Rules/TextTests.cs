using Gnomes.Net;
using Gnomes.Server;
using Gnomes.UI;
using Xunit;

namespace Gnomes.Tests.Rules
{
    /// <summary>Texts a rule decides: cached texts follow their values and the language, counts take singular or plural.</summary>
    public class TextTests : RulesTest
    {
        [Fact]
        public void CachedTextsFollowTheirValuesAndTheLanguage()
        {
            var t = new GnomeTexts();
            Assert.Equal("Nv 5", t.Level(5));
            Assert.Equal("1 espaço", t.Slots(1));
            Assert.Equal("0 espaços", t.Slots(0));
            Assert.Equal("DPS 9,9", t.Dps(9.94f));
            Assert.Equal("DPS 10", t.Dps(9.96f));
            Assert.Equal("DPS 0", t.Dps(float.NaN));
            Assert.Equal("1 / 100", t.Hp(new GnomeStateMsg { Hp = 0.2f, MaxHp = 99.1f }));
            Assert.Equal("XP 3 / 40", t.Xp(new GnomeStateMsg { Level = 98, Xp = 3, XpNext = 40 }));
            Assert.Equal("XP MÁX", t.Xp(new GnomeStateMsg { Level = 99, Xp = 3, XpNext = 40 }));
            Assert.Equal("XP 3 / 40", t.Xp(new GnomeStateMsg { Level = 99, Xp = 3, XpNext = 40, Maxed = true }));
            Assert.Equal("não encontrei a Forja", GnomeNet.IdleText(IdleReason.SellerNoForge));
            Assert.Contains("nível 10", GnomeNet.IdleText(IdleReason.SellerForgeLevel, 10, 2));
            Assert.Contains("nível 20", GnomeNet.IdleText(IdleReason.SellerForgeLevel, 20, 2));
            Assert.Equal("as raridades marcadas estão acima do meu nível", GnomeNet.IdleText((IdleReason)255));
            Assert.Null(GnomeNet.IdleText(IdleReason.None));
            Assert.Equal("Falta 1 doce", TeamProgress.MissingCandiesText(1));
            Assert.Equal("3 baús", UpgradeConfig.ChestCapacityText(3));

            Catedral.Lang.Pt = false;
            Assert.Equal("Lvl 5", t.Level(5));
            Assert.Equal("1 slot", t.Slots(1));
            Assert.Equal("DPS 9.9", t.Dps(9.94f));
            Assert.Equal("XP MAX", t.Xp(new GnomeStateMsg { Level = 99, Xp = 3, XpNext = 40 }));
            Assert.Equal("I can't find the Forge", GnomeNet.IdleText(IdleReason.SellerNoForge));
            Assert.Equal("5 candies short", TeamProgress.MissingCandiesText(5));
            Assert.Equal("1 chest", UpgradeConfig.ChestCapacityText(1));
            Assert.Equal("1,16x", UpgradeConfig.ForgeMultText(1.16f, true));
            Assert.Equal("2.0x", UpgradeConfig.SpeedText(2f));
        }
    }
}
