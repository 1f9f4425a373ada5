using Gnomes.Net;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    // Route verifier for pickable items, driven by the item route rules.
    internal sealed class CollectorRoutes : RouteVerifier<PickableItem>
    {
        public CollectorRoutes(Transform gnome, GnomeMover mover)
            : base(gnome, mover, new ItemRouteRules(gnome), NavConfig.Jobs, NavConfig.ItemCandidates, NavConfig.ItemVerifyAhead,
                NavConfig.NearFlood, NavConfig.FarJobs, NavConfig.FarStartCooldown, NavConfig.SearchBudget, NavConfig.PocketMemory, NavConfig.LookAheadMaxDistance)
        {
        }
    }

    /// <summary>
    /// Holds per-gnome state: the caller's filter during a scan and reach results cached per item
    /// netId.
    /// </summary>
    internal sealed class ItemRouteRules : RouteTargetRules<PickableItem>
    {
        // The candidate feet spot must hold a whole gnome capsule (radius 0.13,
        // bottom 0.3, headroom 0.8), and the arm keeps clear line to the item.
        private const float Radius = 0.13f;
        private const float Bottom = 0.3f;
        private const float Headroom = 0.8f;

        // Candidates within this distance are gathered before the farther ones.
        private const float NearFirstDistance = 16f;
        // How many alternative stands the reach picker may offer per item.
        private const int MaxReachAlternatives = 2;

        private readonly Transform _gnome;
        /// <summary>
        /// The predicate is built once, so each scanner call reuses one delegate instead of
        /// allocating a new one.
        /// </summary>
        private readonly System.Predicate<PickableItem> _filtered;
        /// <summary>
        /// Set only for the length of GetCandidates or GetBackedOffNear. FilteredCandidate reads it
        /// while the scanner runs.
        /// </summary>
        private System.Predicate<PickableItem> _outerFilter;

        public ItemRouteRules(Transform gnome)
        {
            _gnome = gnome;
            _filtered = FilteredCandidate;
        }

        public override PickableItem[] All => ItemScanner.Items;

        public override void GetCandidates(Vector3 from, int maxRarity, System.Collections.Generic.List<PickableItem> result,
            int max, System.Predicate<PickableItem> filter)
        {
            // The collector gate and the caller's filter are applied while the
            // scanner fills the list, not afterwards.
            _outerFilter = filter;
            // The finally clears the caller's filter even if the scanner throws, so a later scan
            // never runs with a stale filter.
            try
            {
                // Near items first.
                ItemScanner.GetCandidates(from, maxRarity, result, max, _filtered, NearFirstDistance);
                // Farther items fill the remaining slots.
                if (result.Count < max)
                    ItemScanner.GetCandidates(from, maxRarity, result, max, _filtered, float.PositiveInfinity);
            }
            finally
            {
                _outerFilter = null;
            }
        }

        private bool FilteredCandidate(PickableItem item)
        {
            // The caller's filter runs only for items the collector gate already allows.
            return GnomeFilters.CollectorAllows(item) && (_outerFilter == null || _outerFilter(item));
        }

        public override ItemScanner.Availability Check(PickableItem target, int maxRarity, bool mine)
        {
            // A null target skips the gate and goes straight to ItemScanner.Check.
            if (target != null && !GnomeFilters.CollectorAllows(target)) return ItemScanner.Availability.Invalid;
            return ItemScanner.Check(target, maxRarity, mine, false, false);
        }

        public override float ReadyIn(PickableItem target)
        {
            return ItemScanner.ReadyIn(target);
        }

        public override int FailCount(PickableItem target)
        {
            return ItemScanner.FailCount(target);
        }

        public override float MarkUnreachable(PickableItem target)
        {
            return ItemScanner.MarkUnreachable(target);
        }

        public override void MarkRetryLater(PickableItem target, float seconds)
        {
            ItemScanner.MarkRetryLater(target, seconds);
        }

        public override string Label(PickableItem target)
        {
            return target.SyncItemID;
        }

        // Flat distance from the feet within which a pickup can be taken.
        public override float TakeReach { get { return Mathf.Max(Bottom, Mathf.Min(2f, Plugin.CollectRadius) - 0.1f); } }

        // True when the item is within take reach, within the height limits and
        // in clear line from the feet.
        public override bool CanTakeFrom(Vector3 feet, PickableItem item)
        {
            if (item == null) return false;
            Vector3 target = item.transform.position;
            // TakeReach is max(0.3, min(2, CollectRadius) - 0.1). A CollectRadius of 1.5 gives
            // 1.4, 3 gives 1.9, and 0.2 is floored to 0.3.
            if (FlatDistance(feet, target) > TakeReach) return false;
            float rise = target.y - feet.y;
            // The item may sit up to RiseLimit(item, 2.3) above the feet and at most 1 below.
            if (rise > ItemScanner.RiseLimit(item, 2.3f) || rise < -1f) return false; // out of reach, above or below
            // The line runs from 0.7 above the feet to 0.25 above the item and must be clear in
            // both directions.
            return PhysicsUtil.IsClearBothWays(feet + Vector3.up * 0.7f, target + Vector3.up * 0.25f, _gnome);
        }

        // The height cap shared with `CanTakeFrom`'s `RiseLimit` gate.
        public override float TakeBelow(PickableItem item)
        {
            return ItemScanner.RiseLimit(item, 2.3f);
        }

        public override void GetBackedOffNear(Vector3 from, float radius, int maxRarity,
            System.Collections.Generic.List<PickableItem> result, int max, System.Predicate<PickableItem> filter)
        {
            _outerFilter = filter;
            try
            {
                ItemScanner.GetBackedOffNear(from, radius, maxRarity, result, max, _filtered);
            }
            finally
            {
                _outerFilter = null;
            }
        }

        public override void ClearUnreachable(PickableItem target)
        {
            ItemScanner.ClearUnreachable(target);
        }

        /// <summary>
        /// The alternative stand chosen per item netId. A missing entry means option 0, the default
        /// reach.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<uint, int> _reachOption =
            new System.Collections.Generic.Dictionary<uint, int>();
        // Standing surfaces found around an item and their open neighbour counts.
        private readonly System.Collections.Generic.List<Vector3> _altSpots = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Parallel to _altSpots, index for index.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _altOpen = new System.Collections.Generic.List<int>();

        // Switches the item to its next alternative stand, up to
        // MaxReachAlternatives per item; false when none is left.
        public override bool TryAlternativeReach(PickableItem item)
        {
            Vector3 stand;
            if (item == null || !ItemScanner.TryGetStand(item, out stand)) return false;
            int nth;
            _reachOption.TryGetValue(item.netId, out nth);
            Vector3 spot;
            // Only options 1 to MaxReachAlternatives exist. The spot found here only proves the
            // option exists, and TryGetReach measures it again.
            if (nth >= MaxReachAlternatives || !MeasureAlternative(item, stand, nth + 1, out spot)) return false;
            // Cleared wholesale once it exceeds 256 items.
            if (_reachOption.Count > 256) _reachOption.Clear();
            _reachOption[item.netId] = nth + 1;
            // Dropping the cached reach makes the next TryGetReach measure the new option.
            _reach.Remove(item.netId);
            return true;
        }

        // The nth standing surface around the item, ordered by most open
        // neighbours first; false when fewer than nth were found.
        private bool MeasureAlternative(PickableItem item, Vector3 stand, int nth, out Vector3 spot)
        {
            // Stays the stand whenever false is returned.
            spot = stand;
            Vector3 target = item.transform.position;
            // For example, a CollectRadius of 1.5 gives radius 1.4, so rings are tried at 0.6, 0.9
            // and 1.2. Any CollectRadius of 0.7 or less leaves only the 0.6 ring.
            float radius = Mathf.Max(0.6f, Mathf.Min(2f, Plugin.CollectRadius) - 0.1f);
            float rise = ItemScanner.RiseLimit(item, 2.3f);
            _altSpots.Clear();
            _altOpen.Clear();
            const float Step = 0.3f;
            // The 0.01 slack keeps a ring that lands on the radius despite float steps. The search
            // stops at four spots.
            for (float r = 0.6f; r <= radius + 0.01f && _altSpots.Count < 4; r += Step)
            {
                foreach (Vector2 dir in ReachDirs)
                {
                    Vector3 cand = target + new Vector3(dir.x, 0f, dir.y) * r;
                    Vector3 ground;
                    if (!ItemScanner.GroundUnder(new Vector3(cand.x, target.y + 0.6f, cand.z), rise + 0.6f, out ground)) continue;
                    float up = target.y - ground.y;
                    // Same height window as CanTakeFrom: up to the rise limit above and 1 below.
                    if (up > rise || up < -1f) continue;
                    // Skip spots on the stand's own surface.
                    if (Mathf.Abs(ground.y - stand.y) < 0.35f && FlatDistance(ground, stand) < Headroom) continue;
                    bool dup = false;
                    for (int i = 0; i < _altSpots.Count && !dup; i++)
                        dup = FlatDistance(_altSpots[i], ground) < 0.6f && Mathf.Abs(_altSpots[i].y - ground.y) < 0.5f;
                    if (dup) continue;
                    if (!PhysicsUtil.CapsuleFits(ground, Radius, Bottom, Headroom, _gnome)) continue;
                    if (!PhysicsUtil.IsClearBothWays(ground + Vector3.up * 0.7f, target + Vector3.up * 0.25f, _gnome)) continue;
                    _altSpots.Add(ground);
                    // The ring and ReachDirs order fixes discovery order, which the sort keeps
                    // among equal counts.
                    _altOpen.Add(OpenNeighbors(ground));
                    if (_altSpots.Count >= 4) break;
                }
            }
            // nth is 1-based. Asking for more spots than were found fails.
            if (_altSpots.Count < nth) return false;
            // Most open neighbours first. Stable insertion sort over at most four.
            for (int i = 1; i < _altSpots.Count; i++)
            {
                Vector3 spotI = _altSpots[i];
                int openI = _altOpen[i];
                int j = i - 1;
                // The strict < leaves ties in discovery order, nearer rings first.
                while (j >= 0 && _altOpen[j] < openI)
                {
                    _altSpots[j + 1] = _altSpots[j];
                    _altOpen[j + 1] = _altOpen[j];
                    j--;
                }
                _altSpots[j + 1] = spotI;
                _altOpen[j + 1] = openI;
            }
            spot = _altSpots[nth - 1];
            return true;
        }

        /// <summary>
        /// Counts 0 to 8 directions where ground 0.5 away lies within 0.5 in height and a line at
        /// 0.5 height stays unblocked for 0.85.
        /// </summary>
        private int OpenNeighbors(Vector3 ground)
        {
            int open = 0;
            Vector3 eye = ground + Vector3.up * 0.5f;
            for (int i = 0; i < ReachDirs.Length; i++)
            {
                Vector3 dir = new Vector3(ReachDirs[i].x, 0f, ReachDirs[i].y);
                Vector3 side = ground + dir * 0.5f;
                Vector3 sideGround;
                if (!ItemScanner.GroundUnder(new Vector3(side.x, ground.y + 0.6f, side.z), 1.2f, out sideGround)) continue;
                if (Mathf.Abs(sideGround.y - ground.y) > 0.5f) continue;
                if (PhysicsUtil.IsBlocked(eye, eye + dir * 0.85f, _gnome)) continue;
                open++;
            }
            return open;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            // The vectors are struct copies, so the caller's values keep their height.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // The eight ring directions searched around a point.
        private static readonly Vector2[] ReachDirs = new Vector2[]
        {
            new Vector2(1f, 0f), new Vector2(-1f, 0f), new Vector2(0f, 1f), new Vector2(0f, -1f),
            new Vector2(0.7071f, 0.7071f), new Vector2(-0.7071f, 0.7071f), new Vector2(0.7071f, -0.7071f), new Vector2(-0.7071f, -0.7071f)
        };

        // Per item, keyed by netId and revalidated against the stand's
        // measurement time and the item position.
        private struct ReachInfo
        {
            public Vector3 ItemPos;
            public float StandMeasuredAt;
            public Vector3 Reach;
            // 0 = the nearest surface that takes; 1+ = the next alternative.
            public int Option;
        }

        private readonly System.Collections.Generic.Dictionary<uint, ReachInfo> _reach =
            new System.Collections.Generic.Dictionary<uint, ReachInfo>();

        public override bool TryGetReach(PickableItem item, out Vector3 reach)
        {
            reach = default(Vector3);
            Vector3 stand; float standAt;
            if (item == null || !ItemScanner.TryGetStand(item, out stand, out standAt)) return false;
            Vector3 target = item.transform.position;
            int nth;
            _reachOption.TryGetValue(item.netId, out nth);
            ReachInfo hit;
            // The cached reach holds only while the stand measurement time is unchanged, the item
            // has moved less than 0.1 and the same option is selected.
            if (_reach.TryGetValue(item.netId, out hit) && hit.StandMeasuredAt == standAt
                && (hit.ItemPos - target).sqrMagnitude < 0.1f * 0.1f && hit.Option == nth)
            {
                reach = hit.Reach;
                return true;
            }
            // Cleared wholesale once it exceeds 256 items.
            if (_reach.Count > 256) _reach.Clear();
            // An alternative stand was selected for this item.
            if (nth > 0)
            {
                // If the chosen alternative can no longer be measured, the selection is dropped
                // and the default reach is used.
                if (MeasureAlternative(item, stand, nth, out reach))
                {
                    _reach[item.netId] = new ReachInfo { ItemPos = target, StandMeasuredAt = standAt, Reach = reach, Option = nth };
                    return true;
                }
                _reachOption.Remove(item.netId);
                nth = 0;
            }
            // The stand itself is used when the gnome capsule fits there.
            reach = stand;
            if (!PhysicsUtil.CapsuleFits(stand, Radius, Bottom, Headroom, _gnome))
            {
                // Otherwise search the rings around the stand for the first
                // fitting ground with a clear line to the item.
                const float Probe = 0.3f;
                // For example, a CollectRadius of 0.6 gives limit 0.55, so only the 0.3 ring is
                // tried. Any radius from 0.9 up caps it at 0.85, so rings 0.3 and 0.6 are tried.
                float limit = Mathf.Min(0.85f, Plugin.CollectRadius - 0.05f);
                bool found = false;
                for (float r = Bottom; r <= limit + 0.01f && !found; r += Probe)
                {
                    foreach (Vector2 dir in ReachDirs)
                    {
                        Vector3 cand = stand + new Vector3(dir.x, 0f, dir.y) * r;
                        Vector3 ground;
                        if (!ItemScanner.GroundUnder(new Vector3(cand.x, stand.y + 0.7f, cand.z), 1.4f, out ground)) continue;
                        // Ground must stay within 0.6 of the stand's height.
                        if (Mathf.Abs(ground.y - stand.y) > 0.6f) continue;
                        if (FlatDistance(ground, target) > limit) continue;
                        float up = target.y - ground.y;
                        if (up > ItemScanner.RiseLimit(item, 2.4f) || up < -1f) continue;
                        if (!PhysicsUtil.CapsuleFits(ground, Radius, Bottom, Headroom, _gnome)) continue;
                        if (!PhysicsUtil.IsClearBothWays(ground + Vector3.up * 0.7f, target + Vector3.up * 0.25f, _gnome)) continue;
                        // The first spot that fits wins, in ring order and then ReachDirs order.
                        reach = ground;
                        found = true;
                        break;
                    }
                }
            }
            // If no ring spot fits, reach stays the stand itself. That result is cached, and the
            // method returns true either way once a stand exists.
            _reach[item.netId] = new ReachInfo { ItemPos = target, StandMeasuredAt = standAt, Reach = reach, Option = 0 };
            return true;
        }
    }
}
