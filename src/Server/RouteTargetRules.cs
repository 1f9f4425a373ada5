using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gnomes.Server
{

/// <summary>
/// What a gnome needs to know about a target class in order to scan, approach
/// and hold it - the part that differs between an item and a chest.
/// The scanner is one loop and this is the seam it walks.
/// </summary>
internal abstract class RouteTargetRules<T> where T : NetworkBehaviour
{
    /// <summary>Every spawned target, whatever its class.</summary>
    public abstract T[] All { get; }

    /// <summary>Candidate pick for the selected gnome and rarity.</summary>
    public abstract void GetCandidates
        (Vector3 from, int maxRarity, List<T> result, int max, Predicate<T> filter);

    /// <summary>Availability decision for this target.</summary>
    public abstract ItemScanner.Availability Check
        (T target, int maxRarity, bool mine);

    /// <summary>The navmesh point to aim for.</summary>
    public abstract bool TryGetReach(T target, out Vector3 reach);

    /// <summary>Consecutive times the gnome could not get this close.</summary>
    public abstract int FailCount(T target);

    /// <summary>Marks it unreachable and returns for how long.</summary>
    public abstract float MarkUnreachable(T target);

    /// <summary>Extra wait before the target is ready. 0 means no extra wait.</summary>
    public virtual float ReadyIn(T target) { return 0f; }

    /// <summary>Try this one again later.</summary>
    public abstract void MarkRetryLater(T target, float seconds);

    /// <summary>A short label for the target.</summary>
    public abstract string Label(T target);

    /// <summary>A navmesh probe point for the target; the target's own position
    /// by default.</summary>
    public virtual Vector3 NavProbePoint(Vector3 targetPos, Vector3 reach)
    {
        // The reach point is ignored here. Overrides may probe from the reach point instead of the
        // target's position.
        return targetPos;
    }

    /// <summary>Called when the target has no reach point.</summary>
    public virtual void OnNoReach(T target) { }

    /// <summary>Forgets this target's unreachable state so the next sweep may examine
    /// it again.</summary>
    public virtual void ClearUnreachable(T target) { }

    /// <summary>Tries another reach point for the target. Declines by default.</summary>
    public virtual bool TryAlternativeReach(T target) { return false; }

    /// <summary>
    /// Clears the list even though it adds nothing, so a caller reusing the list never sees entries
    /// left from a previous call. By default nothing counts as backed off.
    /// </summary>
    public virtual void GetBackedOffNear
        (Vector3 from, float radius, int maxRarity, List<T> result, int max,
         Predicate<T> filter) { result.Clear(); }

    /// <summary>
    /// With this at 0 and CanTakeFrom false, the base rules never let a gnome take a target from
    /// where it stands. A class must override both to allow taking from a distance.
    /// </summary>
    public virtual float TakeReach { get { return 0f; } }
    /// <summary>Whether a gnome standing with its feet here may take the target.</summary>
    public virtual bool CanTakeFrom(Vector3 feet, T target) { return false; }

    /// <summary>Allowance below the target's y when measuring whether a spot
    /// is reachable.</summary>
    public virtual float TakeBelow(T target) { return 2.3f; }
}

}
