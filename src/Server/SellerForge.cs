namespace Gnomes.Server;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Server-side access to the forge: finding it, cached per-item checks and values, crediting sales
/// and playing the place animation.
/// </summary>
internal static class SellerForge
{
    /// <summary>
    /// The animation only plays while more than this many pooled visuals are idle, so helper sales
    /// never take the last 12.
    /// </summary>
    private const int PoolReserveForPlayers = 12;

    private static Forge _forge;
    private static float _nextSearch;
    private static Bounds _bounds;
    private static bool _hasBounds;
    private static float _nextCreditErrorLog;
    /// <summary>
    /// Null until VisualSafe is first read; Reset does not clear it.
    /// </summary>
    private static bool? _visualSafe;
    private static RogueLikeDatabaseSO _oreDatabase;

    private static readonly Dictionary<string, bool> Placeable = new Dictionary<string, bool>();
    private static readonly Dictionary<string, int> ForgeValues = new Dictionary<string, int>();

    /// <summary>
    /// A destroyed forge compares equal to null, so a cached forge is searched for again after it
    /// goes away.
    /// </summary>
    public static Forge Find()
    {
        if (_forge != null)
            return _forge;
        // While no forge is cached, searches run at most once every 3 s.
        if (Time.unscaledTime < _nextSearch)
            return null;
        _nextSearch = Time.unscaledTime + 3f;

        Forge found = null;
        try
        {
            found = UnityEngine.Object.FindAnyObjectByType<Forge>();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Gnomes: erro procurando a Forja: " + e.Message);
        }

        // Placeable results and bounds belong to one forge and are dropped when it changes.
        if (found != _forge)
        {
            Placeable.Clear();
            _hasBounds = false;
        }
        _forge = found;
        return _forge;
    }

    /// <summary>
    /// Results are cached per item id until the forge changes or Reset. Errors return false without
    /// caching, so the item is checked again on the next call. Items the manager values at 0 or
    /// less are cached as not placeable.
    /// </summary>
    public static bool IsPlaceable(Forge forge, string itemId)
    {
        if (forge == null || string.IsNullOrEmpty(itemId))
            return false;
        if (Placeable.TryGetValue(itemId, out bool placeable))
            return placeable;

        try
        {
            placeable = forge.IsPlaceable(itemId);
            RogueLikeUpgradeManager manager = RogueLikeUpgradeManager.Instance;
            if (placeable && manager != null && manager.rogueLikeDatabase != null
                && manager.rogueLikeDatabase.GetResourceValueByID(itemId) <= 0)
            {
                Plugin.Log.LogWarning("Gnomes: a Forja aceita " + itemId + ", mas ele não vale nada no gerenciador; o ferreiro não vai vender.");
                placeable = false;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Gnomes: erro em Forge.IsPlaceable(" + itemId + "): " + e.Message);
            return false;
        }

        Placeable[itemId] = placeable;
        return placeable;
    }

    /// <summary>
    /// Blocked when the helper is missing, during a blocking state or the upgrade phase, or when no
    /// local player is available, an empty list included.
    /// </summary>
    public static bool IsBlocked()
    {
        NetworkHelper helper = NetworkHelper.Instance;
        if (helper == null)
            return true;
        if (helper.NetworkblockingState != NetworkHelper.BlockingState.None || helper.isRogueUpgradePhaseActive)
            return true;
        foreach (FirstPersonController player in FirstPersonController.LocalPlayers)
        {
            if (player != null && player.IsAvailable)
                return false;
        }
        return true;
    }

    /// <summary>
    /// A missing or throwing manager counts as not at max level.
    /// </summary>
    public static bool IsMaxLevel()
    {
        RogueLikeUpgradeManager manager = RogueLikeUpgradeManager.Instance;
        if (manager == null)
            return false;
        try
        {
            return manager.IsMaxLevel();
        }
        catch
        {
            return false;
        }
    }

    public static bool ManagerReady => RogueLikeUpgradeManager.Instance != null && NetworkHelper.Instance != null;

    /// <summary>
    /// Uses the manager's level plus one when its database is loaded, else the forge's synced level
    /// clamped at 0; 0 on any error.
    /// </summary>
    public static int DisplayedLevel()
    {
        try
        {
            RogueLikeUpgradeManager manager = RogueLikeUpgradeManager.Instance;
            if (manager != null && manager.rogueLikeDatabase != null)
                return manager.GetCurrentLevel() + 1;
            Forge forge = Find();
            return forge != null ? Mathf.Max(0, forge.NetworkdisplayedLevel) : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Server only. The bonus goes straight into currentCharge before AddResources adds the item
    /// itself. On an exception the result is true only if charge or level moved, and applied is
    /// kept only then.
    /// </summary>
    public static bool CreditOne(string itemId, int bonusCharge, out int applied)
    {
        applied = 0;
        RogueLikeUpgradeManager manager = RogueLikeUpgradeManager.Instance;
        if (manager == null || !NetworkServer.active)
            return false;

        int chargeBefore = 0;
        int levelBefore = 0;
        try
        {
            chargeBefore = manager.GetCurrentCharge();
            levelBefore = manager.GetCurrentLevel();
            if (bonusCharge > 0 && !manager.IsMaxLevel())
            {
                int bonus = Mathf.Min(bonusCharge, BonusRoom(manager, itemId, chargeBefore, levelBefore));
                if (bonus > 0)
                {
                    manager.currentCharge += bonus;
                    applied = bonus;
                }
            }
            manager.AddResources(itemId, 1);
            return true;
        }
        catch (Exception e)
        {
            bool credited = false;
            try
            {
                credited = manager.GetCurrentCharge() != chargeBefore || manager.GetCurrentLevel() != levelBefore;
            }
            catch
            {
            }
            if (!credited)
                applied = 0;
            // Log throttle is shared with BonusRoom: one message per 10 s.
            if (Time.unscaledTime >= _nextCreditErrorLog)
            {
                _nextCreditErrorLog = Time.unscaledTime + 10f;
                Plugin.Log.LogError(string.Format("Gnomes: erro ao creditar {0} na Forja (creditado: {1}): {2}", itemId, credited, e));
            }
            return credited;
        }
    }

    /// <summary>
    /// Bonus room so that charge plus item value stays one below finishing the next level, allowing
    /// at most one level-up. Needed 100, next 150, charge 20, item 10: 100 + 150 - 1 - 30 = 219.
    /// With no next level the charge may reach exactly the current need. Long math avoids overflow;
    /// errors and non-positive needs give 0.
    /// </summary>
    private static int BonusRoom(RogueLikeUpgradeManager manager, string itemId, int charge, int level)
    {
        try
        {
            int needed = manager.GetChargeNeededForLevel(level);
            if (needed <= 0)
                return 0;
            long afterItem = (long)charge + ForgeValue(itemId);
            RogueLikeDatabaseSO database = manager.rogueLikeDatabase;
            int neededNext = database != null && !database.IsMaxLevel(level + 1) ? manager.GetChargeNeededForLevel(level + 1) : 0;
            long room = neededNext > 0 ? (long)needed + neededNext - 1L - afterItem : needed - afterItem;
            return (int)Math.Max(0L, Math.Min(room, int.MaxValue));
        }
        catch (Exception e)
        {
            if (Time.unscaledTime >= _nextCreditErrorLog)
            {
                _nextCreditErrorLog = Time.unscaledTime + 10f;
                Plugin.Log.LogWarning("Gnomes: erro medindo o bônus da Forja para " + itemId + " (fica guardado): " + e.Message);
            }
            return 0;
        }
    }

    /// <summary>
    /// Checked once. PlayVisual needs the zero-count AddResources prefix, since its RPC passes a
    /// count of 0.
    /// </summary>
    public static bool VisualSafe
    {
        get
        {
            if (!_visualSafe.HasValue)
            {
                try
                {
                    MethodInfo method = AccessTools.Method(typeof(RogueLikeUpgradeManager), "AddResources");
                    Patches patches = method != null ? Harmony.GetPatchInfo(method) : null;
                    bool found = false;
                    if (patches != null)
                    {
                        foreach (Patch patch in patches.Prefixes)
                        {
                            // Must match the Harmony id the plugin patches with, or the animation
                            // stays off.
                            if (patch.owner == "tordania.stonewards.gnomes")
                                found = true;
                        }
                    }
                    _visualSafe = found;
                }
                catch
                {
                    _visualSafe = false;
                }
                if (_visualSafe == false)
                    Plugin.Log.LogWarning("Gnomes: patch de AddResources não encontrado; o ferreiro vai entregar sem animação.");
            }
            return _visualSafe.Value;
        }
    }

    public static void PlayVisual(Forge forge, Vector3 origin, Quaternion rotation, string itemId)
    {
        // Server only, because it sends an RPC.
        if (forge == null || !NetworkServer.active || !forge.isServer || !VisualSafe)
            return;
        try
        {
            if (!HasSparePoolVisual(forge, itemId))
                return;
            forge.RpcPlayPlaceAnimation(origin, rotation, itemId, 0);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Gnomes: erro na animação da Forja: " + e.Message);
        }
    }

    /// <summary>
    /// False when the item has no pool.
    /// </summary>
    private static bool HasSparePoolVisual(Forge forge, string itemId)
    {
        if (forge.itemPools == null || !forge.itemPools.TryGetValue(itemId, out List<GameObject> pool) || pool == null)
            return false;
        int spare = 0;
        for (int i = 0; i < pool.Count; i++)
        {
            if (pool[i] != null && !pool[i].activeSelf)
                spare++;
        }
        return spare > PoolReserveForPlayers;
    }

    public static Vector3 LookPoint(Forge forge)
    {
        if (forge == null)
            return Vector3.zero;
        if (forge.Target != null)
            return forge.Target.position;
        return BoundsOf(forge).center;
    }

    /// <summary>
    /// Cached until the forge changes or Reset. Uses enabled non-trigger colliders on active
    /// objects, else enabled renderers, else a 2 m box at the forge position; after an error it
    /// keeps whatever was gathered.
    /// </summary>
    private static Bounds BoundsOf(Forge forge)
    {
        if (_hasBounds)
            return _bounds;

        Vector3 position = forge.transform.position;
        bool hasAny = false;
        Bounds bounds = new Bounds(position, Vector3.zero);
        try
        {
            foreach (Collider collider in forge.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy)
                    continue;
                if (!hasAny)
                {
                    bounds = collider.bounds;
                    hasAny = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }
            if (!hasAny)
            {
                foreach (Renderer renderer in forge.GetComponentsInChildren<Renderer>())
                {
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                        continue;
                    if (!hasAny)
                    {
                        bounds = renderer.bounds;
                        hasAny = true;
                    }
                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Gnomes: erro medindo a Forja: " + e.Message);
        }

        if (!hasAny)
            bounds = new Bounds(position, new Vector3(2f, 2f, 2f));
        _bounds = bounds;
        _hasBounds = true;
        return bounds;
    }

    /// <summary>
    /// Probes 12 points, 30° apart, at forge ground height on a ring of half-size plus 0.9, clamped
    /// to 1.5..7. Half-size 1.2 gives radius 2.1. Points within about 0.77 of a kept spot are
    /// dropped. Results are sorted nearest to from first; the list is empty when there is no forge
    /// or no navmesh nearby.
    /// </summary>
    public static void FindSpots(Forge forge, Vector3 from, List<Vector3> spots)
    {
        spots.Clear();
        if (forge == null)
            return;

        Bounds bounds = BoundsOf(forge);
        Vector3 center = bounds.center;
        float groundY = forge.transform.position.y;
        float radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.9f, 1.5f, 7f);

        for (int step = 0; step < 12; step++)
        {
            float angle = step * 30f * Mathf.Deg2Rad;
            Vector3 probe = new Vector3(center.x + Mathf.Sin(angle) * radius, groundY, center.z + Mathf.Cos(angle) * radius);
            if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                continue;
            bool duplicate = false;
            foreach (Vector3 spot in spots)
            {
                if ((spot - hit.position).sqrMagnitude < 0.6f)
                    duplicate = true;
            }
            if (!duplicate)
                spots.Add(hit.position);
        }

        if (spots.Count == 0 && NavMesh.SamplePosition(forge.transform.position, out NavMeshHit fallback, radius + 3f, NavMesh.AllAreas))
            spots.Add(fallback.position);

        spots.Sort((left, right) => (left - from).sqrMagnitude.CompareTo((right - from).sqrMagnitude));
    }

    /// <summary>
    /// Clears every cache except the VisualSafe result and the log throttle.
    /// </summary>
    public static void Reset()
    {
        _forge = null;
        _nextSearch = 0f;
        Placeable.Clear();
        _hasBounds = false;
        ForgeValues.Clear();
        _oreDatabase = null;
    }

    /// <summary>
    /// Prefers the manager's database over the forge's. A new database instance clears cached
    /// values; a null result leaves them.
    /// </summary>
    private static RogueLikeDatabaseSO ResourceDatabase()
    {
        RogueLikeDatabaseSO database = RogueLikeUpgradeManager.Instance != null ? RogueLikeUpgradeManager.Instance.rogueLikeDatabase : null;
        if (database == null && _forge != null)
            database = _forge.rogueLikeDatabase;
        if (database != null && database != _oreDatabase)
        {
            _oreDatabase = database;
            ForgeValues.Clear();
        }
        return database;
    }

    public static bool HasResourceDatabase => ResourceDatabase() != null;

    /// <summary>
    /// Gives 0 for an empty id, no database, no entry or an error, and floors negatives at 0.
    /// Missing entries are cached; errors are not.
    /// </summary>
    public static int ForgeValue(string itemId)
    {
        if (string.IsNullOrEmpty(itemId))
            return 0;
        RogueLikeDatabaseSO database = ResourceDatabase();
        if (database == null)
            return 0;
        if (ForgeValues.TryGetValue(itemId, out int value))
            return value;

        value = 0;
        try
        {
            RogueLikeDatabaseSO.SResourcesValue[] entries = database.ResourcesValues;
            if (entries != null)
            {
                foreach (RogueLikeDatabaseSO.SResourcesValue entry in entries)
                {
                    if (entry.item != null && entry.item.itemID == itemId)
                    {
                        value = Mathf.Max(0, entry.value);
                        break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Gnomes: erro lendo o valor de " + itemId + " na Forja: " + e.Message);
            return 0;
        }

        ForgeValues[itemId] = value;
        return value;
    }
}
