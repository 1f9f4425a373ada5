using System.Collections.Generic;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Crowd control for the workers: a short-lived claim per task site, keyed by worker slot, so two
    /// gnomes don't stack on one spot. Claims expire unless they are renewed.
    /// </summary>
    internal sealed class WorkSpots
    {
        /// <summary>How long a claim survives without a re-claim.</summary>
        private const float HoldSeconds = 1.5f;

        /// <summary>Minimum distance between two slots' spots when a pick is "taken".</summary>
        public const float Spacing = 0.8f;

        /// <summary>The shared stash site.</summary>
        public static readonly WorkSpots Stash = new WorkSpots();

        /// <summary>The shared forge site.</summary>
        public static readonly WorkSpots Forge = new WorkSpots();

        /// <summary>Drop the shared sites.</summary>
        public static void ResetAll()
        {
            Stash.Reset();
            Forge.Reset();
        }

        /// <summary>
        /// Each owner holds at most one claim, because Take overwrites an owner's existing entry.
        /// </summary>
        private struct Claim
        {
            public int Owner;
            public Vector3 Spot;
            public float Until;
        }

        private readonly List<Claim> _claims = new List<Claim>();

        public void Reset() => _claims.Clear();

        /// <summary>Drop every claim this slot holds.</summary>
        public void Release(int owner)
        {
            // The loop walks backwards so RemoveAt doesn't shift entries it has yet to visit.
            for (int i = _claims.Count - 1; i >= 0; i--)
                if (_claims[i].Owner == owner) _claims.RemoveAt(i);
        }

        /// <summary>This slot's current (unexpired) claim, if any.</summary>
        public bool Holds(int owner, out Vector3 spot)
        {
            // Expiry runs on scaled game time. A claim is still held at the exact instant its
            // Until equals now.
            float now = Time.time;
            for (int i = 0; i < _claims.Count; i++)
            {
                if (_claims[i].Owner == owner && _claims[i].Until >= now)
                {
                    spot = _claims[i].Spot;
                    return true;
                }
            }
            spot = Vector3.zero;
            return false;
        }

        /// <summary>Is another slot's unexpired claim within spacing of this spot? (XZ distance.)</summary>
        public bool TakenByOther(int owner, Vector3 spot, float spacing = Spacing)
        {
            float now = Time.time;
            // Compares squared distances: a spacing of 0.8 means any squared XZ distance below
            // 0.64.
            float r2 = spacing * spacing;
            for (int i = 0; i < _claims.Count; i++)
            {
                var c = _claims[i];
                if (c.Owner == owner || c.Until < now) continue;
                Vector3 d = c.Spot - spot;
                // Height is ignored, so spots directly above or below one another still clash.
                d.y = 0f;
                if (d.sqrMagnitude < r2) return true;
            }
            return false;
        }

        /// <summary>Claim a spot for this slot (extends its hold). Returns the spot.</summary>
        public Vector3 Take(int owner, Vector3 spot)
        {
            // The owner has to Take again within 1.5 s, or the claim lapses.
            float until = Time.time + HoldSeconds;
            for (int i = 0; i < _claims.Count; i++)
            {
                if (_claims[i].Owner == owner)
                {
                    // Moving an owner's claim frees its old spot at once.
                    _claims[i] = new Claim { Owner = owner, Spot = spot, Until = until };
                    // Expired entries are pruned only here. Holds and TakenByOther skip them by
                    // time instead.
                    DropExpired();
                    return spot;
                }
            }
            _claims.Add(new Claim { Owner = owner, Spot = spot, Until = until });
            DropExpired();
            return spot;
        }

        /// <summary>
        /// An untaken spot for this slot among its candidates. A slot keeps its current spot when it is
        /// among the candidates; otherwise any candidate no other slot claims, else the fallback.
        /// </summary>
        public Vector3 Take(int owner, List<Vector3> candidates, Vector3 fallback)
        {
            // With no candidates, the fallback is claimed even if another slot holds it.
            if (candidates == null || candidates.Count == 0) return Take(owner, fallback);

            // A 3D match within 0.1 units of the held spot keeps the owner in place. This stops it
            // hopping between candidates while its spot still qualifies.
            if (Holds(owner, out Vector3 held))
                for (int i = 0; i < candidates.Count; i++)
                    if ((candidates[i] - held).sqrMagnitude < 0.01f) return Take(owner, held);

            for (int i = 0; i < candidates.Count; i++)
                if (!TakenByOther(owner, candidates[i])) return Take(owner, candidates[i]);

            // The fallback is claimed without checking other slots.
            return Take(owner, fallback);
        }

        /// <summary>
        /// Reorder a candidate list so this slot reaches for spots no other worker currently holds
        /// within spacing first. The reorder is stable, so the caller's order survives within each
        /// half.
        /// </summary>
        public void SortFreeFirst(int owner, List<Vector3> spots, float spacing = Spacing)
        {
            // There is nothing to reorder with fewer than two spots or no claims at all.
            if (spots == null || spots.Count < 2 || _claims.Count == 0) return;
            int free = 0;
            for (int i = 0; i < spots.Count; i++)
            {
                if (!TakenByOther(owner, spots[i], spacing))
                {
                    // Example: taken A, free B, taken C, free D becomes B, D, A, C.
                    if (i != free)
                    {
                        Vector3 pick = spots[i];
                        spots.RemoveAt(i);
                        spots.Insert(free, pick);
                    }
                    free++;
                }
            }
        }

        private void DropExpired()
        {
            float now = Time.time;
            for (int i = _claims.Count - 1; i >= 0; i--)
                if (_claims[i].Until < now) _claims.RemoveAt(i);
        }
    }
}
