// Stand-in for the game's DiggingManager and cave generator: the dig command carves the voxel terrain, records the hit and drops resources.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Digger.Modules.Core.Sources;
using Unity.Mathematics;
using UnityEngine;

public class DiggingManager : MonoBehaviour
{
    public static DiggingManager Instance;

    public bool isLevelGenerated;
    public DiggingSettingsSO DiggingSettingsSO;
    public CaveLevelGenerator CaveLevelGenerator;
    // The terrain the dig command carves.
    public DiggerSystem diggerSystem;
    public List<DiggingHit> syncDiggingHits = new List<DiggingHit>();
    public List<DiggingPatternEntry> syncDiggingPatternIndex = new List<DiggingPatternEntry>();
    private readonly HashSet<Vector3Int> _diggedPoints = new HashSet<Vector3Int>();
    private readonly Dictionary<ETerrainMaterialType, int> _failCounters = new Dictionary<ETerrainMaterialType, int>();

    public class DiggingHit
    {
        public ActionType ActionType;
        public BrushType BrushType;
        public bool Instant;
        public Vector3 Position;
        public float3 DigSize;
        public float DigOpacity;
    }

    public struct DiggingPatternEntry
    {
        public string id;
        public Vector3 position;
    }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The dig command as it runs on the server: carves the brush (a sphere of radius _Size.x or a
    /// rounded box of half-extents _Size) into the terrain, records the hit, and for a player's
    /// swing tries to spawn the dug terrain's resource.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdDigGround__Vector3__BrushType__ActionType__Int32__Single__float3__Boolean__Boolean__Boolean__FirstPersonController(
        Vector3 _Position, BrushType _BrushType, ActionType _ActionType, int _TextureID, float _Opacity, float3 _Size,
        bool _Instant, bool _IgnoreIndestructible, bool _NoResource, FirstPersonController _Player)
    {
        if (diggerSystem == null) return;
        int texture = diggerSystem.TextureAt(_Position);
        diggerSystem.Carve(_Position, new Vector3(_Size.x, _Size.y, _Size.z), _BrushType == BrushType.Sphere,
                           _Opacity, _IgnoreIndestructible);
        syncDiggingHits.Add(new DiggingHit
        {
            ActionType = _ActionType, BrushType = _BrushType, Instant = _Instant, Position = _Position,
            DigSize = _Size, DigOpacity = _Opacity
        });
        if (_Player != null && !_NoResource)
            ServerTrySpawnResource(texture, _Position, SnapDirToAxis(_Position - _Player.transform.position));
    }

    /// <summary>
    /// The first dig of a point may drop a resource of the terrain's profile: chance baseChance,
    /// raised by increasePerFail after each miss on that kind of terrain.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerTrySpawnResource(int _TextureIndex, Vector3 _HitPoint, Vector3 _Direction)
    {
        if (_TextureIndex < 0 || IsLocalDiggedPoint(_HitPoint) || ItemManager.Instance == null) return;
        AddLocalDiggedPoint(_HitPoint);
        var profile = GetDigMatterProfileByIndex(_TextureIndex);
        if (profile == null) return;
        _failCounters.TryGetValue(profile.terrainType, out int fails);
        if (Random.value > profile.baseChance + fails * profile.increasePerFail)
        {
            _failCounters[profile.terrainType] = fails + 1;
            return;
        }
        _failCounters[profile.terrainType] = 0;
        var (item, amount) = profile.GetRandomResource();
        if (item == null) return;
        var pos = _HitPoint + _Direction * item.spawnForwardOffset;
        for (int i = 0; i < (item.isScrapItem ? 1 : amount); i++)
        {
            var pickup = ItemManager.Instance.ServerInstantiatePickableItem(item.itemID, 1, pos);
            if (pickup == null) continue;
            if (item.disableGravityOnSpawn) pickup.DisableGravity();
            if (item.applyRandomImpulse)
            {
                var rnd = Random.insideUnitCircle;
                pickup.ServerApplyForce(Vector3.up * 2f + new Vector3(rnd.x, 0f, rnd.y) * 3f);
            }
        }
    }

    /// <summary>The profile whose ID is the texture index; the last profile otherwise.</summary>
    public DigMatterProfileSO GetDigMatterProfileByIndex(int index)
    {
        var all = DiggingSettingsSO != null ? DiggingSettingsSO.digMatterProfiles : null;
        if (all == null || all.Length == 0) return null;
        foreach (var p in all)
            if (p != null && int.TryParse(p.ID, out int id) && id == index) return p;
        return all[all.Length - 1];
    }

    /// <summary>The texture of the rock a ray hit on the voxel terrain; -1 for anything else.</summary>
    public static int GetMicroSplatIndex(RaycastHit hit, Terrain terrain)
    {
        var c = hit.collider as Digger.Core.VoxelTerrainCollider;
        if (c == null || c.Digger == null) return -1;
        return c.Digger.TextureAt(hit.point - hit.normal * (c.Digger.HeightmapScale.y * 0.5f));
    }

    // Dug points, one per dig-sized cell.
    public bool IsLocalDiggedPoint(Vector3 point) => _diggedPoints.Contains(DigCellOf(point));

    public void AddLocalDiggedPoint(Vector3 point) => _diggedPoints.Add(DigCellOf(point));

    private Vector3Int DigCellOf(Vector3 p)
    {
        float s = DiggingSettingsSO != null && DiggingSettingsSO.diggSize > 0f ? DiggingSettingsSO.diggSize : 1f;
        return new Vector3Int(Mathf.RoundToInt(p.x / s), Mathf.RoundToInt(p.y / s), Mathf.RoundToInt(p.z / s));
    }

    /// <summary>The axis direction (±x, ±y or ±z) closest to <paramref name="dir"/>.</summary>
    public Vector3 SnapDirToAxis(Vector3 dir)
    {
        float ax = Mathf.Abs(dir.x), ay = Mathf.Abs(dir.y), az = Mathf.Abs(dir.z);
        if (ax >= ay && ax >= az) return new Vector3(dir.x >= 0f ? 1f : -1f, 0f, 0f);
        if (ay >= az) return new Vector3(0f, dir.y >= 0f ? 1f : -1f, 0f);
        return new Vector3(0f, 0f, dir.z >= 0f ? 1f : -1f);
    }
}

/// <summary>Where the cave starts and the box it is generated in.</summary>
public class CaveLevelGenerationSO : ScriptableObject
{
    public Vector3 StartingCavePosition;
    public Vector3 BoundsOffset;
    public Vector3 BoundsSize = new Vector3(50f, 30f, 50f);
}

public class CaveLevelGenerator : MonoBehaviour
{
    public CaveLevelGenerationSO caveLevelGenerationSO;
    public Vector3 StartingCavePosition;

    /// <summary>
    /// Generates the cave: the start comes from the template, every DiggingPattern in the scene is
    /// indexed in the manager and each of its points carved as an instant rounded box; then the
    /// level counts as generated.
    /// </summary>
    public void Generate(DiggingManager manager)
    {
        if (caveLevelGenerationSO != null) StartingCavePosition = caveLevelGenerationSO.StartingCavePosition;
        foreach (var pattern in FindObjectsByType<DiggingPattern>(FindObjectsSortMode.None))
        {
            manager.syncDiggingPatternIndex.Add(new DiggingManager.DiggingPatternEntry
            {
                id = pattern.Id, position = pattern.transform.position
            });
            foreach (var point in pattern.DiggingPoints)
            {
                var half = point.size * 0.5f;
                manager.UserCode_CmdDigGround__Vector3__BrushType__ActionType__Int32__Single__float3__Boolean__Boolean__Boolean__FirstPersonController(
                    point.GetDiggerCenter(), BrushType.RoundedCube, ActionType.Dig, 0, 1f, new float3(half.x, half.y, half.z),
                    true, false, true, null);
            }
        }
        manager.isLevelGenerated = true;
    }
}
