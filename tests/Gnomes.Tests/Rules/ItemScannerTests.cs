using Gnomes.Server;
using Mirror;
using UnityEngine;
using Xunit;
using static Gnomes.Server.ItemScanner;

namespace Gnomes.Tests.Rules
{
    /// <summary>Which items on the ground a gnome may go for (ItemScanner.Check) and the unreachable backoff.</summary>
    public class ItemScannerTests : RulesTest
    {
        private readonly ItemDataSO _iron;

        public ItemScannerTests()
        {
            StartHost();
            GnomePositions.Clear();
            _iron = Item<ItemDataSO>("IRON", Rarity.Uncommon);
            Catalogue(_iron);
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(100f, 1f, 100f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
        }

        private static T Drop<T>(ItemDataSO data, Vector3 at) where T : PickableItem
        {
            var go = new GameObject(data.itemID);
            go.transform.position = at;
            go.AddComponent<NetworkIdentity>();
            var item = go.AddComponent<T>();
            item.ItemDataSO = data;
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
            var item = Drop<PickableItem>(_iron, new Vector3(2f, 0f, 0f));
            Assert.Equal(Availability.Invalid, Check(item, 4, false));
            Scan(0f);
            Assert.Equal(Availability.Invalid, Check(item, 4, false));
            Assert.Equal(Reason.Unseen, Explain(item, 4, false));

            // A gnome in sight discovers it.
            GnomePositions.Add(new Vector3(0f, 0f, 0f));
            Scan(0f);
            Assert.Equal(Availability.Ready, Check(item, 4, false));
            Assert.Equal(Availability.Invalid, Check(item, 0, false));
            Assert.Equal(Reason.Rarity, Explain(item, 0, false));

            // Claimed by another collector.
            Reserved.Add(item.netId);
            Assert.Equal(Availability.Blocked, Check(item, 4, false));
            Assert.Equal(Availability.Ready, Check(item, 4, true));
            Reserved.Clear();

            // A new item waits until 0.2 s old; one near a player until it has been known for a moment.
            var near = Drop<PickableItem>(_iron, new Vector3(20f, 0f, 0f));
            Player(new Vector3(21f, 0f, 0f));
            GnomePositions.Add(new Vector3(18f, 0f, 0f));
            Scan(0.1f);
            Assert.Equal(Availability.Waiting, Check(near, 4, false));
            Assert.Equal(Reason.Settling, Explain(near, 4, false));
            Engine.Step(0.2f);
            Assert.Equal(Availability.Waiting, Check(near, 4, false));
            Assert.Equal(Reason.NearPlayer, Explain(near, 4, false));
            Engine.Step(1.3f);
            Assert.Equal(Availability.Ready, Check(near, 4, false));
        }

        [Fact]
        public void HeldMergingSpecialAndOutOfReachItemsAreNotTaken()
        {
            GnomePositions.Add(Vector3.zero);
            var upgrade = Drop<PickableUpgrade>(_iron, new Vector3(1f, 0f, 0f));
            var thrown = Drop<PickableBomb>(_iron, new Vector3(-1f, 0f, 0f));
            thrown.hasBeenThrown = true;
            var held = Drop<PickableItem>(_iron, new Vector3(0f, 0f, 1f));
            held.SyncPlayerID = 3;
            var merging = Drop<PickableItem>(_iron, new Vector3(0f, 0f, -1f));
            merging.isMerging = true;
            var floating = Drop<PickableItem>(_iron, new Vector3(1f, 4f, 1f));
            var scrap = Item<ItemDataSO>("BARREL");
            scrap.isScrapItem = true;
            scrap.itemProduced = Item<ItemDataSO>("GEM", Rarity.Epic);
            var barrel = Drop<ScrapPickableItem>(scrap, new Vector3(-1f, 0f, -1f));
            var taken = Drop<PickableItem>(_iron, new Vector3(1f, 0f, -1f));
            Scan(1f);
            Assert.Equal(Availability.Invalid, Check(upgrade, 4, false));
            Assert.Equal(Availability.Invalid, Check(thrown, 4, false));
            Assert.Equal(Availability.Invalid, Check(held, 4, false));
            Assert.Equal(Availability.Invalid, Check(merging, 4, false));
            Assert.Equal(Availability.Invalid, Check(barrel, 2, false));
            Assert.Equal(Availability.Ready, Check(barrel, 3, false));
            Assert.Equal(Availability.Blocked, Check(floating, 4, false));
            Assert.Equal(Reason.Floating, Explain(floating, 4, false));
            Assert.True(IsStuck(floating, out _));
            Assert.Equal(Availability.Ready, Check(floating, 4, false, nearby: true));

            Assert.True(TakeFromWorld(taken, out string id, out int count));
            Assert.Equal(("IRON", 1), (id, count));
            Assert.Equal(Availability.Invalid, Check(taken, 4, false));
            Assert.False(TakeFromWorld(taken, out _, out _));
            barrel.scrapItemBonus = 2;
            scrap.countRange = new Vector2Int(3, 3);
            Assert.True(TakeFromWorld(barrel, out id, out count));
            Assert.Equal(("GEM", 5), (id, count));
        }

        [Fact]
        public void UnreachableItemsBackOffLongerEachTimeUntilTheyMove()
        {
            GnomePositions.Add(Vector3.zero);
            var item = Drop<PickableItem>(_iron, new Vector3(2f, 0f, 0f));
            Scan(1f);
            float first = Plugin.UnreachableRetrySeconds;
            Assert.Equal(first, MarkUnreachable(item));
            Assert.Equal(Availability.Blocked, Check(item, 4, false));
            Assert.Equal(Availability.Ready, Check(item, 4, false, ignoreBackoff: true));
            Assert.Equal(2 * first, MarkUnreachable(item));
            Assert.True(IsStuck(item, out string why));
            Assert.Contains("2 falhas", why);
            for (int i = 0; i < 6; i++) MarkUnreachable(item);
            Assert.Equal(Plugin.UnreachableRetryMaxSeconds, MarkUnreachable(item));
            Engine.Step(Plugin.UnreachableRetryMaxSeconds + 1f);
            Assert.Equal(Availability.Ready, Check(item, 4, false));

            // A backoff holds only while the item stays put.
            MarkUnreachable(item);
            Assert.Equal(Availability.Blocked, Check(item, 4, false));
            item.transform.position += new Vector3(0.8f, 0f, 0f);
            Assert.Equal(Availability.Ready, Check(item, 4, false));
            Assert.Equal(0, FailCount(item));

            // A deferral is no failure.
            MarkRetryLater(item, 5f);
            Assert.Equal(Availability.Blocked, Check(item, 4, false));
            Assert.Equal(0, FailCount(item));
        }
    }
}
