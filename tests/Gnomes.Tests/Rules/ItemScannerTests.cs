/*
 * Tests ItemScanner, which sorts spawned pickables into Ready, Waiting, Blocked or Invalid for a
 * gnome, gives the reason through Explain, and keeps a growing retry delay for items no gnome
 * could reach. The constructor starts a host, clears the gnome positions, catalogues an Uncommon
 * IRON and lays a 100 m floor whose top is at y 0. Items are discovered only by a Tick, run
 * through Scan, from the positions in GnomePositions, so each test adds a gnome before scanning.
 * Check's second argument is the highest rarity allowed: the Uncommon IRON passes at 4 and fails
 * at 0.
 */
using Gnomes.Server;
using Mirror;
using UnityEngine;
using Xunit;
using static Xunit.Assert;
using static Gnomes.Server.ItemScanner;

namespace Gnomes.Tests.Rules
{
    /// <summary>Which items on the ground a gnome may go for (ItemScanner.Check) and the unreachable backoff.</summary>
    public class ItemScannerTests : RulesTest
    {
        /// <summary>
        /// Short aliases for the four Availability answers.
        /// </summary>
        private const Availability Ready = Availability.Ready, Waiting = Availability.Waiting, Blocked = Availability.Blocked, Invalid = Availability.Invalid;
        private readonly ItemDataSO _iron;

        public ItemScannerTests()
        {
            StartHost();
            GnomePositions.Clear();
            _iron = Item<ItemDataSO>("IRON", Rarity.Uncommon);
            Catalogue(_iron);
            var floor = New<BoxCollider>();
            floor.size = V(100f, 1f, 100f);
            floor.transform.position = V(0f, -0.5f, 0f);
        }

        private static T Drop<T>(ItemDataSO data, Vector3 at) where T : PickableItem
        {
            var go = new GameObject(data.itemID);
            go.transform.position = at;
            go.AddComponent<NetworkIdentity>();
            var item = go.AddComponent<T>();
            item.ItemDataSO = data;
            // Sets both the data and the synced id, and spawning gives the item the netId that
            // reservations use.
            item.SyncItemID = data.itemID;
            NetworkServer.Spawn(go);
            return item;
        }

        /// <summary>Runs the scan (half a second on from the last), then lets <paramref name="after"/> seconds pass.</summary>
        private static void Scan(float after)
        {
            Engine.Step(0.5f);
            Tick(false);
            Engine.Step(after);
        }

        [Fact]
        public void AnItemIsReadyOnceSeenDiscoveredSettledAndSafeFromPlayers()
        {
            var item = Drop<PickableItem>(_iron, V(2f, 0f, 0f));
            // The item is Invalid before any scan, and still Invalid after a scan with no gnome,
            // because nobody has seen it.
            Equal(Invalid, Check(item, 4, false));
            Scan(0f);
            Equal(Invalid, Check(item, 4, false));
            Equal(Reason.Unseen, Explain(item, 4, false));

            // A gnome in sight discovers it.
            GnomePositions.Add(V(0f, 0f, 0f));
            Scan(0f);
            Equal(Ready, Check(item, 4, false));
            Equal(Invalid, Check(item, 0, false));
            Equal(Reason.Rarity, Explain(item, 0, false));

            // Claimed by another collector.
            Reserved.Add(item.netId);
            // A netId reserved by another collector is Blocked, unless the third argument lets it
            // through.
            Equal(Blocked, Check(item, 4, false));
            Equal(Ready, Check(item, 4, true));
            Reserved.Clear();

            // A new item waits until 0.2 s old; one near a player until it has been known for a moment.
            var near = Drop<PickableItem>(_iron, V(20f, 0f, 0f));
            // The player stands 1 m from the new item and a gnome 2 m from it. The check comes 0.1
            // s after the scan.
            Player(V(21f, 0f, 0f));
            GnomePositions.Add(V(18f, 0f, 0f));
            Scan(0.1f);
            Equal(Waiting, Check(near, 4, false));
            Equal(Reason.Settling, Explain(near, 4, false));
            // At 0.3 s the item is old enough but still waits because of the player. At 1.6 s it
            // is Ready.
            Engine.Step(0.2f);
            Equal(Waiting, Check(near, 4, false));
            Equal(Reason.NearPlayer, Explain(near, 4, false));
            Engine.Step(1.3f);
            Equal(Ready, Check(near, 4, false));
        }

        [Fact]
        public void HeldMergingSpecialAndOutOfReachItemsAreNotTaken()
        {
            GnomePositions.Add(Vector3.zero);
            var upgrade = Drop<PickableUpgrade>(_iron, V(1f, 0f, 0f));
            var thrown = Drop<PickableBomb>(_iron, V(-1f, 0f, 0f));
            thrown.hasBeenThrown = true;
            var held = Drop<PickableItem>(_iron, V(0f, 0f, 1f));
            held.SyncPlayerID = 3;
            var merging = Drop<PickableItem>(_iron, V(0f, 0f, -1f));
            merging.isMerging = true;
            var floating = Drop<PickableItem>(_iron, V(1f, 4f, 1f));
            var scrap = Item("BARREL");
            scrap.isScrapItem = true;
            scrap.itemProduced = Item("GEM", Rarity.Epic);
            var barrel = Drop<ScrapPickableItem>(scrap, V(-1f, 0f, -1f));
            var taken = Drop<PickableItem>(_iron, V(1f, 0f, -1f));
            Scan(1f);
            // An upgrade, a thrown bomb, an item held through SyncPlayerID and a merging item are
            // never valid.
            foreach (PickableItem never in new[] { upgrade, thrown, held, merging }) Equal(Invalid, Check(never, 4, false));
            // The barrel is judged by its Epic GEM, so a limit of 2 refuses it and 3 accepts it.
            Equal(Invalid, Check(barrel, 2, false));
            Equal(Ready, Check(barrel, 3, false));
            // An item 4 m above the floor is Blocked as floating and reported stuck, unless the
            // gnome is nearby.
            Equal(Blocked, Check(floating, 4, false));
            Equal(Reason.Floating, Explain(floating, 4, false));
            True(IsStuck(floating, out _));
            Equal(Ready, Check(floating, 4, false, nearby: true));

            // Once taken from the world, the item is Invalid.
            True(TakeFromWorld(taken, out _, out _));
            Equal(Invalid, Check(taken, 4, false));
            barrel.scrapItemBonus = 2;
            scrap.countRange = new Vector2Int(3, 3);
            // Count 3 from the fixed range plus the barrel's bonus of 2 gives 5 GEM.
            True(TakeFromWorld(barrel, out string id, out int count));
            Equal(("GEM", 5), (id, count));
        }

        [Fact]
        public void UnreachableItemsBackOffLongerEachTimeUntilTheyMove()
        {
            GnomePositions.Add(Vector3.zero);
            var item = Drop<PickableItem>(_iron, V(2f, 0f, 0f));
            Scan(1f);
            float first = Plugin.UnreachableRetrySeconds;
            // The first mark returns the base retry time, and the second doubles it. After six
            // more marks, the next one returns the maximum.
            Equal(first, MarkUnreachable(item));
            Equal(Blocked, Check(item, 4, false));
            Equal(Ready, Check(item, 4, false, ignoreBackoff: true));
            Equal(2 * first, MarkUnreachable(item));
            True(IsStuck(item, out string why));
            Contains("2 falhas", why);
            for (int i = 0; i < 6; i++) MarkUnreachable(item);
            Equal(Plugin.UnreachableRetryMaxSeconds, MarkUnreachable(item));
            // Once the maximum wait has passed, the item is Ready again.
            Engine.Step(Plugin.UnreachableRetryMaxSeconds + 1f);
            Equal(Ready, Check(item, 4, false));

            // A backoff holds only while the item stays put.
            MarkUnreachable(item);
            Equal(Blocked, Check(item, 4, false));
            // Moving the item 0.8 m ends the backoff and resets its failure count to 0.
            item.transform.position += V(0.8f, 0f, 0f);
            Equal(Ready, Check(item, 4, false));
            Equal(0, FailCount(item));

        }
    }
}
