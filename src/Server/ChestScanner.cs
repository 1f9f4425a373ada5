// ChestScanner.cs - find TreasureChest candidates (server).
using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;

namespace Gnomes.Server;

/// <summary>Tracks spawned TreasureChest (CarriableObject).</summary>
internal static class ChestScanner
{
    /// <summary>
    /// Snapshot that Tick replaces. GetCandidates and NoteTerrainChanged read it as of the last
    /// refresh, so they miss chests that spawned since then.
    /// </summary>
    private static TreasureChest[] _chests = Array.Empty<TreasureChest>();
    /// <summary>
    /// Starting 10 s in the past lets the first Tick pass the 0.4 s throttle at once.
    /// </summary>
    private static float _chestsTime = -10f;

    /// <summary>Spawned TreasureChests, refreshed at most every 0.4s.</summary>
    public static TreasureChest[] Chests => _chests;
    /// <summary>
    /// netIds that a player or the gnome had line of sight to. An id is removed once its chest
    /// stops appearing in a scan.
    /// </summary>
    private static readonly HashSet<uint> Discovered = new HashSet<uint>();
    /// <summary>
    /// ids found by the current refresh. The other per-chest tables are pruned against this set.
    /// </summary>
    private static readonly HashSet<uint> SeenNow = new HashSet<uint>();
    /// <summary>
    /// Scratch list, because a collection cannot be changed while it is being enumerated.
    /// </summary>
    private static readonly List<uint> ToRemove = new List<uint>();

    /// <summary>netIds claimed by a runner this round.</summary>
    public static readonly HashSet<uint> Reserved = new HashSet<uint>();

    /// <summary>
    /// netId mapped to the Time.time before which Check reports the chest Blocked to callers that
    /// do not own it.
    /// </summary>
    private static readonly Dictionary<uint, float> Unreachable = new Dictionary<uint, float>();
    /// <summary>
    /// Chests in this set skip the rarity and filter tests in Check and Explain. Tick does not
    /// prune it; only Reset and ForgetRunnerDropped remove entries.
    /// </summary>
    private static readonly HashSet<uint> RunnerDropped = new HashSet<uint>();
    /// <summary>
    /// Number of MarkUnreachable calls per chest. It sets the exponent of the backoff doubling.
    /// </summary>
    private static readonly Dictionary<uint, int> UnreachableFails = new Dictionary<uint, int>();
    /// <summary>
    /// Last time a nearby dig shortened this chest's backoff. It limits that to once every
    /// DigResetMinSeconds.
    /// </summary>
    private static readonly Dictionary<uint, float> DigResetAt = new Dictionary<uint, float>();
    private static readonly Dictionary<uint, float> TerrainChanged = new Dictionary<uint, float>();
    private static readonly Dictionary<uint, float> NoReachAt = new Dictionary<uint, float>();
    private const float MaxUnreachableRetrySeconds = 180f;
    private const float DigRadius = 12f;
    private const float DigResetMinSeconds = 10f;

    /// <summary>
    /// netId 0 (an unspawned object) is ignored.
    /// </summary>
    public static void MarkRunnerDropped(uint netId)
    {
        if (netId != 0) RunnerDropped.Add(netId);
    }

    public static void ForgetRunnerDropped(uint netId)
    {
        RunnerDropped.Remove(netId);
    }

    /// <summary>Drop per-round state.</summary>
    public static void Reset()
    {
        _chests = Array.Empty<TreasureChest>();
        _chestsTime = -10f;
        Discovered.Clear();
        SeenNow.Clear();
        Reserved.Clear();
        Unreachable.Clear();
        UnreachableFails.Clear();
        DigResetAt.Clear();
        TerrainChanged.Clear();
        RunnerDropped.Clear();
        NoReachAt.Clear();
        _npc = null;
        _nextNpcSearch = 0f;
        _deliveredNpc = null;
        _deliveredChest = null;
    }

    // Chest handed to the gnome, watched until it is opened.
    private static TreasureChestNPC _deliveredNpc;
    private static TreasureChest _deliveredChest;
    private static float _deliveredAt;
    private static float _nextForcedHit;

    /// <summary>Set the moment a runner hands the chest over.</summary>
    public static void TrackDelivered(TreasureChestNPC npc)
    {
        // _nextForcedHit is zeroed so the first forced hit can fire as soon as
        // ForceOpenAfterSeconds has passed.
        _deliveredNpc = npc;
        _deliveredChest = npc != null ? npc.NetworkcurrentChest : null;
        _deliveredAt = Time.time;
        _nextForcedHit = 0f;
    }

    /// <summary>
    /// Keeps the delivered chest owned and, once it has sat unopened too long, hits it on the
    /// gnome's behalf.
    /// </summary>
    private static void TickDelivered()
    {
        // Both types are UnityEngine.Objects, so == null is also true for a destroyed NPC or
        // chest; tracking stops in either case.
        if (_deliveredNpc == null || _deliveredChest == null)
        {
            _deliveredNpc = null;
            _deliveredChest = null;
            return;
        }

        // Tracking ends if the gnome now holds a different chest or the delivered one is already
        // open.
        if (!ReferenceEquals(_deliveredNpc.NetworkcurrentChest, _deliveredChest) || _deliveredChest.NetworkisOpened)
        {
            _deliveredNpc = null;
            _deliveredChest = null;
            return;
        }

        // The owner is repaired on every tracked tick, including before the force-open delay has
        // run out.
        EnsureOwner(_deliveredNpc);

        float after = ChestRunnerConfig.ForceOpenAfterSeconds;
        // Example: delivered at t=100 with a 30 s delay. Nothing happens before t=130; after a hit
        // at 130, the next cannot come before 131.5. A delay of 0 or less disables forcing.
        if (after <= 0f || Time.time - _deliveredAt < after || Time.time < _nextForcedHit) return;
        // This is set before the owner test, so a tick that has no valid owner also waits 1.5 s
        // before trying again.
        _nextForcedHit = Time.time + 1.5f;

        if (!IsValidOwner(_deliveredNpc.NetworkcurrentChestOwner)) return;

        try
        {
            if (Plugin.VerboseLog) Plugin.Log.LogInfo("Gnomes: anão parado com o baú do Caçador na mesa, golpe forçado pelo servidor.");
            _deliveredNpc.ServerHitChest();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Gnomes: erro ao forçar o anão a abrir o baú: " + e.Message);
            // Tracking is dropped after a failure so the same exception is not raised again on
            // every tick.
            _deliveredNpc = null;
            _deliveredChest = null;
        }
    }

    /// <summary>
    /// Gives the gnome a valid chest owner when the current one is no longer valid.
    /// </summary>
    public static void EnsureOwner(TreasureChestNPC npc)
    {
        if (npc == null || npc.NetworkcurrentChest == null) return;
        // A still-valid owner is left alone; only a missing or invalid one is replaced.
        if (IsValidOwner(npc.NetworkcurrentChestOwner)) return;

        var owner = FindOwner();
        if (owner == null) return;

        try
        {
            npc.NetworkcurrentChestOwner = owner;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Gnomes: erro ao trocar o dono do baú do anão: " + e.Message);
        }
    }

    public static FirstPersonController FindOwner()
    {
        // On a host, prefer the host's own player.
        if (NetworkServer.active && NetworkClient.active && GameManager.Instance != null)
        {
            var local = GameManager.Instance.LocalPlayer;
            if (IsValidOwner(local)) return local;
        }

        // Fallback: the first valid player in FirstPersonController.LocalPlayers order. Returns
        // null if none qualifies.
        foreach (var p in FirstPersonController.LocalPlayers)
        {
            if (IsValidOwner(p)) return p;
        }
        return null;
    }

    // A valid owner has a netId and a ready connection.
    public static bool IsValidOwner(FirstPersonController p)
    {
        // Requires a spawned netId and a server-side connection that reports isReady.
        if (p == null || p.netId == 0) return false;
        var conn = p.connectionToClient;
        return conn != null && conn.isReady;
    }

    /// <summary>Refresh the chest list (throttled), prune stale state.</summary>
    public static void Tick()
    {
        // This runs only on the server. Below that, refresh, delivery tracking and pruning share a
        // single 0.4 s throttle.
        if (!NetworkServer.active) return;
        if (Time.time - _chestsTime < 0.4f) return;
        _chestsTime = Time.time;
        TickDelivered();

        try
        {
            _chests = UnityEngine.Object.FindObjectsByType<TreasureChest>(FindObjectsSortMode.None);
        }
        catch (Exception e)
        {
            // After a failed search, the method returns before pruning. Discovery and backoff
            // state therefore survive until the next successful scan.
            _chests = Array.Empty<TreasureChest>();
            Plugin.Log.LogError("Gnomes: erro ao procurar baús: " + e.Message);
            return;
        }

        SeenNow.Clear();
        foreach (var c in _chests)
        {
            if (c == null || c.netId == 0) continue;
            var id = c.netId;
            SeenNow.Add(id);

            // Line-of-sight tests run only for unopened, pick-upable chests that are not yet
            // known. A discovered chest stays discovered until it leaves the scan, even if it is
            // later hidden.
            if (!Discovered.Contains(id) && !c.NetworkisOpened && c.NetworkSyncCanBePickedUp)
            {
                var look = LookPoint(c);
                // Sight by either a player or the gnome is enough.
                if (ItemScanner.PlayerCanSee(look, c.transform) || ItemScanner.GnomeCanSee(look, c.transform))
                {
                    Discovered.Add(id);
                    if (Plugin.VerboseLog)
                    {
                        Plugin.Log.LogInfo($"Gnomes: baú encontrado {c.SyncCarriableID} em ({look.x:0.0}, {look.y:0.0}, {look.z:0.0}).");
                    }
                }
            }
        }

        ToRemove.Clear();
        foreach (var id in Discovered)
        {
            if (!SeenNow.Contains(id)) ToRemove.Add(id);
        }
        foreach (var id in ToRemove) Discovered.Remove(id);

        // An id missing from several tables is queued once per table. Removing an absent key does
        // nothing, so duplicates are harmless.
        ToRemove.Clear();
        foreach (var id in Unreachable.Keys)
        {
            if (!SeenNow.Contains(id)) ToRemove.Add(id);
        }
        foreach (var id in UnreachableFails.Keys)
        {
            if (!SeenNow.Contains(id)) ToRemove.Add(id);
        }
        foreach (var id in TerrainChanged.Keys)
        {
            if (!SeenNow.Contains(id)) ToRemove.Add(id);
        }
        foreach (var id in DigResetAt.Keys)
        {
            if (!SeenNow.Contains(id)) ToRemove.Add(id);
        }
        foreach (var id in NoReachAt.Keys)
        {
            if (!SeenNow.Contains(id)) ToRemove.Add(id);
        }
        foreach (var id in ToRemove)
        {
            Unreachable.Remove(id);
            UnreachableFails.Remove(id);
            DigResetAt.Remove(id);
            TerrainChanged.Remove(id);
            NoReachAt.Remove(id);
        }

        // Reservations are kept only for chests that are still present.
        Reserved.IntersectWith(SeenNow);
    }

    /// <summary>Look target (~20cm above origin).</summary>
    private static Vector3 LookPoint(TreasureChest chest) =>
        chest.transform.position + Vector3.up * 0.20f;

    /// <summary>True once this chest has been seen (cached).</summary>
    public static bool IsDiscovered(uint netId) => Discovered.Contains(netId);

    /// <summary>Force-mark as discovered.</summary>
    public static void MarkDiscovered(CarriableObject chest)
    {
        if (chest != null && chest.netId != 0) Discovered.Add(chest.netId);
    }

    /// <summary>Back this chest off; repeated failures lengthen the wait up to a cap.</summary>
    public static float MarkUnreachable(TreasureChest chest, float retrySeconds)
    {
        // Returns 0 without recording anything for a null or unspawned chest.
        if (chest == null || chest.netId == 0) return 0f;

        var id = chest.netId;
        UnreachableFails.TryGetValue(id, out int fails);
        UnreachableFails[id] = fails + 1;

        // Example with 25 s: fails 0 gives min(180, 25) = 25; fails 2 gives 100; fails 3 gives
        // min(180, 200) = 180. If the passed delay is above 180, the cap becomes the delay itself,
        // so there is no growth. The exponent stops at 6, a factor of 64.
        retrySeconds = Mathf.Min(Mathf.Max(retrySeconds, MaxUnreachableRetrySeconds),
                                 retrySeconds * Mathf.Pow(2f, Mathf.Min(fails, 6)));

        if (!Discovered.Contains(id))
        {
            // A chest no player has seen waits at least UnseenUnreachableRetrySeconds, 120 s.
            retrySeconds = Mathf.Max(retrySeconds, ChestRunnerConfig.UnseenUnreachableRetrySeconds);
        }

        // This overwrites any earlier deadline, including a longer one.
        Unreachable[id] = Time.time + retrySeconds;
        return retrySeconds;
    }

    /// <summary>Keep an earlier retry after a rejected start without backing off the same chest again.</summary>
    public static void MarkRetryLater(TreasureChest chest, float seconds)
    {
        if (chest == null || chest.netId == 0) return;

        // The delay has a floor of 0.1 s.
        var nextRetry = Time.time + Mathf.Max(0.1f, seconds);
        // An existing deadline later than the new one is kept, so this never shortens a backoff.
        // UnreachableFails is left unchanged.
        if (Unreachable.TryGetValue(chest.netId, out float current) && current > nextRetry) return;

        Unreachable[chest.netId] = nextRetry;
    }

    /// <summary>How many times this chest has been given up on this round. 0 for one never tried.</summary>
    public static int FailCount(TreasureChest chest)
    {
        // A chest with no entry, including netId 0, reports 0.
        if (chest != null && UnreachableFails.TryGetValue(chest.netId, out var n)) return n;
        return 0;
    }

    /// <summary>Clear the backoff so the next tick re-examines this chest now.</summary>
    public static void ClearUnreachable(uint netId)
    {
        Unreachable.Remove(netId);
        // Removing the fail count means the next MarkUnreachable starts again from the base delay.
        UnreachableFails.Remove(netId);
    }

    /// <summary>Lets a chest buried in a dug hole be retried.</summary>
    public static void NoteTerrainChanged(Vector3 point)
    {
        float now = Time.time;
        const float RetryDelay = 1.5f;
        float r2 = DigRadius * DigRadius;

        foreach (var c in _chests)
        {
            if (c == null || c.netId == 0) continue;
            // Compares squared distances against 12 * 12 = 144, which avoids a square root.
            if ((c.transform.position - point).sqrMagnitude > r2) continue;

            var id = c.netId;
            // Every chest within 12 m is stamped, whether or not it is backed off.
            TerrainChanged[id] = now + RetryDelay;

            // Only a backoff ending more than 1.5 s from now is shortened. Example: a dig at t=50
            // turns a retry at t=200 into t=51.5. If the chest is backed off again, a dig before
            // t=60 leaves the new deadline alone.
            if (Unreachable.TryGetValue(id, out float retryAt) && retryAt > now + RetryDelay)
            {
                if (!DigResetAt.TryGetValue(id, out float last) || now - last >= DigResetMinSeconds)
                {
                    Unreachable[id] = now + RetryDelay;
                    DigResetAt[id] = now;
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 for a chest with no dig nearby.
    /// </summary>
    public static float TerrainChangedAt(uint netId) =>
        TerrainChanged.TryGetValue(netId, out float t) ? t : 0f;

    /// <summary>
    /// Invalid marks lasting disqualifiers and Blocked marks temporary ones: reservation, backoff
    /// or a nearby player. mine=true skips the reservation and backoff tests but not the
    /// player-distance test.
    /// </summary>
    public static ItemScanner.Availability Check(TreasureChest chest, int maxRarity, bool mine)
    {
        if (chest == null || !chest.isActiveAndEnabled || chest.netId == 0) return ItemScanner.Availability.Invalid;

        if (chest.NetworkisOpened || !chest.NetworkSyncCanBePickedUp || chest.NetworkSyncPlayerID != 0)
            return ItemScanner.Availability.Invalid;

        var npc = _npc;
        // The chest currently on the gnome's table is never a candidate. This reads the cached
        // _npc, which only FindNpc fills.
        if (npc != null && npc.NetworkcurrentChest == chest) return ItemScanner.Availability.Invalid;

        if (ChestRunnerConfig.OnlyChestsPlayersSaw && !Discovered.Contains(chest.netId))
            return ItemScanner.Availability.Invalid;

        var pos = chest.transform.position;
        // A chest below y = -100 is treated as fallen out of the world.
        if (pos.y < -100f) return ItemScanner.Availability.Invalid;

        // Data that does not resolve to a ChestDataSO, including non-chest data, makes the chest
        // Invalid.
        var data = ResolveData(chest) as ChestDataSO;
        if (data == null) return ItemScanner.Availability.Invalid;

        if (!RunnerDropped.Contains(chest.netId))
        {
            // Rarity is compared by its integer value, so maxRarity is an inclusive upper index.
            if ((int)data.Rarity > maxRarity || !GnomeFilters.RunnerAllows(ChestKinds.IsTome(data), data.Rarity))
                return ItemScanner.Availability.Invalid;
        }

        if (!mine && Reserved.Contains(chest.netId)) return ItemScanner.Availability.Blocked;

        if (!mine && Unreachable.TryGetValue(chest.netId, out float retryAt) && Time.time < retryAt)
            return ItemScanner.Availability.Blocked;

        return ItemScanner.IsNearPlayer(pos, Plugin.PlayerSafeRadius)
            ? ItemScanner.Availability.Blocked
            : ItemScanner.Availability.Ready;
    }

    /// <summary>
    /// allowReserved is passed as mine, so it also bypasses the unreachable backoff.
    /// </summary>
    public static bool IsTakeable(TreasureChest chest, int maxRarity, bool allowReserved) =>
        Check(chest, maxRarity, allowReserved) == ItemScanner.Availability.Ready;

    /// <summary>Remembers when a runner couldn't reach this chest.</summary>
    public static void NoteNoReach(TreasureChest chest)
    {
        if (chest != null && chest.netId != 0) NoReachAt[chest.netId] = Time.time;
    }

    /// <summary>Seconds since the last no-reach for this chest, or -1 if none.</summary>
    public static float NoReachAgo(uint netId) =>
        NoReachAt.TryGetValue(netId, out float t) ? Time.time - t : -1f;

    /// <summary>Why a chest is or isn't pickable right now, for diagnostics.</summary>
    public enum Reason : byte { Ready, Gone, Unseen, Invalid, Rarity, Filter, Reserved, Backoff, NearPlayer }

    /// <summary>
    /// Follows the same tests as Check but with finer reasons. It has no mine flag, so a reserved
    /// chest always reports Reserved. retryIn and fails are filled only for Backoff.
    /// </summary>
    public static Reason Explain(TreasureChest chest, int maxRarity, out float retryIn, out int fails)
    {
        retryIn = 0f;
        fails = 0;

        // Every disqualifier that Check reports as Invalid before the discovery test is folded
        // into Gone here.
        if (chest == null || !chest.isActiveAndEnabled || chest.netId == 0
            || chest.NetworkisOpened || !chest.NetworkSyncCanBePickedUp || chest.NetworkSyncPlayerID != 0
            || (_npc != null && _npc.NetworkcurrentChest == chest) || chest.transform.position.y < -100f)
            return Reason.Gone;

        if (ChestRunnerConfig.OnlyChestsPlayersSaw && !Discovered.Contains(chest.netId))
            return Reason.Unseen;

        var data = ResolveData(chest) as ChestDataSO;
        if (data == null) return Reason.Invalid;

        if (!RunnerDropped.Contains(chest.netId))
        {
            if ((int)data.Rarity > maxRarity) return Reason.Rarity;
            if (!GnomeFilters.RunnerAllows(ChestKinds.IsTome(data), data.Rarity)) return Reason.Filter;
        }

        if (Reserved.Contains(chest.netId)) return Reason.Reserved;

        if (Unreachable.TryGetValue(chest.netId, out float retryAt) && Time.time < retryAt)
        {
            retryIn = retryAt - Time.time;
            UnreachableFails.TryGetValue(chest.netId, out fails);
            return Reason.Backoff;
        }

        return ItemScanner.IsNearPlayer(chest.transform.position, Plugin.PlayerSafeRadius)
            ? Reason.NearPlayer : Reason.Ready;
    }

    /// <summary>ChestDataSO by carriable id. Null if unresolvable.</summary>
    public static CarriableDataSO ResolveData(CarriableObject chest)
    {
        // Prefers the object's own data reference. Otherwise it looks up SyncCarriableID through
        // ItemManager, and returns null when the manager is missing or the id is empty.
        if (chest == null) return null;
        if (chest.CarriableDataSO != null) return chest.CarriableDataSO;
        if (ItemManager.Instance == null || string.IsNullOrEmpty(chest.SyncCarriableID)) return null;
        return ItemManager.Instance.GetCarriableDataSoByID(chest.SyncCarriableID);
    }

    /// <summary>Up to <paramref name="max"/> pickable chests nearest <paramref name="from"/>, nearest first.</summary>
    public static void GetCandidates(Vector3 from, int maxRarity, List<TreasureChest> result, int max,
                                     Predicate<TreasureChest> filter = null)
    {
        // Both lists are cleared even when max is 0 or less, so the caller never sees stale
        // results.
        result.Clear();
        CandidateDistances.Clear();
        if (max <= 0) return;

        foreach (var c in _chests)
        {
            if (c == null) continue;
            // Squared distance orders chests the same way true distance does.
            float d = (c.transform.position - from).sqrMagnitude;
            // Once the list is full, a chest no nearer than the current last entry is skipped
            // before the costlier Check.
            if (result.Count >= max && d >= CandidateDistances[result.Count - 1]) continue;

            if (Check(c, maxRarity, false) != ItemScanner.Availability.Ready) continue;
            if (filter != null && !filter(c)) continue;

            // Insertion sort from the end that moves only past strictly larger distances, so ties
            // keep scan order. Example: with [4, 9], d=9 goes to index 2 and d=5 to index 1.
            int i = CandidateDistances.Count;
            while (i > 0 && CandidateDistances[i - 1] > d) i--;
            result.Insert(i, c);
            CandidateDistances.Insert(i, d);

            // At most one extra entry exists at this point, so dropping index max restores the
            // limit.
            if (result.Count > max)
            {
                result.RemoveAt(max);
                CandidateDistances.RemoveAt(max);
            }
        }
    }

    /// <summary>
    /// Runs parallel to GetCandidates' result list: the same index holds that chest's squared
    /// distance.
    /// </summary>
    private static readonly List<float> CandidateDistances = new List<float>();

    private static TreasureChestNPC _npc;
    private static float _nextNpcSearch;

    /// <summary>TreasureChestNPC, found once and cached.</summary>
    public static TreasureChestNPC FindNpc()
    {
        // Once found, the NPC is cached until Reset, or until Unity's null check reports it
        // destroyed.
        if (_npc != null) return _npc;
        // While no NPC is found, a new search happens at most every 5 s and null is returned in
        // between.
        if (Time.time < _nextNpcSearch) return null;
        _nextNpcSearch = Time.time + 5f;
        try
        {
            _npc = UnityEngine.Object.FindAnyObjectByType<TreasureChestNPC>();
        }
        catch (Exception e)
        {
            // After a failed search, _npc keeps its previous value and the 5 s wait still applies.
            Plugin.Log.LogError("Gnomes: erro ao procurar o anão dos baús: " + e.Message);
        }
        if (_npc != null && Plugin.VerboseLog) Plugin.Log.LogInfo($"Gnomes: anão dos baús em {_npc.transform.position}.");
        return _npc;
    }
}
