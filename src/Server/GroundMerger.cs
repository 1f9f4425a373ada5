using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mirror;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Gnomes.Server
{
    /// <summary>
    /// Sweeps pickable items on the ground and joins scattered, stackable stacks of the same item into one.
    /// The same sweep also deletes items that have stayed stuck for too long.
    /// </summary>
    internal static class GroundMerger
    {
        // Minimum time between two summary reports, and between two logged errors
        private const float ReportSeconds = 10f;
        private static bool _running;
        private static int _cursor;
        private static float _nextPassAt;
        private static int _pass;

        private static int _mergedThisPass;
        private static int _removedThisPass;
        private static double _msThisPass;
        private static float _nextErrorAt;

        // items merged away, grown or deleted in the current pass
        private static readonly HashSet<uint> Consumed = new HashSet<uint>();

        // reused candidate buffer: grid indices of items inside one item's search radius (filled from ItemGrid)
        private static readonly List<int> Near = new List<int>();
        private static readonly List<Vector3> Guards = new List<Vector3>();
        private static int _guardsFrame = -1;
        private const float SettleSeconds = 1.5f;
        private static readonly Stopwatch Clock = new Stopwatch();
        private static int _reportFrom = -1;
        private static int _reportMerged;
        private static int _reportRemoved;
        private static double _reportMs;
        private static float _nextReportAt;

        // --- stuck-item removal (see TickStuck) ---
        private static readonly Dictionary<uint, StuckInfo> Stuck = new Dictionary<uint, StuckInfo>();
        private static readonly List<uint> StuckPrune = new List<uint>();

        private struct StuckInfo
        {
            public float Since; // when the item was first seen in the state
            public int Pass;    // last pass that saw it (anything absent at the end of a pass has left)
        }

        public static void Reset()
        {
            _running = false;
            _cursor = 0;
            _nextPassAt = 0f;
            _pass = 0;
            Consumed.Clear();
            Stuck.Clear();
            Guards.Clear();
            _guardsFrame = -1;
            _reportFrom = -1;
            _reportMerged = 0;
            _reportRemoved = 0;
            _reportMs = 0;
            _mergedThisPass = 0;
            _removedThisPass = 0;
            _msThisPass = 0;
        }

        public static void Tick()
        {
            if (!NetworkServer.active) return;
            try
            {
                TickInternal();
            }
            catch (Exception ex)
            {
                // Unscaled time keeps this throttle working whatever the time scale. `_running`
                // stays set, so the pass resumes from the cursor on the next frame.
                if (Time.unscaledTime < _nextErrorAt) return;
                _nextErrorAt = Time.unscaledTime + ReportSeconds;
                Plugin.Log.LogError("Gnomes: erro ao juntar pilhas no chão (a passagem segue no próximo frame): " + ex);
            }
        }

        /// <summary>
        /// Runs only when at least one job is enabled. If both are off, an open pass is closed and
        /// pending totals are flushed at once, so nothing is left waiting for the report interval.
        /// </summary>
        private static void TickInternal()
        {
            bool merge = PerformanceConfig.MergeEnabled;
            // stuck removal runs (and pauses) independently of merging
            bool clean = PerformanceConfig.StuckSeconds > 0f;

            if (!merge && !clean)
            {
                if (_running) EndPass();
                Report(force: true);
                return;
            }

            float now = Time.time;
            if (!_running)
            {
                if (now < _nextPassAt)
                {
                    Report(force: false);
                    return;
                }

                StartPass();
            }

            Step(merge, clean);
            Report(force: false);
        }

        private static void StartPass()
        {
            _running = true;
            _cursor = 0;
            _pass++;
            Consumed.Clear();
            _mergedThisPass = 0;
            _removedThisPass = 0;
            _msThisPass = 0;

            // Only the first pass of a report window records the starting item count. `Report`
            // sets it back to -1.
            if (_reportFrom < 0) _reportFrom = CountItems();
        }

        private static int CountItems()
        {
            var items = ItemScanner.Items;
            int count = 0;
            for (int i = 0; i < items.Length; i++) if (items[i] != null) count++;
            return count;
        }

        private static void EndPass()
        {
            _running = false;
            _nextPassAt = Time.time + PerformanceConfig.Interval;
            _reportMerged += _mergedThisPass;
            _reportRemoved += _removedThisPass;
            _reportMs += _msThisPass;

            // stuck information of items that did not show up this pass has gone with them
            if (Stuck.Count > 0)
            {
                StuckPrune.Clear();
                foreach (var kv in Stuck) if (kv.Value.Pass != _pass) StuckPrune.Add(kv.Key);
                for (int i = 0; i < StuckPrune.Count; i++) Stuck.Remove(StuckPrune[i]);
            }
        }

        private static void Step(bool merge, bool clean)
        {
            var items = ItemScanner.Items;
            if (items.Length == 0)
            {
                EndPass();
                return;
            }

            RefreshGuards();

            float budget = PerformanceConfig.BudgetMs;
            float radius = PerformanceConfig.Radius;
            float stuckSeconds = PerformanceConfig.StuckSeconds;

            Clock.Restart();
            int sinceCheck = 0;
            while (_cursor < items.Length)
            {
                // The cursor advances before the item is handled. An item that throws is therefore
                // passed over on the next frame instead of failing every frame.
                PickableItem item = items[_cursor++];
                if (item != null)
                {
                    if (clean) TickStuck(item, stuckSeconds);
                    if (merge && !IsConsumed(item)) TryMergeAround(item, radius);
                }

                // The clock is read only every 16 items, so one call can run past the budget by up
                // to 15 items.
                if (++sinceCheck >= 16)
                {
                    sinceCheck = 0;
                    if (Clock.Elapsed.TotalMilliseconds >= budget) break;
                }
            }

            Clock.Stop();
            _msThisPass += Clock.Elapsed.TotalMilliseconds;

            // Items can change length between frames. The pass ends when the cursor reaches the
            // current length.
            if (_cursor >= items.Length) EndPass();
        }

        private static void TryMergeAround(PickableItem keeper, float radius)
        {
            if (!TryMergeable(keeper, out int maxStack)) return;

            int have = keeper.GetItemCount();
            if (have <= 0 || have >= maxStack) return;
            if (IsGuarded(keeper.transform.position)) return; // anything near a player or a gnome stays where it is

            // candidates come from the grid snapshot
            ItemGrid.Query(keeper.transform.position, radius, Near);
            // A single hit is taken to be the keeper itself, so a partner needs at least two hits.
            if (Near.Count < 2) return;

            PickableItem[] pool = ItemGrid.Items;
            string id = keeper.SyncItemID;
            int space = maxStack - have;
            bool changed = false;

            for (int p = 0; p < Near.Count; p++)
            {
                if (space <= 0) break;

                int idx = Near[p];
                // The unsigned compare rejects negative and too-large indices in one test.
                PickableItem other = (uint) idx < (uint) pool.Length ? pool[idx] : null;
                if (other == null || other == keeper) continue;
                if (other.SyncItemID != id) continue;

                int count = other.GetItemCount();
                // Only whole stacks that fit are joined, so the keeper never exceeds maxStack.
                // With maxStack 10 and have 7, space is 3: a stack of 4 is skipped and a stack of
                // 2 joins, leaving 1.
                if (count <= 0 || count > space) continue;
                if (IsConsumed(other)) continue; // already joined into another pile this pass
                if (!TryMergeable(other, out _)) continue;
                if (IsGuarded(other.transform.position)) continue;
                if (!keeper.CanMerge(other)) continue;

                // The keeper's count is read fresh rather than from `have`, because earlier joins
                // in this loop already raised it.
                keeper.NetworksyncCount = keeper.GetItemCount() + count;
                other.NetworksyncCount = 0;

                keeper.Merge(other);

                Consumed.Add(other.netId);
                space -= count;
                _mergedThisPass++;
                changed = true;
            }

            // A keeper that grew is marked, so later in the pass it is neither a partner nor a
            // keeper again.
            if (changed) Consumed.Add(keeper.netId);
        }

        // Stackable item lying free on the ground, spawned and settled.
        // All group merging on the ground goes through this gate.
        private static bool TryMergeable(PickableItem item, out int maxStack)
        {
            maxStack = 0;
            if (item == null || !item.isActiveAndEnabled || item.netId == 0) return false;
            if (item is PickableUpgrade || item is ScrapPickableItem) return false;

            if (item is PickableBomb bomb && (bomb.hasBeenThrown || bomb.isStuck)) return false;
            if (item is PickableLamp lamp && lamp.isStuck) return false;

            // A parent means the item is held, not lying there
            if (item.transform.parent != null) return false;

            if (item.SyncPlayerID != 0) return false;
            if (item.isMerging) return false;
            if (item.transform.position.y < -100f) return false;

            if (ItemScanner.Reserved.Contains(item.netId) || ItemScanner.IsTakenNow(item.netId)) return false;

            // When the item has no data asset attached, it is looked up by its ID.
            var so = item.ItemDataSO != null ? item.ItemDataSO : Gnomes.World.ItemInfo.Get(item.SyncItemID);
            if (so == null || !so.isStackable) return false;

            maxStack = so.maxStackSize;
            // A max stack of 1 or less leaves nothing to join.
            if (maxStack <= 1) return false;
            if (!IsSettled(item)) return false;
            // Recently seen items are left alone until they are SettleSeconds old.
            return ItemScanner.AgeOf(item.netId) >= SettleSeconds;
        }

        private static bool IsConsumed(PickableItem item) => Consumed.Contains(item.netId);

        // Items still moving (thrown, knocked away) are skipped until they have slowed down.
        private static bool IsSettled(PickableItem item)
        {
            if (!item.NetworkgravityEnabled) return true;
            if (!item.TryGetComponent<Rigidbody>(out var rigidbody)) return true;
            // 0.09 is 0.3 squared, so a moving body counts as settled below a speed of 0.3.
            // Kinematic or sleeping bodies always count as settled.
            if (!rigidbody.isKinematic && !rigidbody.IsSleeping()) return rigidbody.linearVelocity.sqrMagnitude < 0.09f;
            return true;
        }

        // Player positions plus the gnome positions the scanner knows, gathered once per frame.
        private static void RefreshGuards()
        {
            // Step runs once per frame, and both jobs share this list.
            if (_guardsFrame == Time.frameCount) return;
            _guardsFrame = Time.frameCount;

            Guards.Clear();
            var players = FirstPersonController.LocalPlayers;
            for (int i = 0; i < players.Count; i++)
            {
                var fpc = players[i];
                if (fpc != null) Guards.Add(fpc.transform.position);
            }

            var gnomes = ItemScanner.GnomePositions;
            for (int i = 0; i < gnomes.Count; i++) Guards.Add(gnomes[i]);
        }

        // Items closer than PlayerSafe to a player or a gnome are never touched.
        private static bool IsGuarded(Vector3 pos)
        {
            float safe = PerformanceConfig.PlayerSafe;
            // A PlayerSafe of zero or less turns the guard off entirely.
            if (safe <= 0f) return false;

            // Squared distances avoid a square root. A PlayerSafe of 4 gives r2 = 16.
            float r2 = safe * safe;
            for (int i = 0; i < Guards.Count; i++)
                if ((Guards[i] - pos).sqrMagnitude < r2) return true;
            return false;
        }

        // ----- stuck-item removal -----

        /// <summary>
        /// Deletes items that <see cref="ItemScanner.IsStuck"/> has reported for at least
        /// <see cref="PerformanceConfig.StuckSeconds"/>, unless they are held, merging, reserved, being taken
        /// or close to a player or a gnome. Upgrades are skipped.
        /// </summary>
        private static void TickStuck(PickableItem item, float stuckSeconds)
        {
            uint netId = item.netId;
            if (netId == 0) return;
            if (item is PickableUpgrade) return;

            if (!ItemScanner.IsStuck(item, out var why))
            {
                // Leaving the stuck state drops the entry, so a later stuck spell starts its timer
                // again.
                if (Stuck.Count > 0) Stuck.Remove(netId);
                return;
            }

            float now = Time.time;
            if (!Stuck.TryGetValue(netId, out var info))
            {
                // The first sighting only starts the timer. With StuckSeconds 60 and a first
                // sighting at t = 100, deletion comes at the first later sighting at t >= 160 that
                // passes the checks below.
                Stuck[netId] = new StuckInfo { Since = now, Pass = _pass };
                return;
            }

            // The pass is stamped before the guard checks, so a guarded stuck item keeps its entry
            // and its start time.
            info.Pass = _pass;
            Stuck[netId] = info;

            if (now - info.Since < stuckSeconds) return;

            Vector3 pos = item.transform.position;

            // Held, merging, reserved or being taken -> leave it alone
            if (item.SyncPlayerID != 0 || item.isMerging || ItemScanner.Reserved.Contains(netId) || ItemScanner.IsTakenNow(netId))
                return;
            // Around players the distance is at least 6, even when PlayerSafe is smaller or zero.
            if (IsGuarded(pos) || ItemScanner.IsNearPlayer(pos, Mathf.Max(PerformanceConfig.PlayerSafe, 6f)))
                return;

            int count = Mathf.Max(1, item.GetItemCount());
            Stuck.Remove(netId);
            // Marking the item consumed stops the merge step for this same item, and any keeper,
            // from using the destroyed object.
            Consumed.Add(netId);
            _removedThisPass++;

            Plugin.Log.LogInfo("Gnomes: apagou " + count + "x " + item.SyncItemID +
                               " preso há " + ((now - info.Since) / 60f).ToString("0.0") + " min " +
                               "(" + why + ") em (" + pos.x.ToString("0.0") + ", " + pos.y.ToString("0.0") + ", " + pos.z.ToString("0.0") + ").");

            // Errors here are swallowed so that the destroy below still happens.
            try { item.CleanupMergingItems(); } catch { }
            item.ReturnParticleToPool();
            NetworkServer.Destroy(item.gameObject);
        }

        private static void Report(bool force)
        {
            // With nothing to report, the interval is not restarted.
            if (_reportMerged == 0 && _reportRemoved == 0) return;

            float now = Time.time;
            if (!force && now < _nextReportAt) return;
            _nextReportAt = now + ReportSeconds;

            if (Plugin.VerboseLog)
            {
                int had = _reportFrom;
                int itemsNow = CountItems();
                string removedText = _reportRemoved > 0 ? ", apagou " + _reportRemoved + " presos" : "";
                Plugin.Log.LogInfo("Gnomes: juntou " + _reportMerged + " pilhas" + removedText + " (" + Mathf.Max(0, had) + " → " + itemsNow + " itens no chão, " + _reportMs.ToString("0") + " ms)");
            }

            // The totals are cleared even when verbose logging is off, so they never build up.
            _reportFrom = -1;
            _reportMerged = 0;
            _reportRemoved = 0;
            _reportMs = 0;
        }
    }
}
