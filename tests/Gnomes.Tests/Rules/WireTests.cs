using System;
using System.Linq;
using System.Reflection;
using Gnomes.Net;
using Mirror;
using UnityEngine;
using Xunit;

namespace Gnomes.Tests.Rules
{
    /// <summary>The messages' serializers (GnomeNet.RegisterSerializers): what every peer and the host's own client read.</summary>
    public class WireTests : RulesTest
    {
        public WireTests() => GnomeNet.RegisterSerializers();

        private static byte[] Write<T>(T msg)
        {
            var w = new NetworkWriter();
            Writer<T>.write(w, msg);
            return w.ToArray();
        }

        private static T Read<T>(byte[] bytes)
        {
            var r = new NetworkReader(bytes);
            T msg = Reader<T>.read(r);
            Assert.Equal(0, r.Remaining);
            return msg;
        }

        private static T RoundTrip<T>(T msg) => Read<T>(Write(msg));

        /// <summary>A distinct value per field (i = field index), so a shifted or narrowed field shows.</summary>
        private static object Sample(Type t, int i)
        {
            if (t.IsEnum) return Enum.GetValues(t).Cast<object>().Max();
            if (t == typeof(byte)) return (byte)(10 + i);
            if (t == typeof(bool)) return i % 2 == 0;
            if (t == typeof(ushort)) return (ushort)(1000 + i);
            if (t == typeof(int)) return 100000 + 37 * i;
            if (t == typeof(uint)) return 0x01020304u + (uint)i;
            if (t == typeof(float)) return i + 0.25f;
            if (t == typeof(string)) return "s" + i + "é";
            if (t == typeof(Vector3)) return new Vector3(i, -i, 0.5f * i);
            var array = Array.CreateInstance(t.GetElementType(), 3);
            for (int k = 0; k < 3; k++) array.SetValue(Sample(t.GetElementType(), i + k), k);
            return array;
        }

        [Fact]
        public void EveryMessageComesBackFieldForField()
        {
            var types = typeof(GnomeNet).Assembly.GetTypes()
                .Where(t => t.IsValueType && typeof(NetworkMessage).IsAssignableFrom(t)).ToList();
            Assert.True(types.Count >= 20);
            var roundTrip = typeof(WireTests).GetMethod(nameof(RoundTrip), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (Type type in types)
            {
                object msg = Activator.CreateInstance(type);
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(msg, Sample(fields[i].FieldType, i));
                // The byte that counts the extra blows sizes their arrays on the wire.
                type.GetField("Extra")?.SetValue(msg, (byte)3);
                object back = roundTrip.MakeGenericMethod(type).Invoke(null, new[] { msg });
                foreach (FieldInfo f in fields)
                {
                    object sent = f.GetValue(msg), got = f.GetValue(back);
                    if (sent is Array a)
                    {
                        // Fixed-length lists come back padded with empty entries.
                        var b = (Array)got;
                        Type e = a.GetType().GetElementType();
                        Assert.True(b.Length >= a.Length, type.Name + "." + f.Name);
                        for (int k = 0; k < b.Length; k++)
                            Assert.True(Equals(k < a.Length ? a.GetValue(k) : e.IsValueType ? Activator.CreateInstance(e) : null, b.GetValue(k)),
                                type.Name + "." + f.Name + "[" + k + "]");
                    }
                    else Assert.True(Equals(sent, got), type.Name + "." + f.Name + ": sent " + sent + ", read " + got);
                }
            }
        }

        [Fact]
        public void ListsAreCappedPaddedOrDroppedAsAWhole()
        {
            var attack = RoundTrip(new GnomeAttackMsg
            {
                TargetNetId = 9, TargetPos = Vector3.one, Travel = 2f, Extra = 12,
                ExtraNetIds = new uint[] { 1, 2 }, ExtraPos = new[] { Vector3.up }, ExtraTravel = null
            });
            Assert.Equal(12, attack.Extra);
            Assert.Equal(8, attack.ExtraNetIds.Length);
            Assert.Equal(new uint[] { 1, 2, 9, 9, 9, 9, 9, 9 }, attack.ExtraNetIds);
            Assert.Equal(Vector3.up, attack.ExtraPos[0]);
            Assert.Equal(Vector3.one, attack.ExtraPos[1]);
            Assert.All(attack.ExtraTravel, t => Assert.Equal(2f, t));
            Assert.Null(RoundTrip(new GnomeAttackMsg { Extra = 0 }).ExtraNetIds);

            var manage = RoundTrip(new StashManageMsg
            {
                Action = StashAction.Discard, Slots = new[] { 0, 1, 2 }, ItemIds = new[] { "a", "b" }, Counts = new[] { 1, 1, 1 }
            });
            Assert.Equal(StashAction.Discard, manage.Action);
            Assert.Empty(manage.Slots);

            var backpack = RoundTrip(new GnomeBackpackMsg
            {
                ItemIds = Enumerable.Range(0, 70).Select(i => "i" + i).ToArray(), Counts = Enumerable.Range(0, 70).ToArray(),
                TomeChests = new[] { true }
            });
            Assert.Equal(64, backpack.ItemIds.Length);
            Assert.Equal(63, backpack.Counts[63]);
            Assert.True(backpack.TomeChests[0]);
            Assert.False(backpack.TomeChests[1]);
            Assert.All(backpack.Rarities, r => Assert.Equal(0, r));
            Assert.Empty(RoundTrip(new GnomeBackpackMsg { ItemIds = new[] { "a" } }).ItemIds);

            var horn = RoundTrip(new GnomeHornMsg { Seconds = 2f, NetIds = Enumerable.Range(1, 10).Select(i => (uint)i).ToArray() });
            Assert.Equal(8, horn.NetIds.Length);
            Assert.All(horn.Delays, d => Assert.Equal(0f, d));

            var shop = RoundTrip(new ShopActionMsg
            {
                Action = ShopAction.SellWeapons, Slots = new int[70], ItemIds = new string[70], Counts = new int[70],
                FromBackpack = new[] { false, true }
            });
            Assert.Equal(64, shop.Slots.Length);
            Assert.Equal(new[] { false, true, false }, shop.FromBackpack.Take(3));

            var offers = RoundTrip(new WeaponShopMsg { ItemIds = new[] { "BOW" }, Prices = new[] { 40, 50 } });
            Assert.Equal(new[] { "BOW", null, null, null }, offers.ItemIds);
            Assert.Equal(new[] { 40, 50, 0, 0 }, offers.Prices);

            var ores = RoundTrip(new GnomeFilterStateMsg { OreIds = new[] { "IRON", "GOLD" }, OreSelected = new[] { false } });
            Assert.Equal(new[] { false, true }, ores.OreSelected);

            var team = RoundTrip(new TeamStateMsg { WeaponCandies = new[] { 5 } });
            Assert.Equal(new[] { 5, 0, 0, 0, 0 }, team.WeaponCandies);
            Assert.Equal(new byte[5], team.UpgradeMaxLevels);
            Assert.Equal(new byte[GnomeNet.SellTierCount], RoundTrip(new GnomeStateMsg()).TrackTierCaps);

            // Only Heal and Restore carry the fairy and King points.
            var points = new KingShieldMsg { FairyPos = Vector3.one, KingPos = Vector3.up };
            points.Event = KingShieldEvent.Break;
            byte[] brk = Write(points);
            points.Event = KingShieldEvent.Restore;
            byte[] restore = Write(points);
            Assert.Equal(24, restore.Length - brk.Length);
            Assert.Equal(Vector3.zero, Read<KingShieldMsg>(brk).FairyPos);
            Assert.Equal(Vector3.up, Read<KingShieldMsg>(restore).KingPos);
        }

        [Fact]
        public void AMessageOfAnotherLayoutReadsAsEmptyAndIsLoggedOncePerTenSeconds()
        {
            byte[] heal = Write(new GnomeHealMsg { NetId = 5, Amount = 3f });
            var cut = heal.Take(heal.Length - 1).ToArray();
            Assert.Equal(0u, Reader<GnomeHealMsg>.read(new NetworkReader(cut)).NetId);
            Assert.Equal(0u, Reader<GnomeHealMsg>.read(new NetworkReader(cut)).NetId);
            Assert.Single(Lines("GnomeHealMsg com formato diferente"));
            Engine.Step(10.5f);
            Reader<GnomeHealMsg>.read(new NetworkReader(cut));
            Assert.Equal(2, Lines("com formato diferente").Length);

            // A negative list count reads as an empty stash, not a failure.
            var w = new NetworkWriter();
            w.WriteUInt(4);
            w.WriteVarInt(10);
            w.WriteVarInt(-3);
            var stash = Read<StashContentsMsg>(w.ToArray());
            Assert.Equal(4u, stash.NetId);
            Assert.Empty(stash.ItemIds);
        }

        [Fact]
        public void TheHelloDecidesWhoIsCompatible()
        {
            Assert.Equal(GnomeNet.Protocol, GnomeNet.ParseProtocol(GnomeNet.HelloVersion));
            Assert.Equal(28, GnomeNet.ParseProtocol("x|p3|p28"));
            Assert.Equal(0, GnomeNet.ParseProtocol("0.7.0"));
            Assert.Equal(0, GnomeNet.ParseProtocol("0.7.0|pX"));
            Assert.Equal(0, GnomeNet.ParseProtocol(null));
            Assert.Equal("0.6.1", GnomeNet.VersionText("0.6.1|p27"));
            Assert.Equal("?", GnomeNet.VersionText(""));
            var hello = RoundTrip(new GnomeHelloMsg { Version = GnomeNet.HelloVersion });
            Assert.Equal(GnomeNet.Protocol, GnomeNet.ParseProtocol(hello.Version));
        }

        [Fact]
        public void AnotherProtocolIsWarnedOncePerConnectionAndTheRightOneAccepted()
        {
            StartHost();
            GnomeNet.RegisterServerHandlers();
            GnomeNet.RegisterClientHandlers();
            string notice = null;
            int joined = 0;
            Action<GnomeNoticeMsg> onNotice = m => notice = m.Text;
            Action<NetworkConnectionToClient> onJoin = c => joined++;
            GnomeNet.OnNotice += onNotice;
            GnomeNet.OnModdedClientJoined += onJoin;
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    NetworkClient.Send(new GnomeHelloMsg { Version = "0.6.0|p27" });
                    Engine.Step(0.1f);
                }
                Assert.Single(Lines("usa outra versão do mod (v0.6.0, protocolo 27"));
                Assert.Contains("Um jogador tem outra versão do Gnomes (v0.6.0 p27", notice);
                for (int i = 0; i < 2; i++)
                {
                    NetworkClient.Send(new GnomeHelloMsg { Version = GnomeNet.HelloVersion });
                    Engine.Step(0.1f);
                }
                Assert.Equal(1, joined);
                Assert.Single(Lines("conexão 0 tem o mod"));
            }
            finally
            {
                GnomeNet.OnNotice -= onNotice;
                GnomeNet.OnModdedClientJoined -= onJoin;
            }
        }

        private string[] Lines(string part) => Log.ToString().Split('\n').Where(l => l.Contains(part)).ToArray();
    }
}
