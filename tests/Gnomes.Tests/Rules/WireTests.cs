/*
 * Tests the serializers that GnomeNet.RegisterSerializers installs into Mirror's Writer<T> and
 * Reader<T>. It round-trips every NetworkMessage struct in the plug-in's assembly by reflection,
 * then checks list caps, padding and dropping. It also checks how truncated or malformed input is
 * read and logged at a limited rate, and the hello handshake between a host server and its own
 * client.
 */
using System;
using System.Linq;
using System.Reflection;
using Gnomes.Net;
using Mirror;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Rules
{
    /// <summary>The messages' serializers (GnomeNet.RegisterSerializers) and the hello handshake.</summary>
    public class WireTests : RulesTest
    {
        /// <summary>
        /// Registered in each test's constructor, after RulesTest's resets have run.
        /// </summary>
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
            // Requiring zero remaining bytes catches a reader that consumes fewer bytes than the
            // writer produced.
            Equal(0, r.Remaining);
            return msg;
        }

        private static T RoundTrip<T>(T msg) => Read<T>(Write(msg));

        /// <summary>A distinct value per field (i = field index), so a shifted or narrowed field shows.</summary>
        private static object Sample(Type t, int i)
        {
            // Ints step by 37 per field so neighbouring fields never share a value. The string
            // carries a non-ASCII é. Arrays get three elements from consecutive field indexes.
            if (t.IsEnum) return Enum.GetValues(t).Cast<object>().Max();
            if (t == typeof(byte)) return (byte)(10 + i);
            if (t == typeof(bool)) return i % 2 == 0;
            if (t == typeof(ushort)) return (ushort)(1000 + i);
            if (t == typeof(int)) return 100000 + 37 * i;
            if (t == typeof(uint)) return 0x01020304u + (uint)i;
            if (t == typeof(float)) return i + 0.25f;
            if (t == typeof(string)) return "s" + i + "é";
            if (t == typeof(Vector3)) return V(i, -i, 0.5f * i);
            var array = Array.CreateInstance(t.GetElementType(), 3);
            for (int k = 0; k < 3; k++) array.SetValue(Sample(t.GetElementType(), i + k), k);
            return array;
        }

        [Fact]
        public void EveryMessageComesBackFieldForField()
        {
            var types = typeof(GnomeNet).Assembly.GetTypes().Where(t => t.IsValueType && typeof(NetworkMessage).IsAssignableFrom(t)).ToList();
            // The minimum of 20 keeps the test from passing on an empty or partial type scan.
            True(types.Count >= 20);
            // The message types are known only at run time, so the generic RoundTrip is found by
            // reflection and closed over each type.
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
                    // Non-array fields must come back equal.
                    if (!(sent is Array a))
                    {
                        True(Equals(sent, got), type.Name + "." + f.Name + ": sent " + sent + ", read " + got);
                        continue;
                    }
                    // Fixed-length lists come back padded with empty entries.
                    var b = (Array)got;
                    Type e = a.GetType().GetElementType();
                    // An array may come back longer than it was sent, but never shorter.
                    True(b.Length >= a.Length, type.Name + "." + f.Name);
                    for (int k = 0; k < b.Length; k++)
                        True(Equals(k < a.Length ? a.GetValue(k) : e.IsValueType ? Activator.CreateInstance(e) : null, b.GetValue(k)), type.Name + "." + f.Name);
                }
            }
        }

        [Fact]
        public void ListsAreCappedPaddedOrDroppedAsAWhole()
        {
            // Extra asks for 12 but the lists hold 8. The two given ids come first and the rest
            // are padded with the target's id 9. The padded positions and travels take TargetPos
            // and Travel.
            var attack = RoundTrip(new GnomeAttackMsg { TargetNetId = 9, TargetPos = Vector3.one, Travel = 2f, Extra = 12, ExtraNetIds = new uint[] { 1, 2 } });
            Equal(new uint[] { 1, 2, 9, 9, 9, 9, 9, 9 }, attack.ExtraNetIds);
            Equal(Vector3.one, attack.ExtraPos[7]);
            Equal(2f, attack.ExtraTravel[7]);
            // A message with no extras reads its id list back as null.
            Null(RoundTrip(new GnomeAttackMsg()).ExtraNetIds);

            int[] many = new int[70];
            string[] names = many.Select(i => "i").ToArray();
            // Slots has three entries but ItemIds has two, so the whole Slots list is dropped to
            // empty. The backpack's ids without counts are dropped the same way.
            Empty(RoundTrip(new StashManageMsg { Slots = new[] { 0, 1, 2 }, ItemIds = new[] { "a", "b" }, Counts = new[] { 1, 1, 1 } }).Slots);
            Empty(RoundTrip(new GnomeBackpackMsg { ItemIds = new[] { "a" } }).ItemIds);
            // 70 entries are capped to 64, and TomeChests is padded with false.
            var backpack = RoundTrip(new GnomeBackpackMsg { ItemIds = names, Counts = many, TomeChests = new[] { true } });
            Equal(64, backpack.ItemIds.Length);
            Equal(new[] { true, false }, backpack.TomeChests.Take(2));
            // Ten horn ids come back with 8 delays.
            Equal(8, RoundTrip(new GnomeHornMsg { NetIds = new uint[10] }).Delays.Length);
            // The 70 shop entries are capped to 64 as well, and FromBackpack is padded with false.
            var shop = RoundTrip(new ShopActionMsg { Slots = many, ItemIds = names, Counts = many, FromBackpack = new[] { false, true } });
            Equal(64, shop.Slots.Length);
            Equal(new[] { false, true, false }, shop.FromBackpack.Take(3));
            // Prices are padded to four entries with 0.
            Equal(new[] { 40, 50, 0, 0 }, RoundTrip(new WeaponShopMsg { Prices = new[] { 40, 50 } }).Prices);
            // OreSelected is padded to the number of ore ids, and the padding is true.
            Equal(new[] { false, true }, RoundTrip(new GnomeFilterStateMsg { OreIds = new[] { "A", "B" }, OreSelected = new[] { false } }).OreSelected);
            // An empty state message reads back SellTierCount zero bytes.
            Equal(new byte[GnomeNet.SellTierCount], RoundTrip(new GnomeStateMsg()).TrackTierCaps);

            // Only Heal and Restore carry the fairy and King points.
            var shield = new KingShieldMsg { Event = KingShieldEvent.Break, FairyPos = Vector3.one, KingPos = Vector3.up };
            byte[] brk = Write(shield);
            shield.Event = KingShieldEvent.Restore;
            // 24 bytes is two Vector3s of three 4-byte floats. Break omits them, so FairyPos reads
            // as zero.
            Equal(24, Write(shield).Length - brk.Length);
            Equal(Vector3.zero, Read<KingShieldMsg>(brk).FairyPos);
            Equal(Vector3.up, RoundTrip(shield).KingPos);
        }

        [Fact]
        public void AMessageOfAnotherLayoutReadsAsEmptyAndIsLoggedOncePerTenSeconds()
        {
            byte[] heal = Write(new GnomeHealMsg { NetId = 5, Amount = 3f });
            // Dropping the last byte makes a payload the reader cannot parse as this message.
            var cut = heal.Take(heal.Length - 1).ToArray();
            Equal(0u, Reader<GnomeHealMsg>.read(new NetworkReader(cut)).NetId);
            // Reading twice yields an empty message both times but only one log line. After 10.5
            // seconds a second line is allowed.
            Equal(0u, Reader<GnomeHealMsg>.read(new NetworkReader(cut)).NetId);
            Single(Lines("GnomeHealMsg com formato diferente"));
            Engine.Step(10.5f);
            Reader<GnomeHealMsg>.read(new NetworkReader(cut));
            Equal(2, Lines("com formato diferente").Length);

            // A negative list count reads as an empty stash, not a failure.
            var w = new NetworkWriter();
            // A stash message written by hand with NetId 4, then 10, then a count of -3. Read also
            // checks that every byte was consumed.
            w.WriteUInt(4);
            w.WriteVarInt(10);
            w.WriteVarInt(-3);
            var stash = Read<StashContentsMsg>(w.ToArray());
            Equal(4u, stash.NetId);
            Empty(stash.ItemIds);
        }

        [Fact]
        public void AnotherProtocolIsWarnedOncePerConnectionAndTheRightOneAccepted()
        {
            StartHost();
            // Handlers are registered on both sides so the local client's hellos reach the server
            // and notices come back.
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
                // Two hellos of another version, then two of the current one, each delivered by a
                // 0.1-second step. Both the warning and the join are expected once per connection.
                foreach (string version in new[] { "0.6.0|p27", "0.6.0|p27", GnomeNet.HelloVersion, GnomeNet.HelloVersion })
                {
                    NetworkClient.Send(new GnomeHelloMsg { Version = version });
                    Engine.Step(0.1f);
                }
                Single(Lines("usa outra versão do mod (v0.6.0, protocolo 27"));
                Contains("Um jogador tem outra versão do Gnomes (v0.6.0 p27", notice);
                Equal(1, joined);
                Single(Lines("conexão 0 tem o mod"));
            }
            finally
            {
                GnomeNet.OnNotice -= onNotice;
                GnomeNet.OnModdedClientJoined -= onJoin;
            }
        }

        /// <summary>
        /// Splits the captured log on newlines and keeps the lines containing part.
        /// </summary>
        private string[] Lines(string part) => Log.ToString().Split('\n').Where(l => l.Contains(part)).ToArray();
    }
}
